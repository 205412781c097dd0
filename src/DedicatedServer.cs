using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;

namespace Draredex.Launcher;

/// <summary>
/// The dedicated server an installed copy ships beside the launcher, in server/ (inside a macOS
/// bundle, Contents/Resources/server), run on this computer with its config in Paths.Server.
/// </summary>
public static class DedicatedServer
{
    public static string ConfigPath => Path.Combine(Paths.Server, "server_config.toml");

    static Process? _proc;
    static readonly StringBuilder Printed = new();

    /// <summary>Raised for each line the server prints, and when it starts, stops or exits.</summary>
    public static event Action? Changed;

    public static bool Running => _proc is { HasExited: false };

    public static string Output() { lock (Printed) return Printed.ToString(); }

    public static void EnsureConfig()
    {
        Directory.CreateDirectory(Paths.Server);
        if (!File.Exists(ConfigPath))
            File.WriteAllText(ConfigPath, "[game]\nhostname = \"Draredex station\"\n\n[net]\nport = 1212\n\n[hub]\nadvertise = false\n");
    }

    public static string Hostname() => Get("game", "hostname") ?? "";

    public static int Port() => int.TryParse(Get("net", "port"), out int p) ? p : 1212;

    public static string? Map() => Get("game", "map");

    /// <summary>The value of key in [section], its quotes removed; null when it isn't there.</summary>
    static string? Get(string section, string key)
    {
        var (lines, at, _) = Locate(section, key);
        return at < 0 ? null : lines[at].Split('=', 2)[1].Trim().Trim('"');
    }

    /// <summary>Writes "key = value" in place of key inside [section], adding the key or the
    /// section when absent; every other line stays as it was.</summary>
    public static void Set(string section, string key, string value)
    {
        var (lines, at, end) = Locate(section, key);
        if (at >= 0) lines[at] = $"{key} = {value}";
        else if (end >= 0) lines.Insert(end + 1, $"{key} = {value}");
        else
        {
            if (lines.Count > 0) lines.Add("");
            lines.Add($"[{section}]");
            lines.Add($"{key} = {value}");
        }
        File.WriteAllLines(ConfigPath, lines);
    }

    /// <summary>The config's lines, the index of key's line in [section] (-1 when absent), and of
    /// the section's last line that isn't blank (-1 when there is no such section).</summary>
    static (List<string> lines, int at, int end) Locate(string section, string key)
    {
        var lines = File.ReadAllLines(ConfigPath).ToList();
        string? current = null;
        int end = -1;
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith('[')) { current = line.Trim('[', ']').Trim(); if (current == section) end = i; continue; }
            if (current != section) continue;
            if (line.Split('=', 2) is [var k, _] && k.Trim() == key) return (lines, i, end);
            if (line.Length > 0) end = i;
        }
        return (lines, -1, end);
    }

    /// <summary>Starts the server with the config; null once started, else what went wrong.</summary>
    public static string? Start()
    {
        if (Running) return null;
        var exe = Path.Combine(Paths.Shipped("server"), OperatingSystem.IsWindows() ? "Draredex.Server.exe" : "Draredex.Server");
        if (!File.Exists(exe)) return "The dedicated server isn't installed: there is no " + exe + ".";
        EnsureConfig();
        var psi = new ProcessStartInfo(exe)
        {
            WorkingDirectory = Paths.Server, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
        };
        psi.ArgumentList.Add("--config-file");
        psi.ArgumentList.Add(ConfigPath);
        var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
        p.OutputDataReceived += (_, e) => Print(e.Data);
        p.ErrorDataReceived += (_, e) => Print(e.Data);
        p.Exited += (_, _) => Changed?.Invoke();
        lock (Printed) Printed.Clear();
        try { p.Start(); }
        catch (Exception e) { Log.Warn("server: " + e.Message); return "The server didn't start: " + e.Message; }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        _proc = p;
        Log.Info("server started: " + exe);
        Changed?.Invoke();
        return null;
    }

    static void Print(string? line)
    {
        if (line == null) return;
        lock (Printed) Printed.AppendLine(line);
        Changed?.Invoke();
    }

    /// <summary>Ends the server and its children.</summary>
    public static void Stop()
    {
        if (!Running) return;
        try { _proc!.Kill(entireProcessTree: true); _proc.WaitForExit(5000); }
        catch (Exception e) { Log.Warn("server stop: " + e.Message); }
        Changed?.Invoke();
    }

    /// <summary>Where players join this computer: localhost and each IPv4 address of an interface that is up.</summary>
    public static List<string> Addresses()
    {
        int port = Port();
        var list = new List<string> { "localhost:" + port };
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var a in ni.GetIPProperties().UnicastAddresses)
                if (a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address)) list.Add(a.Address + ":" + port);
        }
        return list;
    }

    /// <summary>True as soon as the server answers its status; false once it has exited or the time is up.</summary>
    public static async Task<bool> WaitReady(TimeSpan timeout)
    {
        var until = DateTime.UtcNow + timeout;
        while (Running && DateTime.UtcNow < until)
        {
            if ((await Servers.Query("localhost:" + Port())).Online) return true;
            await Task.Delay(500);
        }
        return false;
    }
}
