/*
 * Pairs this machine with a remote audio catalog service over HTTP, then runs a background polling
 * loop that carries out the service's scan, preview and device-action requests against folders the
 * local user has approved. Calls must come in order: BeginAsync gets a ticket and sets the bearer
 * header, WaitForApprovalAsync polls until approval, ConfirmAccount starts the loop, and
 * ApproveFolderAsync adds roots. The ticket, the approved roots, the lazily created worker and the
 * session token are shared by the loop and the scan, preview and action tasks it starts. Local
 * file work goes to an AudioWorkerExecutor, progress is reported through Status, and
 * DisconnectAsync stops everything and clears the shared state.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using MelnoDor.AudioAgent;
using MelnoDor.Contracts.Audio;
using MelnoDor.Contracts;

namespace MelnoDor.Hub.Services;

public sealed class EmployeeAudioConnection : IAsyncDisposable
{
    /// <summary>
    /// Shared by pairing and all device traffic; from BeginAsync until DisconnectAsync its default
    /// Authorization header carries the ticket secret.
    /// </summary>
    private readonly HttpClient http;
    private readonly string localDataRoot;
    /// <summary>
    /// Receives a path and whether that path is the file itself (true) or its parent directory
    /// (false).
    /// </summary>
    private readonly Func<string, bool, Task> openFolder;
    /// <summary>
    /// Approved folders keyed by a random Guid made at approval time; the service only sees the
    /// Guid and a FolderLabel, and scan commands name a root by that Guid.
    /// </summary>
    private readonly Dictionary<Guid, string> roots = new();
    /// <summary>
    /// Null until BeginAsync; its DeviceId forms every device-specific route.
    /// </summary>
    private AudioPairingTicket? ticket;
    /// <summary>
    /// Connected is derived from this source, and cancelling it stops the loop and every task the
    /// loop started.
    /// </summary>
    private CancellationTokenSource? session;
    private Task? loop;
    public string AccountLabel { get; private set; } = "";
    /// <summary>
    /// Created on first use by Scan, Preview or RunDeviceAction, then reused until DisconnectAsync
    /// resets it.
    /// </summary>
    private AudioWorkerExecutor? worker;

    /// <summary>
    /// The test seams (transport, data root, folder opener) are accepted only when the base address
    /// is loopback.
    /// </summary>
    public EmployeeAudioConnection(
        HttpClient? transport = null, string? testDataRoot = null,
        Func<string, bool, Task>? testFolderOpener = null)
    {
        // With redirects disabled, a 3xx reply is returned as is and EnsureSuccessStatusCode then
        // throws instead of following it.
        http = transport ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false })
        {
            // A non-empty environment variable replaces the default base address; each request
            // times out after 30 seconds.
            BaseAddress = new Uri(Environment.GetEnvironmentVariable("DRAROVIO_AUDIO_API") is { Length: > 0 } configured ? configured : "https://www.audio-catalog.example/"), Timeout = TimeSpan.FromSeconds(30)
        };
        // A caller-supplied transport may have no base address, so this is checked here instead of
        // failing on the first relative request.
        var apiRoot = http.BaseAddress ?? throw new ArgumentException("API address required.");
        if (!apiRoot.IsLoopback && apiRoot != new Uri("https://www.audio-catalog.example/"))
            throw new ArgumentException("Use the DRAROVIO endpoint or an explicit loopback test endpoint.");
        if (testDataRoot is not null && !apiRoot.IsLoopback) throw new ArgumentException("Alternate data storage is for isolated loopback checks only.");
        if (testFolderOpener is not null && !apiRoot.IsLoopback) throw new ArgumentException("Alternate folder opener is for loopback checks only.");
        openFolder = testFolderOpener ?? LocalFolderLauncher.OpenAsync;
        // By default, previews and the local library live under the user's local application data
        // folder.
        localDataRoot = testDataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAROVIO Hub", "Audio");
    }

    public event Action<string>? Status;
    /// <summary>
    /// True only between ConfirmAccount and either a loop failure or DisconnectAsync.
    /// </summary>
    public bool Connected => session is { IsCancellationRequested: false };


    /// <summary>
    /// Begins pairing from a clean state, then returns the ticket whose code the user approves on
    /// the website.
    /// </summary>
    public async Task<AudioPairingTicket> BeginAsync(CancellationToken token)
    {
        // Tears down any earlier session, its roots and its header first, so a new ticket never
        // mixes with old state.
        await DisconnectAsync();
        // Remote services must advertise explicitSaveOnly as JSON true before any pairing request
        // is sent; loopback endpoints skip this check.
        if (!http.BaseAddress!.IsLoopback)
        {
            using var capabilities = await http.GetAsync("api/hub-audio/capabilities", token);
            if (!capabilities.IsSuccessStatusCode) throw new InvalidOperationException("Studio upgrade is pending. Local library tools remain available; pairing requires the temporary-discovery website update.");
            var contract = await capabilities.Content.ReadFromJsonAsync<JsonElement>(token);
            if (!contract.TryGetProperty("explicitSaveOnly", out var supports) || supports.ValueKind != JsonValueKind.True)
                throw new InvalidOperationException("Studio does not yet support explicit-save-only storage. Local tools remain available.");
        }
        // The machine name is the only device detail posted when pairing.
        using var response = await http.PostAsJsonAsync("api/hub-audio/pair", new { deviceName = Environment.MachineName }, token);
        response.EnsureSuccessStatusCode();
        ticket = await response.Content.ReadFromJsonAsync<AudioPairingTicket>(token)!;
        // All later polling and device calls authenticate with the ticket secret.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", ticket.Secret);
        return ticket;
    }

    /// <summary>
    /// Polls every 3 seconds until the ticket expires: 202 means still pending, any other success
    /// status returns the paired device, and any failure status throws.
    /// </summary>
    public async Task<PairedAudioDevice> WaitForApprovalAsync(CancellationToken token)
    {
        if (ticket is null) throw new InvalidOperationException("Start pairing first.");
        while (DateTimeOffset.UtcNow < ticket.ExpiresUtc)
        {
            using var response = await http.GetAsync($"api/hub-audio/{ticket.DeviceId}/pair", token);
            if (response.IsSuccessStatusCode && response.StatusCode != HttpStatusCode.Accepted)
                return await response.Content.ReadFromJsonAsync<PairedAudioDevice>(token)!;
            // Because of the check above, this throws only on failure status codes; 202 falls
            // through to the delay.
            if (response.StatusCode != HttpStatusCode.Accepted) response.EnsureSuccessStatusCode();
            await Task.Delay(TimeSpan.FromSeconds(3), token);
        }
        throw new InvalidOperationException("Pairing expired. Request a fresh code.");
    }

    /// <summary>
    /// Accepts the device only if it matches the pending ticket and has not expired, then starts
    /// the background loop without awaiting it.
    /// </summary>
    public void ConfirmAccount(PairedAudioDevice device)
    {
        if (ticket is null || device.Id != ticket.DeviceId || device.ExpiresUtc <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("Pairing cannot be confirmed.");
        AccountLabel = device.AccountLabel;
        session = new CancellationTokenSource();
        // The task is kept so DisconnectAsync can wait for it; its errors are reported through
        // Status, not thrown to the caller.
        loop = Loop(session.Token);
    }

    /// <summary>
    /// Adds a folder for the current session and announces it at once, rather than waiting for the
    /// loop's next heartbeat.
    /// </summary>
    public async Task ApproveFolderAsync(string folder)
    {
        if (!Connected) throw new InvalidOperationException("Pair and confirm your Studio account first.");
        // Normalizing to a full path makes the later containment checks compare absolute paths.
        folder = Path.GetFullPath(folder);
        ValidateFolder(folder);
        // Approving the same folder twice creates two entries with different Guids, and both count
        // toward the limit of 50.
        if (roots.Count >= 50) throw new InvalidOperationException("At most 50 approved folders per session.");
        roots[Guid.NewGuid()] = folder;
        // Send's retry and authorization rules apply, so a revoked device makes this call throw.
        await Heartbeat(session!.Token);
    }

    /// <summary>
    /// Requires the folder to exist and rejects it if the folder or any ancestor up to the root is
    /// a symbolic link or junction.
    /// </summary>
    private static void ValidateFolder(string folder)
    {
        if (!Directory.Exists(folder)) throw new ArgumentException("Choose an existing folder.");
        for (var d = new DirectoryInfo(folder); d is not null; d = d.Parent)
            if (d.LinkTarget is not null) throw new ArgumentException("Choose the actual folder, not a link or junction.");
    }

    /// <summary>
    /// Sends every approved root as a Guid plus display label; no full path leaves the machine
    /// here.
    /// </summary>
    private async Task Heartbeat(CancellationToken token) =>
        await Send("heartbeat", new { folders = roots.Select(r => new AudioRoot(r.Key, FolderLabel(r.Value))).ToArray() }, token);

    /// <summary>
    /// Reduces a path to its last segment; for drive roots, DirectoryInfo.Name keeps separators, so
    /// "C:\" becomes "Drive C" and "/" becomes "Drive root".
    /// </summary>
    private static string FolderLabel(string folder)
    {
        var name = new DirectoryInfo(folder).Name;
        if (name.Length > 0 && name.IndexOfAny(['/', '\\', ':']) < 0) return name;
        return folder.Length > 1 && folder[1] == ':' ? $"Drive {char.ToUpperInvariant(folder[0])}" : "Drive root";
    }

    /// <summary>
    /// Makes up to three attempts. 401 or 403 throws UnauthorizedAccessException at once. 503, 429,
    /// network errors and timeouts not caused by the caller wait 3 and then 6 seconds. On the third
    /// attempt, the failure surfaces.
    /// </summary>
    private async Task Send(string route, object payload, CancellationToken token)
    {
        for (int attempt = 0; ; attempt++)
        try
        {
            using var response = await http.PostAsJsonAsync($"api/hub-audio/{ticket!.DeviceId}/{route}", payload, token);
            if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new UnauthorizedAccessException("Device access expired or was revoked.");
            // The is-pattern binds before &&, so this reads as (503 or 429) and attempt < 2; on
            // attempt 2 these codes reach EnsureSuccessStatusCode and throw.
            if (response.StatusCode is HttpStatusCode.ServiceUnavailable or HttpStatusCode.TooManyRequests && attempt < 2)
            {
                await Task.Delay(TimeSpan.FromSeconds(3 * (attempt + 1)), token);
                continue;
            }
            response.EnsureSuccessStatusCode();
            return;
        }
        catch (HttpRequestException) when (attempt < 2)
        {
            await Task.Delay(TimeSpan.FromSeconds(3 * (attempt + 1)), token);
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested && attempt < 2)
        {
            await Task.Delay(TimeSpan.FromSeconds(3 * (attempt + 1)), token);
        }
    }

    /// <summary>
    /// Each round sends a heartbeat, then polls for scans and previews only when none of that kind
    /// is running, and polls actions every time. Background analyses are limited to one at a time.
    /// Rounds repeat every 5 seconds until cancelled.
    /// </summary>
    private async Task Loop(CancellationToken token)
    {
        Task? scanning = null;
        Task? previewing = null;
        Task? analyzing = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                await Heartbeat(token);
                if (scanning is null || scanning.IsCompleted)
                {
                    // Awaiting the finished task surfaces any exception it ended with, which ends
                    // the loop.
                    if (scanning is not null) await scanning;
                    using var scanResponse = await http.GetAsync($"api/hub-audio/{ticket!.DeviceId}/commands", token);
                    // Only this endpoint maps 401/403 to the revoked-access message; the same
                    // codes on previews or actions end the loop with the generic message.
                    if (scanResponse.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) throw new UnauthorizedAccessException();
                    scanResponse.EnsureSuccessStatusCode();
                    var command = await scanResponse.Content.ReadFromJsonAsync<JsonElement>(token);
                    // A JSON null command means nothing is queued; a missing command property
                    // throws and stops the loop.
                    if (command.GetProperty("command").ValueKind != JsonValueKind.Null)
                        scanning = Scan(command.GetProperty("command").Deserialize<AudioScanCommand>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!, token);
                }
                if (previewing is null || previewing.IsCompleted)
                {
                    if (previewing is not null) await previewing;
                    using var previewResponse = await http.GetAsync($"api/hub-audio/{ticket!.DeviceId}/previews", token);
                    previewResponse.EnsureSuccessStatusCode();
                    var preview = await previewResponse.Content.ReadFromJsonAsync<JsonElement>(token);
                    if (preview.GetProperty("command").ValueKind != JsonValueKind.Null)
                        previewing = Preview(preview.GetProperty("command").Deserialize<AudioPreviewCommand>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!, token);
                }
                // Clearing the finished analysis lets the next analyze action run in the
                // background again.
                if (analyzing is not null && analyzing.IsCompleted) { await analyzing; analyzing = null; }
                using (var actionResponse = await http.GetAsync($"api/hub-audio/{ticket!.DeviceId}/actions", token))
                {
                    actionResponse.EnsureSuccessStatusCode();
                    var action = await actionResponse.Content.ReadFromJsonAsync<JsonElement>(token);
                    if (action.GetProperty("command").ValueKind != JsonValueKind.Null)
                    {
                        var command = action.GetProperty("command").Deserialize<AudioDeviceAction>(new JsonSerializerOptions { PropertyNameCaseInsensitive = true })!;
                        // An analyze that arrives while another is still running, and every
                        // openFolder action, runs inline and delays the rest of this round.
                        if (command.Kind == "analyze" && analyzing is null) analyzing = RunDeviceAction(command, token);
                        else await RunDeviceAction(command, token);
                    }
                }
                await Task.Delay(TimeSpan.FromSeconds(5), token);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { session?.Cancel(); Status?.Invoke(ex is UnauthorizedAccessException ? "Device access revoked or expired; scanning stopped." : "Connection stopped. Pair again to resume."); }
        finally
        {
            // Cancelling first stops every child task sharing this token; waiting for each one,
            // and ignoring its errors, means a finished loop leaves no child work running.
            session?.Cancel();
            if (scanning is not null) { try { await scanning; } catch { } }
            if (previewing is not null) { try { await previewing; } catch { } }
            if (analyzing is not null) { try { await analyzing; } catch { } }
        }
    }

    /// <summary>
    /// Finds the worker directory by the marker file tools/audio_lab.py, checking the macOS
    /// bundle's Resources, then the Windows app folder, then the environment variable, then each
    /// ancestor of the app directory.
    /// </summary>
    internal static string Workspace()
    {
        var bundled = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "Resources", "AudioWorker"));
        if (OperatingSystem.IsMacOS() && File.Exists(Path.Combine(bundled, "tools", "audio_lab.py"))) return bundled;
        var windowsBundled = Path.Combine(AppContext.BaseDirectory, "AudioWorker");
        if (OperatingSystem.IsWindows() && File.Exists(Path.Combine(windowsBundled, "tools", "audio_lab.py"))) return windowsBundled;
        var configured = Environment.GetEnvironmentVariable("DRAROVIO_AUDIO_WORKER_WORKSPACE");
        if (configured is { Length: > 0 } && File.Exists(Path.Combine(configured, "tools", "audio_lab.py"))) return Path.GetFullPath(configured);
        for (var current = new DirectoryInfo(AppContext.BaseDirectory); current is not null; current = current.Parent)
            if (File.Exists(Path.Combine(current.FullName, "tools", "audio_lab.py"))) return current.FullName;
        throw new InvalidOperationException("Audio worker runtime is not installed. Configure the pilot workspace first.");
    }

    /// <summary>
    /// An environment variable wins without any existence check; otherwise the bundled runtime is
    /// used, then a per-user virtual environment whose layout differs between macOS and other
    /// systems.
    /// </summary>
    internal static string PythonExecutable()
    {
        var configured = Environment.GetEnvironmentVariable("DRAROVIO_AUDIO_PYTHON_EXECUTABLE");
        if (configured is { Length: > 0 }) return configured;
        var bundled = BundledPythonPath(AppContext.BaseDirectory, OperatingSystem.IsMacOS());
        if (File.Exists(bundled)) return bundled;
        if (!OperatingSystem.IsMacOS())
        {
            var env = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAROVIO Hub", "AudioRuntime", "venv", "Scripts", "python.exe");
            if (!File.Exists(env)) throw new InvalidOperationException("Audio tools are not installed. Choose Set up / repair audio tools, complete setup, then restart Hub.");
            return env;
        }
        var macEnv = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DRAROVIO Hub", "AudioRuntime", "venv", "bin", "python3");
        if (!File.Exists(macEnv)) throw new InvalidOperationException("Audio runtime is missing. Reinstall the complete current DRAROVIO Hub package. Your local catalog will be retained.");
        return macEnv;
    }

    /// <summary>
    /// On macOS, an app base of /A/Contents/MacOS/ gives
    /// /A/Contents/Resources/AudioRuntime/bin/python3; elsewhere, AudioRuntime\python.exe sits
    /// beside the app.
    /// </summary>
    internal static string BundledPythonPath(string appBase, bool mac) =>
        !mac ? Path.Combine(appBase, "AudioRuntime", "python.exe") : Path.GetFullPath(Path.Combine(appBase, "..", "Resources", "AudioRuntime", "bin", "python3"));

    /// <summary>
    /// Rejects commands for another device, expired commands or unknown root Guids by reporting
    /// "failed" rather than throwing.
    /// </summary>
    private async Task Scan(AudioScanCommand command, CancellationToken token)
    {
        if (command.DeviceId != ticket!.DeviceId || command.ExpiresUtc <= DateTimeOffset.UtcNow || !roots.TryGetValue(command.RootId, out var folder))
        {
            await Send("failed", new { scanId = command.Id }, token);
            return;
        }
        try
        {
            Status?.Invoke("Scanning approved folder and sharing its catalog metadata…");
            // Re-validating here catches a folder that was removed or turned into a link after
            // approval.
            ValidateFolder(folder);
            worker ??= new AudioWorkerExecutor(Workspace(), PythonExecutable(), Path.Combine(localDataRoot, "LocalLibrary"));
            // The scan may run only until the command's expiry, and it also stops when the session
            // ends.
            using var expiry = CancellationTokenSource.CreateLinkedTokenSource(token);
            expiry.CancelAfter(command.ExpiresUtc - DateTimeOffset.UtcNow);
            // A file that shows up in both a live snapshot and the final listing is counted once
            // in the synchronized total.
            var discoveredIds = new HashSet<Guid>();
            // Turns one worker page into drafts, dropping paths outside the approved folder.
            // Strings are cut to 1000 characters (collection 200, notes 5000). Each draft gets a
            // version string of size and mtime; for example, 4096 and 123 give "4096:123".
            async Task WriteSnapshotAsync(JsonElement snapshot)
            {
                var drafts = new List<SavedAudioDraft>();
                foreach (var file in snapshot.GetProperty("files").EnumerateArray())
                {
                    var path = Path.GetFullPath(file.GetProperty("path").GetString()!);
                    if (!AudioScope.Contains(folder, path)) continue;
                    var metadata = file.GetProperty("metadata");
                    double? bpm = file.TryGetProperty("bpm", out var estimate) && estimate.ValueKind == JsonValueKind.Number ? estimate.GetDouble() : null;
                    var localFileId = file.GetProperty("id").GetGuid();
                    drafts.Add(new SavedAudioDraft(ticket!.DeviceId, localFileId, Path.GetFileName(path),
                        GetLimitedString(metadata, "title"), GetLimitedString(metadata, "artist"), GetLimitedString(metadata, "album"), GetLimitedString(metadata, "genre"),
                        GetLimitedString(file, "collection", 200), GetLimitedString(file, "notes", 5000), bpm,
                        GetLimitedString(metadata, "tagBpm"), null, false, FormattableString.Invariant($"{file.GetProperty("size").GetInt64()}:{file.GetProperty("mtime").GetInt64()}")));
                }
                // Empty pages send no index batch, but progress is still reported.
                if (drafts.Count > 0)
                {
                    await Send("index", new AudioIndexBatch(command.Id, drafts, false), expiry.Token);
                    foreach (var draft in drafts) discoveredIds.Add(draft.LocalFileId);
                }
                var state = snapshot.GetProperty("state");
                // Missing or non-integer counters read as 0, and negative values are clamped to 0.
                static int Count(string key, JsonElement state) => state.TryGetProperty(key, out var value) && value.TryGetInt32(out var number) ? Math.Max(0, number) : 0;
                var progress = new AudioScanProgress(command.Id, "leased", Count("found", state), discoveredIds.Count, Count("skipped", state), Count("errors", state));
                await Send("progress", progress, expiry.Token);
                Status?.Invoke($"Scanning: {progress.Found:N0} audio files found; {progress.Synchronized:N0} available on site; {progress.Skipped:N0} skipped; {progress.Errors:N0} read errors.");
            }

            // Discovery runs in the background while partial results are pulled out below.
            var discovery = worker.ExecuteAsync(new { operation = "discover", folders = new[] { folder } }, expiry.Token);
            try
            {
                long cursor = 0;
                // About every 2 seconds, fetches the worker's files since the cursor; a full page
                // of 100 triggers immediate follow-up pages until a shorter page arrives or
                // discovery ends.
                while (!discovery.IsCompleted)
                {
                    var timer = Task.Delay(TimeSpan.FromSeconds(2), expiry.Token);
                    await Task.WhenAny(discovery, timer);
                    // Task.WhenAny does not throw when the timer is cancelled, so expiry has to be
                    // checked explicitly.
                    expiry.Token.ThrowIfCancellationRequested();
                    var partial = await worker.ExecuteAsync(new { operation = "scanSnapshot", cursor }, expiry.Token);
                    await WriteSnapshotAsync(partial);
                    cursor = partial.GetProperty("cursor").GetInt64();
                    while (partial.GetProperty("files").GetArrayLength() == 100 && !discovery.IsCompleted)
                    {
                        partial = await worker.ExecuteAsync(new { operation = "scanSnapshot", cursor }, expiry.Token);
                        await WriteSnapshotAsync(partial);
                        cursor = partial.GetProperty("cursor").GetInt64();
                    }
                }
                // Awaiting discovery surfaces its errors before the final listing begins.
                await discovery;
                // Lists pages until one holds fewer than 100 files; with exactly 200 files, pages
                // 0, 1 and an empty page 2 are requested.
                for (int page = 0; ; page++)
                {
                    var snapshot = await worker.ExecuteAsync(new { operation = "list", page }, expiry.Token);
                    await WriteSnapshotAsync(snapshot);
                    if (snapshot.GetProperty("files").GetArrayLength() < 100) break;
                }
                // An empty batch with the completion flag tells the service the scan has finished.
                await Send("index", new AudioIndexBatch(command.Id, Array.Empty<SavedAudioDraft>(), true), expiry.Token);
                Status?.Invoke($"Scan complete: {discoveredIds.Count:N0} audio files available in the Studio workspace.");
            }
            finally
            {
                // On an early exit, this stops the background discovery and waits for it, ignoring
                // its errors, so no worker call outlives the scan.
                expiry.Cancel();
                try { await discovery; } catch { }
            }
        }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        {
            // Reaching this filter means the expiry token fired, not the session token.
            Status?.Invoke("Scan timed out. Partial discoveries remain available; request another scan.");
            try { await Send("failed", new { scanId = command.Id }, token); } catch { }
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex) { Status?.Invoke("Scan or synchronization failed: " + ex.Message); try { await Send("failed", new { scanId = command.Id }, token); } catch { } }
    }

    /// <summary>
    /// Returns "" for a missing or non-string property, otherwise at most limit characters; for
    /// example, "abcdef" with limit 3 gives "abc".
    /// </summary>
    internal static string GetLimitedString(JsonElement obj, string key, int limit = 1000) =>
        obj.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()![..Math.Min(v.GetString()!.Length, limit)] : "";

    /// <summary>
    /// Builds an MP3 preview of one catalog file and uploads it, but only if the source lies inside
    /// an approved folder. The preview must be created under the per-device preview directory and
    /// be no larger than 12,500,000 bytes. Everything must finish within two minutes.
    /// </summary>
    private async Task Preview(AudioPreviewCommand command, CancellationToken token)
    {
        try
        {
            if (command.DeviceId != ticket!.DeviceId || command.ExpiresUtc <= DateTimeOffset.UtcNow)
                throw new InvalidOperationException("Preview request expired.");
            worker ??= new AudioWorkerExecutor(Workspace(), PythonExecutable(), Path.Combine(localDataRoot, "LocalLibrary"));
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(TimeSpan.FromMinutes(2));
            var located = await worker.ExecuteAsync(new { operation = "locate", id = command.LocalFileId }, timeout.Token);
            var source = located.GetProperty("path").GetString()!;
            // The first approved root that contains the source is used and passed to the worker as
            // the allowed root.
            var folder = roots.Values.FirstOrDefault(root => AudioScope.Contains(root, source));
            if (folder is null) throw new InvalidOperationException("The preview source is outside your approved folders.");
            ValidateFolder(folder);
            Status?.Invoke("Preparing the requested private audio preview…");
            // The device Guid is formatted as 32 hex digits without hyphens, which separates
            // previews by device.
            var previews = Path.Combine(localDataRoot, ticket.DeviceId.ToString("N"), "previews");
            var created = await worker.ExecuteAsync(new { operation = "preview", id = command.LocalFileId, approvedRoot = folder, previewDirectory = previews }, timeout.Token);
            var path = Path.GetFullPath(created.GetProperty("path").GetString()!);
            if (!AudioScope.Contains(previews, path) || new FileInfo(path).Length > 12_500_000)
                throw new InvalidOperationException("Invalid generated preview.");
            var bytes = await File.ReadAllBytesAsync(path, timeout.Token);
            // Uses the same retry schedule as Send (3 s, then 6 s, three attempts), but 401/403
            // get no special handling here.
            for (int attempt = 0; ; attempt++)
                try
                {
                    using var content = new ByteArrayContent(bytes);
                    content.Headers.ContentType = new MediaTypeHeaderValue("audio/mpeg");
                    using var response = await http.PostAsync($"api/hub-audio/{ticket.DeviceId}/previews/{command.Id}", content, timeout.Token);
                    if (response.StatusCode is HttpStatusCode.ServiceUnavailable or HttpStatusCode.TooManyRequests && attempt < 2)
                    {
                        await Task.Delay(TimeSpan.FromSeconds(3 * (attempt + 1)), timeout.Token);
                        continue;
                    }
                    response.EnsureSuccessStatusCode();
                    break;
                }
                catch (HttpRequestException)
                when (attempt < 2)
                {
                    await Task.Delay(TimeSpan.FromSeconds(3 * (attempt + 1)), timeout.Token);
                }
                catch (OperationCanceledException) when (!timeout.IsCancellationRequested && attempt < 2)
                {
                    await Task.Delay(TimeSpan.FromSeconds(3 * (attempt + 1)), timeout.Token);
                }
            Status?.Invoke("Private preview ready on the website. Original audio was unchanged.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            // The failure report uses the session token, not the two-minute timeout, so it is
            // still attempted after a timeout.
            Status?.Invoke("Audio preview failed: " + ex.Message);
            try { await Send($"previews/{command.Id}/failed", new { }, token); } catch { }
        }
    }

    /// <summary>
    /// Accepts only analyze with 1 to 100 file IDs, or openFolder with exactly one ID, for this
    /// device and before expiry; each analyzed file is reported separately, followed by a closing
    /// update.
    /// </summary>
    private async Task RunDeviceAction(AudioDeviceAction command, CancellationToken token)
    {
        try
        {
            if (command.DeviceId != ticket!.DeviceId || command.ExpiresUtc <= DateTimeOffset.UtcNow || command.Kind is not ("analyze" or "openFolder") ||
                command.FileIds.Count is < 1 or > 100 || (command.Kind == "openFolder" && command.FileIds.Count != 1)) throw new InvalidOperationException("Unsupported or expired device action.");
            worker ??= new AudioWorkerExecutor(Workspace(), PythonExecutable(), Path.Combine(localDataRoot, "LocalLibrary"));
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            timeout.CancelAfter(command.ExpiresUtc - DateTimeOffset.UtcNow);
            // A snapshot of the roots keeps the set fixed for the whole action even if more
            // folders are approved meanwhile; each root is re-validated.
            var approvedRoots = roots.Values.ToArray();
            foreach (var root in approvedRoots) ValidateFolder(root);
            if (approvedRoots.Length == 0) throw new InvalidOperationException("Approve the source folder in Hub first.");
            for (var index = 0; index < command.FileIds.Count; index++)
            {
                var id = command.FileIds[index];
                // The worker receives the approved roots, and the returned path is checked against
                // them again here.
                var located = await worker.ExecuteAsync(new { operation = "locate", id, approvedRoots }, timeout.Token);
                var path = located.GetProperty("path").GetString()!;
                if (!approvedRoots.Any(root => AudioScope.Contains(root, path))) throw new InvalidOperationException("This source is outside your approved folders.");
                if (command.Kind == "openFolder")
                {
                    var exists = located.GetProperty("exists").GetBoolean();
                    // If the file still exists its own path is opened; otherwise its parent
                    // directory is opened.
                    await openFolder(exists ? path : Path.GetDirectoryName(path)!, exists);
                    Status?.Invoke("Local folder opened for the requested catalog item.");
                    continue;
                }
                Status?.Invoke($"Estimating BPM: {index + 1}/{command.FileIds.Count} — {Path.GetFileName(path)}");
                // Analyzes one file per call with a single worker; Reanalyze forces a fresh
                // estimate.
                var analysis = await worker.ExecuteAsync(new { operation = "analyze", files = new[] { id.ToString() }, approvedRoots, workers = 1, force = command.Reanalyze }, timeout.Token);
                // Single throws if the result is missing or repeated, which sends the action's
                // failure update.
                var file = analysis.GetProperty("files").EnumerateArray().Single(f => f.GetProperty("id").GetGuid() == id);
                var metadata = file.GetProperty("metadata");
                double? Number(string name) => file.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : null;
                var alternatives = metadata.TryGetProperty("tempoAlternatives", out var values) ? values.EnumerateArray().Select(v => v.GetDouble()).ToArray() : Array.Empty<double>();
                var status = file.GetProperty("status").GetString()!;
                // Error status gets a fixed message; otherwise the worker's tempoReview text is
                // used, or "" when there is none.
                var message = status == "Error" ? "Analysis failed. Check the source file in Hub and rescan if it changed." : metadata.TryGetProperty("tempoReview", out var review) ? review.GetString() ?? "" : "";
                var sha = file.TryGetProperty("sha256", out var hash) && hash.ValueKind == JsonValueKind.String ? hash.GetString() : null;
                // A file still Pending after analysis is reported as an Error.
                if (status == "Pending") { status = "Error"; message = "File was not eligible for analysis. Rescan and retry."; }
                var result = new AudioTempoResult(id, Number("bpm"), Number("strength"), alternatives, message, status, sha, FormattableString.Invariant($"{file.GetProperty("size").GetInt64()}:{file.GetProperty("mtime").GetInt64()}"));
                // Each file's result is sent as soon as it is ready, and the first flag is set
                // only by the closing update after the loop.
                await Send("actions", new AudioDeviceActionUpdate(command.Id, new[] { result }, false, false), timeout.Token);
            }
            await Send("actions", new AudioDeviceActionUpdate(command.Id, Array.Empty<AudioTempoResult>(), true, false), timeout.Token);
            if (command.Kind == "analyze") Status?.Invoke($"BPM analysis complete: {command.FileIds.Count} results synchronized. Originals unchanged.");
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex)
        {
            Status?.Invoke("Device request failed: " + ex.Message);
            // The failure update sets the second flag and carries no results; any error while
            // sending it is ignored.
            try { await Send("actions", new AudioDeviceActionUpdate(command.Id, Array.Empty<AudioTempoResult>(), false, true), token); } catch { }
        }
    }

    /// <summary>
    /// Cancels the session, waits for the loop (which in turn waits for its child tasks), then
    /// clears the ticket, roots, worker and authorization header; it can be called safely when
    /// never connected.
    /// </summary>
    public async Task DisconnectAsync()
    {
        session?.Cancel();
        if (loop is not null) try { await loop; } catch { }
        session?.Dispose(); session = null; loop = null; ticket = null; worker = null;
        roots.Clear(); AccountLabel = "";
        http.DefaultRequestHeaders.Authorization = null;
    }

    /// <summary>
    /// Also disposes the HttpClient, including one passed in as the transport.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        http.Dispose();
    }
}
