/*
 * Installs three signed macOS bundles from a downloaded zip into the user's plug-in and
 * Applications folders. After Validate(path, sku) returns, the zip is extracted into a fresh
 * staging folder for this job and stored Unix modes are reapplied. Every bundle must then pass
 * codesign strict verification before anything under the home folder changes. Each bundle then
 * replaces its destination, and any previous copy is moved into the job folder so a failure can
 * restore it. Manifest describes a schema number, SKU, version and a file map.
 */
using System.IO.Compression;
using System.Text.Json;

namespace MelnoDor.Hub.Services;

public static partial class MacBundleInstaller
{
    /// <summary>
    /// Each name must be a top-level directory in the archive; a missing one fails codesign
    /// verification or the later move.
    /// </summary>
    public static readonly string[] Bundles = ["GhostDrip.component", "GhostDrip.vst3", "GhostDrip.app"];
    public sealed class Manifest
    {
        public int Schema { get; set; }
        public string Sku { get; set; } = "";
        public string Version { get; set; } = "";
        public Dictionary<string, string> Files { get; set; } = [];
    }

    public static async Task InstallAsync(string path, string sku)
    {
        if (!OperatingSystem.IsMacOS()) throw new PlatformNotSupportedException("This installer requires macOS.");
        Validate(path, sku);
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // A new Guid in "N" format gives each run its own staging and backup folder, so repeated
        // installs never share files.
        var job = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "DRAROVIO", "InstallBackups", Guid.NewGuid().ToString("N"));
        var stage = Path.Combine(job, "staging");
        Directory.CreateDirectory(stage);
        ZipFile.ExtractToDirectory(path, stage);
        // Applies the Unix mode stored in the upper 16 bits of each entry. The 0x1ff mask keeps
        // only the nine rwx bits (for example 0755) and drops setuid, setgid, sticky and file-type
        // bits. An entry that stores no mode (0, as archives made on Windows do) keeps the mode
        // it was extracted with.
        using (var archive = ZipFile.OpenRead(path))
            foreach (var entry in archive.Entries)
                if (((entry.ExternalAttributes >> 16) & 0x1ff) is var mode and not 0)
                    File.SetUnixFileMode(Path.Combine(stage, entry.FullName), (UnixFileMode)mode);
        foreach (var bundle in Bundles)
        {
            // Standard error is redirected so codesign's message can go into the exception. It is
            // read before waiting so a full pipe cannot stall the process.
            var info = new System.Diagnostics.ProcessStartInfo("/usr/bin/codesign") { UseShellExecute = false, RedirectStandardError = true };
            info.ArgumentList.Add("--verify"); info.ArgumentList.Add("--strict"); info.ArgumentList.Add(Path.Combine(stage, bundle));
            using var process = System.Diagnostics.Process.Start(info) ?? throw new IOException("Cannot verify native bundle signature.");
            var error = await process.StandardError.ReadToEndAsync(); await process.WaitForExitAsync();
            if (process.ExitCode != 0) throw new InvalidDataException($"Mac bundle signature verification failed: {error}");
        }
        // Each pair is recorded before its move, so rollback also covers the bundle whose move
        // threw.
        var installed = new List<(string destination, string backup)>();
        try
        {
            foreach (var bundle in Bundles)
            {
                // .component bundles go to Components, .vst3 bundles go to VST3, and anything else
                // (the .app) goes to ~/Applications.
                var parent = bundle.EndsWith(".component", StringComparison.Ordinal)
                    ? Path.Combine(home, "Library/Audio/Plug-Ins/Components")
                    : bundle.EndsWith(".vst3", StringComparison.Ordinal)
                        ? Path.Combine(home, "Library/Audio/Plug-Ins/VST3")
                        : Path.Combine(home, "Applications");
                // Walks from the target folder up to the root and rejects a symbolic link at any
                // level. Folders that do not exist yet report no link target.
                for (var item = new DirectoryInfo(parent); item is not null; item = item.Parent)
                    if (item.LinkTarget is not null) throw new IOException("Install destination must not be a symbolic link.");
                Directory.CreateDirectory(parent);
                var destination = Path.Combine(parent, bundle); var backup = Path.Combine(job, bundle);
                // A plain file or a symbolic link at the destination aborts the install rather
                // than being replaced.
                if (File.Exists(destination) || new DirectoryInfo(destination).LinkTarget is not null)
                    throw new IOException("Invalid existing plug-in destination.");
                if (Directory.Exists(destination)) Directory.Move(destination, backup);
                installed.Add((destination, backup)); Directory.Move(Path.Combine(stage, bundle), destination);
            }
        }
        catch
        {
            // Undoes the moves in reverse order. The new copy is moved aside with an ".incomplete"
            // suffix and the backup is moved back, then the original exception is rethrown.
            foreach (var item in installed.AsEnumerable().Reverse())
            {
                if (Directory.Exists(item.destination)) Directory.Move(item.destination, item.backup + ".incomplete");
                if (Directory.Exists(item.backup)) Directory.Move(item.backup, item.destination);
            }
            throw;
        }
    }
}
