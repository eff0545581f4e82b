#!/bin/sh
# Starts DRAROVIO Hub on this machine against the stand-ins in stubs/: the website stand-in on 127.0.0.1:5080
# (sign-in, catalog, purchases, licence server, Studio audio), the browser stand-in first on PATH, and a
# PulseAudio sound server with a null sink when none runs. Arguments go to the Hub, e.g. ./start.sh --assets
set -e
cd "$(dirname "$0")"
dotnet build MelnoDor.slnx -nologo -v q
pactl info >/dev/null 2>&1 || pulseaudio -D --exit-idle-time=-1 -n --load=module-null-sink --load=module-native-protocol-unix
dotnet stubs/MelnoDor.WebsiteStandIn/bin/Debug/net10.0/MelnoDor.WebsiteStandIn.dll --urls http://127.0.0.1:5080 \
    --account-email ada@example.com --account-name "Ada Lovelace" &
site=$!
trap 'kill $site' EXIT
export PATH="$PWD/stubs:$PATH" DRAROVIO_HUB_API=http://127.0.0.1:5080/ DRAROVIO_AUDIO_API=http://127.0.0.1:5080/ \
    DRAROVIO_AUDIO_PYTHON_EXECUTABLE=/usr/bin/python3 DRAROVIO_BROWSER_LOG="${DRAROVIO_BROWSER_LOG:-/tmp/drarovio-browser.log}"
dotnet "MelnoDor.Hub/bin/Debug/net10.0/DRAROVIO Hub.dll" "$@"
