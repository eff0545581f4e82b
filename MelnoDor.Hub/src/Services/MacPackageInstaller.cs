/*
 * Accepts a download only if it starts with the "xar!" magic of a macOS installer package, then
 * opens it in the system Installer app and waits until that app quits.
 */
using System.Diagnostics;
using System.IO;

namespace MelnoDor.Hub.Services;

public static class MacPackageInstaller
{
    public static void ValidatePackage(string path)
    {
        using var stream = File.OpenRead(path);
        Span<byte> signature = stackalloc byte[4];
        // A file shorter than four bytes fails the length check and is rejected with the same
        // message.
        if (stream.Read(signature) != 4 || !signature.SequenceEqual("xar!"u8))
            throw new InvalidDataException("A precompiled macOS installer is not available for this product. This download is not a macOS PKG.");
    }

    public static async Task InstallAsync(string path, CancellationToken token = default)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("This installer requires macOS.");
        ValidatePackage(path);
        var info = new ProcessStartInfo("/usr/bin/open") { UseShellExecute = false };
        // -W makes open wait until Installer quits, and -a chooses the app. The full path keeps
        // the package reference independent of open's working directory.
        info.ArgumentList.Add("-W"); info.ArgumentList.Add("-a"); info.ArgumentList.Add("Installer"); info.ArgumentList.Add(Path.GetFullPath(path));
        using var process = Process.Start(info) ?? throw new InvalidOperationException("Could not open macOS Installer.");
        // Cancelling stops this wait with an exception but does not close Installer.
        await process.WaitForExitAsync(token);
        if (process.ExitCode != 0) throw new InvalidOperationException("macOS Installer could not open the package.");
    }
}
