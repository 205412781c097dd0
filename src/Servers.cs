using System.Diagnostics;
using System.Net.Sockets;
using System.Text.Json;

namespace Draredex.Launcher;

/// <summary>A server in the hosted list or a saved address, with what its status endpoint said.</summary>
public sealed class ServerEntry
{
    public string Address = "";      // as written or as listed: host, host:port, a path (/mp), ss14://
    public string Name = "";
    public string Map = "";
    public int Players;
    public int Max;
    public int PingMs = -1;          // -1 = unknown / offline
    public bool Online;
    public bool Saved;               // in the player's list
    public bool Listed;              // in the hosted list
}

/// <summary>
/// Finding servers. Two sources:
///
///   the LIST — the hosted catalogue of servers, each entry possibly carrying its status already.
///   FAVOURITES — the player's own list (Settings.Servers), each with an optional name.
///
/// Both are merged so a favourite that is also listed shows once.
/// </summary>
public static class Servers
{
    /// <summary>The hosted server list. DRAREDEX_SERVER_LIST swaps it for a private directory.</summary>
    public static readonly string ListUrl =
        Environment.GetEnvironmentVariable("DRAREDEX_SERVER_LIST")
        ?? Updater.Site + "mp/hub/api/servers";

    /// <summary>
    /// One shared client with an 8 second timeout; a server slower than that counts as offline.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };

    /// <summary>Normalise what the player typed into the server's HTTP(S) root, or null when it
    /// isn't plausibly a server. "host" → http://host:1212/; ss14(s):// and ws(s):// URLs are
    /// honoured as their HTTP counterparts.</summary>
    public static Uri? BaseUrl(string address)
    {
        var a = address.Trim();
        if (a.Length == 0) return null;
        try
        {
            if (a.StartsWith("ss14s://")) a = "https://" + a["ss14s://".Length..];
            else if (a.StartsWith("ss14://")) a = "http://" + a["ss14://".Length..];
            else if (a.StartsWith("wss://")) a = "https://" + a["wss://".Length..];
            else if (a.StartsWith("ws://")) a = "http://" + a["ws://".Length..];
            if (!a.Contains("://"))
            {
                // No scheme: a host with a port is http://, a host with a path is https://, a bare
                // host is http:// on port 1212.
                var slash = a.IndexOf('/');
                var hostPart = slash < 0 ? a : a[..slash];
                var pathPart = slash < 0 ? "" : a[slash..];
                a = hostPart.Contains(':') && !hostPart.EndsWith(']')
                    ? "http://" + a
                    : pathPart.Length > 0 ? "https://" + a : "http://" + hostPart + ":1212";
            }
            var u = new Uri(a);
            if (u.Scheme == "http" && u.IsDefaultPort && !a.Contains(":80"))
                u = new UriBuilder(u) { Port = 1212 }.Uri;
            var s = u.ToString();
            if (!s.EndsWith('/')) s += "/";
            return new Uri(s);
        }
        catch { return null; }
    }

    /// <summary>The address a player would recognise: host:port/path, "/" trimmed. An https root
    /// that BaseUrl would read back as http keeps its scheme.</summary>
    public static string Display(Uri b) =>
        b.Scheme == "https" && b.IsDefaultPort && b.AbsolutePath != "/" ? b.Host + b.AbsolutePath.TrimEnd('/')
        : b.Scheme == "https" ? "https://" + b.Authority + b.AbsolutePath.TrimEnd('/')
        : $"{b.Host}:{b.Port}{b.AbsolutePath.TrimEnd('/')}";

    /// <summary>Ask one address for its status. Nothing is sent beyond the request itself.</summary>
    public static async Task<ServerEntry> Query(string address)
    {
        var e = new ServerEntry { Address = address, Name = address };
        var b = BaseUrl(address);
        if (b is null) return e;
        try
        {
            // The elapsed time includes the download and the JSON parse. It stays -1 when either
            // step fails.
            var sw = Stopwatch.StartNew();
            var body = await Http.GetStringAsync(new Uri(b, "status"));
            using var st = JsonDocument.Parse(body);
            e.PingMs = (int)sw.ElapsedMilliseconds;
            Read(e, st.RootElement);
        }
        catch { e.Online = false; }
        return e;
    }

    /// <summary>
    /// Online is set as soon as a status object parses, even one with no known fields. A field of
    /// the wrong kind leaves the old value. GetInt32 throws on a fractional or out-of-range number.
    /// </summary>
    static void Read(ServerEntry e, JsonElement st)
    {
        e.Online = true;
        if (st.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String) e.Name = n.GetString()!;
        if (st.TryGetProperty("players", out var pl) && pl.ValueKind == JsonValueKind.Number) e.Players = pl.GetInt32();
        if (st.TryGetProperty("soft_max_players", out var mx) && mx.ValueKind == JsonValueKind.Number) e.Max = mx.GetInt32();
        if (st.TryGetProperty("map", out var mp) && mp.ValueKind == JsonValueKind.String) e.Map = mp.GetString()!;
    }

