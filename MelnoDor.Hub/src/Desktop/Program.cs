using Avalonia;

namespace MelnoDor.Hub.Desktop;

public static class Program
{
    /// <summary>Starts the Hub on the classic desktop lifetime; MainWindow reads --assets itself.</summary>
    [STAThread]
    public static void Main(string[] args) => BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
