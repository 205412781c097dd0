/*
 * Opens the main window on one tab at a time and drives it as a user would. The servers tab lists,
 * filters and joins, the settings tab saves the name and the view choice, and single-player play
 * replaces the window content with the game.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Draredex.Launcher;
using static Draredex.Tests.Setup;

namespace Draredex.Tests;

public class ViewTests
{
    /// <summary>
    /// The first Show opens the window; Show(tab) then switches it to the named tab.
    /// </summary>
    static MainWindow Open(string tab)
    {
        var w = new MainWindow();
        w.Show();
        w.Show(tab);
        return w;
    }

    [AvaloniaFact]
    public async Task ServersViewListsSearchesAndJoins()
    {
        Hub.Serve("/list", $$"""[ { "address": "{{Hub.Address("listed")}}", "statusData": { "name": "Listed station" } } ]""");
        Hub.Serve("/mine/status", """{ "name": "My station" }""");
        Settings.Current.Servers = [new() { Address = Hub.Address("mine") }];
        var w = Open("servers");
        // The list loads asynchronously, so the test polls until both the listed server and the
        // saved server appear.
        await Until(() => Shows(w, "Listed station") && Shows(w, "My station"));

        var search = Find<TextBox>(w, t => t.PlaceholderText == "Search");
        // The search ignores case here, since "my" matches "My station".
        Type(search, "my");
        Assert.True(Shows(w, "My station"));
        Assert.False(Shows(w, "Listed station"));
        Type(search, "nowhere");
        Assert.True(Shows(w, "No server matches."));

        Find<TextBox>(w, t => t.PlaceholderText?.StartsWith("Server address") == true).Text = Hub.Address("none");
        Click(Button(w, "Join"));
        await Until(() => Shows(w, $"Couldn't reach {Hub.Address("none")}."));
    }

    [AvaloniaFact]
    public void SettingsViewSavesTheNameAndTheView()
    {
        var w = Open("settings");
        var initial = Find<Border>(w, b => ToolTip.GetTip(b) as string == "You (Settings)").Child as TextBlock;
        var name = Find<TextBox>(w, t => t.PlaceholderText == "Your name in the game");

        // The name is trimmed before it is saved, and its first letter, upper-cased, becomes the
        // initial; a blank name shows a question mark.
        Type(name, "  zed ");
        Assert.Equal("zed", Settings.Current.Name);
        Assert.Equal("Z", initial!.Text);
        Assert.Contains("\"zed\"", File.ReadAllText(Paths.SettingsFile));
        Type(name, " ");
        Assert.Equal("?", initial.Text);

        Click(Button(w, "2D"));
        Assert.Equal("2d", Settings.Current.View);
        Click(Button(w, "3D"));
        Assert.Contains("\"3d\"", File.ReadAllText(Paths.SettingsFile));
    }

    [AvaloniaFact]
    public void PlayWithSinglePlayerOpensTheGameInTheWindow()
    {
        Settings.Current.Servers = [];
        Settings.Current.Last = "elsewhere.test:1300";
        var w = Open("play");
        Find<ComboBox>(w, c => c.Items.Contains("Single-player")).SelectedIndex = 0;

        Click(Button(w, "PLAY"));

        // Starting single-player clears the last server.
        Assert.Equal("", Settings.Current.Last);
        Assert.IsType<NativeWebView>(Assert.IsType<Border>(w.Content).Child);
    }
}