    /// <summary>Every server known: the hosted list (one fetch) plus the player's saved addresses
    /// (pinged) — merged so a favourite that's also listed shows once, carrying both roles. A down
    /// list is a warning, never a dead list: saved servers still show.</summary>
    public static async Task<List<ServerEntry>> Refresh()
    {
        var entries = new List<ServerEntry>();
        try
        {
            // Anything but a JSON array throws into the warning, and listed entries read before a
            // failure are kept.
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(ListUrl));
            foreach (var item in doc.RootElement.EnumerateArray())
            {
                // A missing "address" property throws and ends the whole list read.
                var addr = item.GetProperty("address").GetString() ?? "";
                if (BaseUrl(addr) is not { } b) continue;
                // The address is stored in display form and is parsed again by BaseUrl for merging
                // and querying.
                var e = new ServerEntry { Address = Display(b), Name = Display(b), Listed = true };
                // The list entry may already carry the status.
                if (item.TryGetProperty("statusData", out var sd) && sd.ValueKind == JsonValueKind.Object)
                    Read(e, sd);
                entries.Add(e);
            }
        }
        catch (Exception x) { Log.Warn("server list: " + x.Message); }

        // The favourites are snapshotted before awaiting, then all are queried at once.
        var saved = await Task.WhenAll(Settings.Current.Servers.ToList().Select(async s =>
        {
            var e = await Query(s.Address);
            e.Saved = true;
            if (s.Name.Length > 0 && !e.Online) e.Name = s.Name;   // the player's name for a server that's down
            return e;
        }));
        foreach (var e in saved)
        {
            var same = entries.FirstOrDefault(x => BaseUrl(x.Address)?.ToString() == BaseUrl(e.Address)?.ToString());
            // A favourite that is also listed keeps the listed name and status and only gains the
            // Saved flag.
            if (same is not null) same.Saved = true; else entries.Add(e);
        }
        // Ping is always overwritten, with -1 when unreachable. Players and max change only when
        // the server is online. Online, name and map keep what the list said.
        await Task.WhenAll(entries.Where(x => x.Listed).Select(async x =>
        {
            var q = await Query(x.Address);
            x.PingMs = q.PingMs;
            if (q.Online) { x.Players = q.Players; x.Max = q.Max; }
        }));
        return entries;
    }

    /// <summary>Where the game client connects: the server's advertised connect_address when it
    /// gives one, else the ws(s):// endpoint under its root; null when the address is unusable or
    /// the info request fails.</summary>
    public static async Task<Uri?> ConnectAddress(string address)
    {
        var b = BaseUrl(address);
        if (b is null) return null;
        try
        {
            using var doc = JsonDocument.Parse(await Http.GetStringAsync(new Uri(b, "info")));
            // A connect_address that isn't a string throws and lands in the catch, giving null.
            if (doc.RootElement.TryGetProperty("connect_address", out var ca)
                && ca.GetString() is { Length: > 0 } s
                && Uri.TryCreate(s, UriKind.Absolute, out var u))
            {
                // A server that advertises a loopback host, reached from elsewhere, is addressed
                // by the host the launcher actually reached it on.
                if (u.Host is "localhost" or "127.0.0.1" or "[::1]" or "::1"
                    && b.Host is not ("localhost" or "127.0.0.1"))
                    u = new UriBuilder(u) { Host = b.Host }.Uri;
                return u;
            }
        }
        catch (Exception x) { Log.Warn("info " + b + ": " + x.Message); return null; }
        return new Uri((b.Scheme == "https" ? "wss://" : "ws://") + b.Authority + b.AbsolutePath + "mp/ws");
    }

    /// <summary>
    /// Unusable addresses and ones whose root is already saved are ignored, so an existing entry's
    /// name is never changed. The trimmed text is stored as typed.
    /// </summary>
    public static void Save(string address, string name)
    {
        var s = Settings.Current;
        var b = BaseUrl(address); if (b is null) return;
        if (s.Servers.Any(x => BaseUrl(x.Address)?.ToString() == b.ToString())) return;
        s.Servers.Add(new SavedServer { Address = address.Trim(), Name = name }); s.Save();
    }

    /// <summary>
    /// Every saved entry with the same root is removed. For an unusable address, u is null and
    /// matches every saved entry whose own address is also unusable. Settings are always saved.
    /// </summary>
    public static void Forget(string address)
    {
        var s = Settings.Current;
        var u = BaseUrl(address)?.ToString();
        s.Servers.RemoveAll(x => BaseUrl(x.Address)?.ToString() == u); s.Save();
    }
}
