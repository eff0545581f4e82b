using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using MelnoDor.Hub.Desktop;

[assembly: AvaloniaTestApplication(typeof(MelnoDor.Hub.Tests.HeadlessHub))]

namespace MelnoDor.Hub.Tests;

public static class HeadlessHub
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    /// <summary>Runs the test body on the headless UI thread, whose dispatcher keeps running while it awaits.</summary>
    public static Task Run(Func<Task> body) => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(HeadlessHub).Assembly).Dispatch(async () => { await body(); return 0; }, CancellationToken.None);
}

/// <summary>Shares the "Browser" collection with the sign-in tests, as both put a browser first on PATH.</summary>
[Collection("Browser")]
public sealed class MainWindowTests
{
    /// <summary>
    /// Filters by IsEffectivelyVisible so controls of hidden sections never match.
    /// </summary>
    private static IEnumerable<T> Visible<T>(Window window) where T : Visual => window.GetLogicalDescendants().OfType<T>().Where(control => control.IsEffectivelyVisible);
    private static List<string?> Texts(Window window) => Visible<TextBlock>(window).Select(text => text.Text).ToList();
    /// <summary>
    /// Clicks the first visible button whose content is exactly this string.
    /// </summary>
    private static void Click(Window window, string label) => Visible<Button>(window).First(button => button.Content as string == label).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
    /// <summary>
    /// Reads the value shown beside a metric label: the second child of the StackPanel holding that
    /// label.
    /// </summary>
    private static string? Metric(Window window, string label) => ((TextBlock)((StackPanel)Visible<TextBlock>(window).First(text => text.Text == label).Parent!).Children[1]).Text;
    /// <summary>
    /// Polls up to 400 × 50 ms = 20 s, then asserts, so a timeout fails the test.
    /// </summary>
    private static async Task Until(Func<bool> done) { for (var wait = 0; wait < 400 && !done(); wait++) await Task.Delay(50); Assert.True(done()); }

    [Fact]
    public Task Start_opens_the_window_with_its_brand_images_and_sidebar_sections() => HeadlessHub.Run(() =>
    {
        var window = new MainWindow();
        window.Show();
        var images = Visible<Image>(window).ToList();
        // Exactly three visible images, each loaded as a Bitmap.
        Assert.Equal(3, images.Count);
        Assert.All(images, image => Assert.IsType<Bitmap>(image.Source));
        var labels = Visible<Button>(window).Select(button => button.Content as string).ToList();
        foreach (var section in new[] { "Overview", "Available downloads", "Installed products", "Audio & stems", "Local audio library", "Account settings", "My artists", "Create or sign in" })
            Assert.Contains(section, labels);
        window.Close();
        return Task.CompletedTask;
    });

    [Fact]
    public async Task Sign_in_and_refresh_show_the_account_its_owned_products_metrics_filters_and_a_new_sign_in_clears_them()
    {
        using var site = new WebsiteStandIn();
        await site.GrantAsync("DRAROVIO-GD-001"); await site.GrantAsync("DRAROVIO-VD-002");
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", WebsiteStandIn.Stubs + Path.PathSeparator + path);
        Environment.SetEnvironmentVariable("DRAROVIO_HUB_API", site.BaseAddress.AbsoluteUri);
        Environment.SetEnvironmentVariable("DRAROVIO_BROWSER_LOG", Path.GetTempFileName());
        try
        {
            await HeadlessHub.Run(async () =>
            {
                var window = new MainWindow(); window.Show();
                Click(window, "Create or sign in");
                await Until(() => Texts(window).Contains(WebsiteStandIn.Email));
                Click(window, "Refresh library");
                await Until(() => Texts(window).Any(text => text?.StartsWith("Library refreshed") == true));
                // Both grants count as owned, while nothing is installed or activated yet.
                Assert.Equal(("2", "0", "0"), (Metric(window, "OWNED PRODUCTS"), Metric(window, "INSTALLED"), Metric(window, "ACTIVE DEVICES")));
                Assert.Contains("v1.4.0 · 223 bytes · Not activated", Texts(window));
                Assert.Contains(Texts(window), text => text?.StartsWith("No license is saved on this computer") == true);
                Click(window, "Audio & stems");
                // Audio & stems shows the sample library but not the plugin.
                Assert.Equal((false, true), (Texts(window).Contains("Ghost Drip"), Texts(window).Contains("Velvet Dust Sample Library")));
                Click(window, "Installed products");
                Assert.Contains("There are no products in this view.", Texts(window));
                Click(window, "Overview");
                // The upper-case query still matches "Ghost Drip".
                Visible<TextBox>(window).First(box => box.PlaceholderText == "Search products").Text = "GHOST";
                await Until(() => !Texts(window).Contains("Velvet Dust Sample Library"));
                Assert.Contains("Ghost Drip", Texts(window));
                // Starting a new sign-in from the account button clears the previous library, so
                // owned drops to 0.
                Click(window, "Connected");
                await Until(() => Metric(window, "OWNED PRODUCTS") == "0");
                Assert.DoesNotContain("Ghost Drip", Texts(window));
                window.Close();
            });
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); Environment.SetEnvironmentVariable("DRAROVIO_HUB_API", null); }
    }
}
