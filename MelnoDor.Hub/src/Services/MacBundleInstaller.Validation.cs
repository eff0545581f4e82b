using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace MelnoDor.Hub.Services;

public static partial class MacBundleInstaller
{
    // The manifest's file name at the archive's root, and the one schema this Hub reads.
    private const string ManifestName = "manifest.json";
    private const int ManifestSchema = 1;

    /// <summary>
    /// Reads the archive without extracting anything. Throws InvalidDataException unless the manifest has
    /// this schema and the product's SKU (ignoring case, as MainWindow compares SKUs), every bundle folder in
    /// Bundles has entries, and every file the manifest lists is present with its SHA-256 (hex, any case).
    /// A file that is not a ZIP fails with ZipFile's own InvalidDataException.
    /// </summary>
    public static void Validate(string path, string sku)
    {
        using var archive = ZipFile.OpenRead(path);
        var entry = archive.GetEntry(ManifestName) ?? throw new InvalidDataException("The Mac bundle archive has no manifest.");
        Manifest? manifest;
        // The manifest's JSON names are camelCase ("schema", "sku", "version", "files").
        try { using var stream = entry.Open(); manifest = JsonSerializer.Deserialize<Manifest>(stream, new JsonSerializerOptions(JsonSerializerDefaults.Web)); }
        catch (JsonException exception) { throw new InvalidDataException("The Mac bundle manifest cannot be read.", exception); }
        if (manifest is null || manifest.Schema != ManifestSchema) throw new InvalidDataException("The Mac bundle manifest has an unknown schema.");
        if (!string.Equals(manifest.Sku, sku, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The Mac bundle archive is for another product.");
        foreach (var bundle in Bundles)
            if (!archive.Entries.Any(item => item.FullName.StartsWith(bundle + "/", StringComparison.Ordinal)))
                throw new InvalidDataException($"The Mac bundle archive lacks {bundle}.");
        foreach (var (name, hash) in manifest.Files)
        {
            var file = archive.GetEntry(name) ?? throw new InvalidDataException($"The Mac bundle archive lacks {name}.");
            using var stream = file.Open();
            if (!string.Equals(Convert.ToHexString(SHA256.HashData(stream)), hash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"{name} does not match its manifest checksum.");
        }
    }
}
