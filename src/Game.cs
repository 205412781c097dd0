using System.Text.Json;
using Avalonia.Controls;

namespace Draredex.Launcher;

/// <summary>
/// The installed game: its stations, and a round in a web view in the main window, on this
/// computer or on a server. The round ends when its page asks for the fixed address Leave.
/// </summary>
public static class Game
{
    const string Leave = "draredex:leave";

    static string Dir => Paths.Shipped("game");

    /// <summary>The stations as (file, display), in the order game/stations.json lists them; none without it.</summary>
    public static List<(string file, string display)> Stations()
    {
        var path = Path.Combine(Dir, "stations.json");
        if (!File.Exists(path)) return [];
        var map = JsonSerializer.Deserialize(File.ReadAllText(path), Json.Default.DictionaryStringString);
        return map?.Select(kv => (kv.Key, kv.Value)).ToList() ?? [];
    }

    /// <summary>Single-player: a round on the chosen station, no server.</summary>
    public static Task Play() => Open("");

    /// <summary>A round on a server, joined at its ws(s):// address.</summary>
    public static Task Play(Uri ws, string name) =>
        Open("&connect=" + Uri.EscapeDataString(ws.ToString()) + "&server=" + Uri.EscapeDataString(name));

    /// <summary>Shows the game page in the main window; the task ends when the player leaves.</summary>
    static Task Open(string more)
    {
        var s = Settings.Current;
        var page = new UriBuilder(new Uri(Path.Combine(Dir, "index.html")))
        {
            Query = "name=" + Uri.EscapeDataString(s.Name) + "&view=" + s.View + "&station=" + Uri.EscapeDataString(s.Station) + more,
        }.Uri;
        Log.Info("play " + page);
        var left = new TaskCompletionSource();
        var window = MainWindow.Current!;
        var view = new NativeWebView();
        view.NavigationStarted += (_, e) =>
        {
            if (e.Request?.ToString() != Leave) return;
            e.Cancel = true;
            if (left.TrySetResult()) window.ShowLauncher();
        };
        if (Environment.GetEnvironmentVariable("DRAREDEX_SMOKE") == "1")
        {
            var smoking = false;
            view.NavigationCompleted += async (_, e) =>
            {
                if (!e.IsSuccess || smoking) return;
                smoking = true;
                await view.InvokeScript(SmokeTest.Script);
                SmokeTest.Watch(view, ok => { DedicatedServer.Stop(); Environment.Exit(ok ? 0 : 1); });
            };
        }
        window.ShowGame(view);
        view.Navigate(page);
        return left.Task;
    }
}
