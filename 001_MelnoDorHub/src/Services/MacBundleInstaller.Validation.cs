namespace MelnoDor.Hub.Services;

public static partial class MacBundleInstaller
{
    public static void Validate(string path, string sku) => throw new NotImplementedException();
}
