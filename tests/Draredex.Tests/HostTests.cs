/*
 * Drives the dedicated server host in three ways. The first test deletes the config, lets
 * EnsureConfig recreate it with defaults, sets keys in existing and new sections, and compares the
 * whole file text. The second test starts a real server from the host tab on a free port and
 * reaches it through Servers.Query. The third expects Start to report the missing executable's
 * path.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Draredex.Launcher;
using static Draredex.Tests.Setup;

namespace Draredex.Tests;

public class HostTests
{
    [Fact]
    public void ConfigIsReadAndWrittenKeyByKey()
    {
        Directory.CreateDirectory(Paths.Server);
        File.Delete(DedicatedServer.ConfigPath);
        DedicatedServer.EnsureConfig();
        Assert.Equal((1212, null), (DedicatedServer.Port(), DedicatedServer.Map()));
        Assert.Contains("advertise = false", File.ReadAllText(DedicatedServer.ConfigPath));
        // A comment line appended here must survive the second EnsureConfig and the later Set
        // calls, as the expected text below shows.
        File.AppendAllText(DedicatedServer.ConfigPath, "# kept = as it is\n");
        DedicatedServer.EnsureConfig();

        DedicatedServer.Set("net", "port", "2000");
        DedicatedServer.Set("game", "map", "\"boxstation\"");
        DedicatedServer.Set("game", "hostname", "\"Night shift\"");
        // The extra section does not exist yet, so Set is expected to append it at the end of the
        // file.
        DedicatedServer.Set("extra", "motd", "\"hi\"");

        Assert.Equal((2000, "boxstation", "Night shift"), (DedicatedServer.Port(), DedicatedServer.Map(), DedicatedServer.Hostname()));
        Assert.Equal("""
            [game]
            hostname = "Night shift"
            map = "boxstation"

            [net]
            port = 2000

            [hub]
            advertise = false
            # kept = as it is

            [extra]
            motd = "hi"

            """, File.ReadAllText(DedicatedServer.ConfigPath));
        // A quoted, non-numeric port makes Port fall back to the default 1212.
        DedicatedServer.Set("net", "port", "\"none\"");
        Assert.Equal(1212, DedicatedServer.Port());
    }

    [AvaloniaFact]
    public async Task HostViewStartsAndStopsTheServer()
    {
        var w = new MainWindow();
        w.Show();
        w.Show("host");
        int port = FreePort();
        Type(Find<TextBox>(w, t => t.PlaceholderText == "Server name"), "Test \"crew\"");
        Type(Find<TextBox>(w, t => t.PlaceholderText == "Port"), port.ToString());
        try
        {
            Click(Button(w, "Start server"));
            Assert.True(await DedicatedServer.WaitReady(TimeSpan.FromSeconds(30)), DedicatedServer.Output());
            var status = await Servers.Query("localhost:" + port);
            // The double quotes typed into the server name come back as single quotes in the
            // queried status name.
            Assert.True(status is { Online: true, Name: "Test 'crew'" });
            Assert.True(Shows(w, "Running. Players join at:"));
            Assert.Contains("localhost:" + port, Find<SelectableTextBlock>(w, _ => true).Text);
        }
        finally
        {
            // Stop sits in finally so that a failed assertion does not leave the server process
            // running.
            Click(Button(w, "Stop"));
        }
        Assert.False(DedicatedServer.Running);
        Assert.True(Shows(w, "Stopped."));
    }

    [Fact]
    public void StartWithoutAnInstalledServerSaysSo()
    {
        var exe = Path.Combine(AppContext.BaseDirectory, "server", "Draredex.Server");
        File.Move(exe, exe + ".away");
        try
        {
            Assert.Contains(exe, DedicatedServer.Start());
            Assert.False(DedicatedServer.Running);
        }
        finally { File.Move(exe + ".away", exe); }
    }
}
