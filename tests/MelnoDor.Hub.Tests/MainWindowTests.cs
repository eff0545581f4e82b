using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using MelnoDor.Hub.Desktop;

[assembly: AvaloniaTestApplication(typeof(MelnoDor.Hub.Tests.HeadlessHub))]

namespace MelnoDor.Hub.Tests;

public static class HeadlessHub
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static Task Run(Action action) => HeadlessUnitTestSession.GetOrStartForAssembly(typeof(HeadlessHub).Assembly).Dispatch(action, CancellationToken.None);
}

public sealed class MainWindowTests
{
    [Fact]
    public Task Start_opens_the_window_with_its_brand_images_and_sidebar_sections() => HeadlessHub.Run(() =>
    {
        var window = new MainWindow();
        window.Show();
        var images = window.GetVisualDescendants().OfType<Image>().ToList();
        Assert.Equal(3, images.Count);
        Assert.All(images, image => Assert.IsType<Bitmap>(image.Source));
        var labels = window.GetVisualDescendants().OfType<Button>().Select(button => button.Content as string).ToList();
        foreach (var section in new[] { "Overview", "Available downloads", "Installed products", "Audio & stems", "Local audio library", "Account settings", "My artists", "Create or sign in" })
            Assert.Contains(section, labels);
        window.Close();
    });
}
