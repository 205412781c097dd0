/*
 * Starts the Avalonia desktop launcher: Main logs its version, platform and data path, then builds
 * the app with platform detection, the bundled Geist font as default and trace logging. App
 * applies the simple dark theme, and once the framework is ready it opens MainWindow and stops the
 * dedicated server on exit. An environment switch dumps NativeWebView's reflection details to the
 * console instead.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Themes.Simple;

namespace Draredex.Launcher;

public sealed class App : Avalonia.Application
{
    public override void Initialize()
    {
        Name = "Draredex";
        Styles.Add(new SimpleTheme());
        RequestedThemeVariant = Avalonia.Styling.ThemeVariant.Dark;
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow();
            // The window and this exit hook are set up only under the classic desktop lifetime;
            // any other lifetime gets neither.
            desktop.Exit += (_, _) => DedicatedServer.Stop();
        }
        base.OnFrameworkInitializationCompleted();
    }
}

/// <summary>
/// The launcher process. Opens the main window and stops the dedicated server when the
/// application exits.
/// </summary>
public static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // With DRAREDEX_REFLECT=1, this prints the web view's events, its own methods and its
        // assembly's EventArgs types, then returns without opening a window.
        if (Environment.GetEnvironmentVariable("DRAREDEX_REFLECT") == "1")
        {
            var t = typeof(Avalonia.Controls.NativeWebView);
            foreach (var e in t.GetEvents()) Console.WriteLine($"event {e.Name} {e.EventHandlerType}");
            // The DeclaringType filter leaves out methods inherited from base control classes.
            foreach (var m in t.GetMethods().Where(m => m.DeclaringType == t)) Console.WriteLine($"method {m}");
            foreach (var a in t.Assembly.GetExportedTypes().Where(x => x.Name.Contains("EventArgs")))
                Console.WriteLine($"args {a.FullName}: {string.Join(", ", a.GetProperties().Select(p => p.PropertyType.Name + " " + p.Name))}");
            return;
        }
        // This is logged before the UI starts, so it is written even if the window never opens.
        Log.Info($"Draredex launcher {Updater.LauncherVersion} ({Platform.Rid}) data {Paths.Data}");
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .With(new Avalonia.Media.FontManagerOptions
        {
            DefaultFamilyName = "avares://Draredex/Assets/Fonts#Geist"
        })
        .LogToTrace();
}
