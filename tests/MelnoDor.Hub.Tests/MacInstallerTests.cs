/*
 * Checks the two macOS install validators. Bundle archives are built here in memory form: one
 * binary per bundle plus a manifest of SHA-256 hashes. Validate must accept a matching archive and
 * reject a wrong SKU, a changed binary or a missing bundle. ValidatePackage must accept a file
 * only by its leading bytes.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using MelnoDor.Hub.Services;

namespace MelnoDor.Hub.Tests;

public sealed class MacInstallerTests
{
    /// <summary>
    /// The manifest always records the hash of the expected bytes. Passing changedBinary writes
    /// different bytes into every entry, so each recorded hash then mismatches.
    /// </summary>
    private static string Archive(string sku, string[] bundles, string? changedBinary = null)
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "bundles.vrsmac");
        var files = new Dictionary<string, string>();
        using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            foreach (var bundle in bundles)
            {
                var name = bundle + "/Contents/MacOS/GhostDrip"; var bytes = Encoding.UTF8.GetBytes("binary of " + bundle);
                files[name] = Convert.ToHexStringLower(SHA256.HashData(bytes));
                using var stream = zip.CreateEntry(name).Open(); stream.Write(changedBinary is null ? bytes : Encoding.UTF8.GetBytes(changedBinary));
            }
            using var manifest = zip.CreateEntry("manifest.json").Open();
            JsonSerializer.Serialize(manifest, new { schema = 1, sku, version = "1.0.0", files });
        }
        return path;
    }

    [Fact]
    public void Validate_accepts_a_matching_archive_and_refuses_another_sku_a_changed_file_or_a_missing_bundle()
    {
        MacBundleInstaller.Validate(Archive("DRAROVIO-GD-001", MacBundleInstaller.Bundles), "DRAROVIO-GD-001");
        Assert.Throws<InvalidDataException>(() => MacBundleInstaller.Validate(Archive("DRAROVIO-XX-001", MacBundleInstaller.Bundles), "DRAROVIO-GD-001"));
        Assert.Throws<InvalidDataException>(() => MacBundleInstaller.Validate(Archive("DRAROVIO-GD-001", MacBundleInstaller.Bundles, "patched"), "DRAROVIO-GD-001"));
        // Taking only the first two names of Bundles leaves a required bundle out.
        Assert.Throws<InvalidDataException>(() => MacBundleInstaller.Validate(Archive("DRAROVIO-GD-001", MacBundleInstaller.Bundles[..2]), "DRAROVIO-GD-001"));
    }

    [Fact]
    public void ValidatePackage_accepts_only_the_xar_magic()
    {
        var path = Path.GetTempFileName();
        // A file starting with "xar!" passes. A two-byte prefix and a zip header are both refused.
        File.WriteAllBytes(path, "xar!\0\u001c"u8.ToArray()); MacPackageInstaller.ValidatePackage(path);
        File.WriteAllBytes(path, "xa"u8.ToArray()); Assert.Throws<InvalidDataException>(() => MacPackageInstaller.ValidatePackage(path));
        File.WriteAllBytes(path, "PK\u0003\u0004"u8.ToArray()); Assert.Throws<InvalidDataException>(() => MacPackageInstaller.ValidatePackage(path));
    }
}
