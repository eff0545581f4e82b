/*
 * Marks plugin products as installed when a bundle with the expected name exists in the standard
 * macOS or Windows plug-in folders. Products of other kinds are skipped. On a hit,
 * InstalledVersion is copied from the catalog Version, because no version is read from the files
 * themselves.
 */
using MelnoDor.Hub.Models;

namespace MelnoDor.Hub.Services;

public static class InstalledProductDetector
{
    public static void Apply(IEnumerable<HubProduct> products)
    {
        foreach (var product in products.Where(product => product.Kind == HubProductKind.Plugin))
        {
            // One SKU maps to a fixed bundle name; any other plugin uses its display name with the
            // spaces removed, so "Ghost Drip" becomes "GhostDrip".
            var pluginName = product.Sku.Equals("DRAROVIO-GD-001", StringComparison.OrdinalIgnoreCase)
                ? "GhostDrip"
                : product.Name.Replace(" ", string.Empty);
            var candidates = OperatingSystem.IsMacOS() ? MacCandidates(pluginName) : WindowsCandidates(pluginName);
            // A miss sets IsInstalled back to false, clearing any earlier result. InstalledVersion
            // keeps whatever value it had before.
            product.IsInstalled = candidates.Any(path => Directory.Exists(path) || File.Exists(path));
            if (product.IsInstalled) product.InstalledVersion = product.Version;
        }
    }

    /// <summary>
    /// System-wide Audio Unit and VST3 locations come first, then the same folders under the user's
    /// home Library.
    /// </summary>
    private static IEnumerable<string> MacCandidates(string pluginName)
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        yield return $"/Library/Audio/Plug-Ins/Components/{pluginName}.component";
        yield return $"/Library/Audio/Plug-Ins/VST3/{pluginName}.vst3";
        yield return Path.Combine(home, "Library", "Audio", "Plug-Ins", "Components", $"{pluginName}.component");
        yield return Path.Combine(home, "Library", "Audio", "Plug-Ins", "VST3", $"{pluginName}.vst3");
    }

    /// <summary>
    /// Checks the common VST3 folder under Common Files and the fixed D:\VST folder.
    /// </summary>
    private static IEnumerable<string> WindowsCandidates(string pluginName)
    {
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonProgramFiles), "VST3", $"{pluginName}.vst3");
        yield return Path.Combine(@"D:\VST", $"{pluginName}.vst3");
    }
}
