/*
 * Checks how Servers turns typed addresses into base URLs and display text, merges the hub list
 * with saved servers, finds the game's websocket address and keeps saved servers unique, using Hub
 * pages as the remote servers.
 */
using Draredex.Launcher;

namespace Draredex.Tests;

public class ServersTests
{
    [Fact]
    public void BaseUrlAndDisplayFollowTheAddressRules()
    {
        string? Url(string a) => Servers.BaseUrl(a)?.ToString();
        Assert.Null(Url("  "));
        Assert.Null(Url("http://"));
        // A bare host gets http and port 1212, while a host with a path but no port is expected to
        // become https with no port.
        Assert.Equal("http://play.test:1212/", Url(" play.test "));
        Assert.Equal("http://play.test:5000/", Url("play.test:5000"));
        Assert.Equal("https://play.test/mp/", Url("play.test/mp"));
        // ss14 and ws map to http on port 1212, ss14s and wss map to https, and each result here
        // ends with a slash.
        Assert.Equal("http://play.test:1212/", Url("ss14://play.test"));
        Assert.Equal("https://play.test/x/", Url("ss14s://play.test/x"));
        Assert.Equal("http://play.test:1212/", Url("ws://play.test"));
        Assert.Equal("https://play.test/mp/", Url("wss://play.test/mp"));
        Assert.Equal("http://play.test:1212/", Url("http://play.test"));
        Assert.Equal("http://play.test/", Url("http://play.test:80"));

        Assert.Equal("play.test/mp", Servers.Display(new Uri("https://play.test/mp/")));
        Assert.Equal("play.test:1212", Servers.Display(new Uri("http://play.test:1212/")));
        Assert.Equal("https://play.test:8443/a", Servers.Display(new Uri("https://play.test:8443/a/")));
        // Display text fed back into BaseUrl must give the same root.
        foreach (var root in new[] { "https://play.test:8443/a/", "https://play.test/", "http://play.test/" })
            Assert.Equal(root, Url(Servers.Display(new Uri(root))));
    }

    [Fact]
    public async Task RefreshMergesTheListWithTheSavedServers()
    {
        // The entry with an empty address must be dropped, which leaves three results.
        Hub.Serve("/list", $$"""
            [ { "address": "{{Hub.Address("fav")}}", "statusData": { "name": "Fav", "players": 3, "soft_max_players": 10 } },
              { "address": "" } ]
            """);
        Hub.Serve("/fav/status", """{ "name": "Fav now", "players": 5, "soft_max_players": 12 }""");
        Hub.Serve("/up/status", """{ "name": "Up", "players": 2, "map": "Box" }""");
        Settings.Current.Servers = [
            new() { Address = Hub.Address("fav"), Name = "mine" },
            new() { Address = Hub.Address("up") },
            new() { Address = Hub.Address("down"), Name = "Down here" },
        ];

        var all = await Servers.Refresh();

        Assert.Equal(3, all.Count);
        var fav = Assert.Single(all, e => e.Address == Hub.Address("fav"));
        // The name comes from the hub list, and the player counts come from the server's live
        // status page.
        Assert.True(fav is { Saved: true, Listed: true, Online: true, Name: "Fav", Players: 5, Max: 12 });
        Assert.True(fav.PingMs >= 0);
        var up = Assert.Single(all, e => e.Name == "Up");
        Assert.True(up is { Saved: true, Listed: false, Online: true, Players: 2, Map: "Box" });
        var down = Assert.Single(all, e => e.Address == Hub.Address("down"));
        // Down has no status page, so it is offline, keeps its saved name and has PingMs -1.
        Assert.True(down is { Online: false, Name: "Down here", PingMs: -1 });
    }

    [Fact]
    public async Task ConnectAddressFindsWhereTheGameConnects()
    {
        Hub.Serve("/lo/info", """{ "connect_address": "ws://localhost:1300/mp/ws" }""");
        Hub.Serve("/plain/info", "{}");

        Assert.Equal(new Uri("ws://127.0.0.2:1300/mp/ws"), await Servers.ConnectAddress($"127.0.0.2:{Hub.Port}/lo"));
        Assert.Equal(new Uri("ws://localhost:1300/mp/ws"), await Servers.ConnectAddress(Hub.Address("lo")));
        // Without a connect_address, the base address plus mp/ws is used, and with no info page at
        // all the result is null.
        Assert.Equal(new Uri($"ws://127.0.0.1:{Hub.Port}/plain/mp/ws"), await Servers.ConnectAddress(Hub.Address("plain")));
        Assert.Null(await Servers.ConnectAddress(Hub.Address("none")));
    }

    [Fact]
    public void SaveAndForgetKeepOneEntryPerServer()
    {
        Settings.Current.Servers = [];
        Servers.Save(" play.test:1300 ", "First");
        // The same server written with a scheme adds no second entry and keeps the first name, and
        // an empty address saves nothing.
        Servers.Save("http://play.test:1300", "Second");
        Servers.Save("", "Nothing");
        var saved = Assert.Single(Settings.Current.Servers);
        Assert.Equal(("play.test:1300", "First"), (saved.Address, saved.Name));
        Assert.Contains("First", File.ReadAllText(Paths.SettingsFile));

        Servers.Forget("http://play.test:1300/");
        Assert.Empty(Settings.Current.Servers);
        Assert.DoesNotContain("First", File.ReadAllText(Paths.SettingsFile));
    }
}
