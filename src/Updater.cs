using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace Draredex.Launcher;

/// <summary>
/// Checks the download site for a newer Draredex, downloads it, and puts it in place.
/// The new files are copied over the installed ones (the .app bundle on macOS, the folder
/// beside the executable elsewhere). Because a running exe can be renamed even where it
/// can't be overwritten, a replaced file keeps its original name plus .ms-old until the
/// next launch.
///
/// Status is a plain string the launch window displays; nothing here throws into the UI.
/// </summary>
public static class Updater
{
    /// <summary>Has the update been installed — restart the launcher to play it.</summary>
    public static bool RestartReady { get; private set; }

    /// <summary>Where to ask for updates. One variable so a test server can set it.</summary>
    public static readonly string Site =
        Environment.GetEnvironmentVariable("DRAREDEX_SITE") ?? "https://downloads.example/";

    public static string Status { get; private set; } = "";
    public static event Action? Changed;

    public const string VersionFile = "draredex.version";

    /// <summary>
    /// The version recorded when this launcher was installed. A development build of the
    /// launcher itself — run from a bin folder — finds none and never updates, so testing one
    /// doesn't download (or announce) a release.
    /// </summary>
    public static string LauncherVersion
    {
        get
        {
            // Trim drops a trailing newline, so the value compares equal to the manifest version.
            try { return File.ReadAllText(Path.Combine(Paths.Program, VersionFile)).Trim(); }
            catch { return "development"; }
        }
    }

    static void Say(string s) { Status = s; Log.Info("update: " + s); Changed?.Invoke(); }

    public static string InstallRoot => Paths.AppBundle() ?? Paths.Program;

    /// <summary>Go round once, whenever — and never again in this run, so a closed window plus an open one doesn't download twice.</summary>
    static int _started;

    public static void Start()
    {
        if (Environment.GetEnvironmentVariable("DRAREDEX_NO_UPDATE") == "1"
            || Interlocked.Exchange(ref _started, 1) == 1) return;
        Task.Run(async () =>
        {
            // Clear the .ms-old files a previous update left beside the files it replaced (this exe included).
            CleanOld(InstallRoot);
            try
            {
                // The dated name lets a second run on the same day fail on the existing target;
                // the empty catch then leaves the folder where it is.
                if (Directory.Exists(Paths.Install))
                    Directory.Move(Paths.Install, Paths.Install + "-retired-" + DateTime.UtcNow.ToString("yyyyMMdd"));
            }
            catch { }
            using var http = new HttpClient(new HttpClientHandler { AutomaticDecompression = DecompressionMethods.None }) { Timeout = TimeSpan.FromMinutes(10) };
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Draredex/" + LauncherVersion);
            try { await Update(http); }
            catch (Exception e) { Log.Warn("update failed: " + e.Message); Say("Couldn't check for updates: playing the version on this computer."); }
        });
    }

    static async Task Update(HttpClient http)
    {
        var me = LauncherVersion;
        if (me == "development") { Say(""); return; }   // run from source, not an installed build
        Say("Checking for updates…");
        // The ticks query string makes each request's URL unique, so a cache can't serve a stale
        // manifest.
        var text = await http.GetStringAsync(Site + "download/draredex.json?t=" + DateTime.UtcNow.Ticks);
        var man = JsonSerializer.Deserialize(text, Json.Default.LauncherManifest)!;
        // Any version string that differs from the recorded one, newer or older, leads to an
        // install.
        if (man.version == me) { Say("Up to date."); return; }
        if (!man.builds.TryGetValue(Platform.Rid, out var build))
        {
            Log.Info("no package for " + Platform.Rid);
            Say("");
            return;
        }

        // 1048576 bytes per MB, so 157286400 bytes reads "150 MB".
        Say($"Downloading Draredex {man.version} ({build.size / 1048576.0:0} MB)…");
        Directory.CreateDirectory(Paths.Updates);
        var zip = Path.Combine(Paths.Updates, Path.GetFileName(build.url));
        await using (var w = File.Create(zip))
        await using (var r = await http.GetStreamAsync(new Uri(new Uri(Site + "download/"), build.url)))
        {
            var buf = new byte[1 << 20];
            long got = 0;
            var at = DateTime.UtcNow;
            int n;
            while ((n = await r.ReadAsync(buf)) > 0)
            {
                await w.WriteAsync(buf.AsMemory(0, n));
                got += n;
                // Progress is reported at most once a second. Max(1, ...) keeps a size of 0 from
                // dividing by zero; 52428800 of 104857600 bytes shows 50%.
                if ((DateTime.UtcNow - at).TotalSeconds > 1) { at = DateTime.UtcNow; Say($"Downloading Draredex {man.version}: {got * 100 / Math.Max(1, build.size)}%"); }
            }
        }
        Say("Checking the download…");
        await using (var f = File.OpenRead(zip))
        { var sha = Convert.ToHexStringLower(await SHA256.HashDataAsync(f)); if (sha != build.sha256) { Say("The update didn't pass its check; it will try again next time."); f.Close(); File.Delete(zip); return; } }

        var staged = Path.Combine(Paths.Updates, "staged");
        if (Directory.Exists(staged)) Directory.Delete(staged, true);
        ZipFile.ExtractToDirectory(zip, staged);
        File.Delete(zip);
        // The payload sits at the root of the zip, or under one wrapping folder.
        var dirs = Directory.GetDirectories(staged);
        // A zip holding only "Draredex/" with nothing beside it installs from inside that
        // folder; anything else installs from the staging root.
        var payload = dirs.Length == 1 && Directory.GetFiles(staged).Length == 0 ? dirs[0] : staged;
        var install = InstallRoot;

        // Replace the Draredex program itself: a changed file is renamed to a .ms-old
        // sibling, never deleted, so an update that went wrong can be undone by hand. Files
        // under the game and server folders that the package no longer ships are retired
        // the same way.
        Say("Installing the update…");
        try
        {
            var keep = new HashSet<string>(StringComparer.Ordinal);
            foreach (var src in Directory.EnumerateFiles(payload, "*", SearchOption.AllDirectories))
            {
                var rel = Path.GetRelativePath(payload, src);
                keep.Add(rel);
                var dest = Path.Combine(install, rel);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (File.Exists(dest))
                {
                    // The cheap length test runs first; the two files are hashed only when the
                    // lengths match.
                    if (new FileInfo(dest).Length == new FileInfo(src).Length && SameBytes(dest, src)) continue;
                    // Overwriting lets this replace a .ms-old left from an earlier update that
                    // wasn't cleaned.
                    File.Move(dest, dest + ".ms-old", true);     // a running exe can be renamed
                }
                File.Copy(src, dest, true);
                if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(dest, File.GetUnixFileMode(src));
            }
            foreach (var sub in new[] { "game", "server", Path.Combine("Contents", "Resources", "game"), Path.Combine("Contents", "Resources", "server") })
            {
                var dir = Path.Combine(install, sub);
                if (Directory.Exists(dir)) foreach (var f in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories).ToList())
                {
                    var rel = Path.GetRelativePath(install, f);
                    // Already-retired files are skipped so they don't gain a second suffix.
                    if (!keep.Contains(rel) && !f.EndsWith(".ms-old")) File.Move(f, f + ".ms-old", true);
                }
            }
        }
        catch (UnauthorizedAccessException)
        {
            // Only access errors are handled here; any other failure reaches the catch in Start,
            // after the finally has removed the staging folder.
            Say(OperatingSystem.IsMacOS() ? "An update is ready: move Draredex to Applications so it can update itself."
                                          : "An update is ready, but Draredex's folder is read-only.");
            return;
        }
        finally { try { Directory.Delete(staged, true); } catch { } }
        if (OperatingSystem.IsMacOS())
        { var bundle = Paths.AppBundle(); if (bundle != null) try { Process.Start("/usr/bin/codesign", new[] { "--force", "--deep", "-s", "-", bundle })?.WaitForExit(60000); } catch { } }
        RestartReady = true;
        Say($"Draredex {man.version} is installed: restart to play it.");
    }

    static bool SameBytes(string a, string b)
    {
        using var fa = File.OpenRead(a);
        using var fb = File.OpenRead(b);
        return Convert.ToHexStringLower(SHA256.HashData(fa)) == Convert.ToHexStringLower(SHA256.HashData(fb));
    }

    public static void Restart()
    {
        DedicatedServer.Stop();
        if (OperatingSystem.IsMacOS())
        {
            var bundle = Paths.AppBundle();
            // -n opens a new instance even though this one is still running.
            if (bundle != null) { Process.Start("/usr/bin/open", new[] { "-n", bundle }); Environment.Exit(0); return; }
        }
        var exe = Environment.ProcessPath;
        if (exe != null) Process.Start(new ProcessStartInfo(exe) { UseShellExecute = false });
        Environment.Exit(0);
    }

    static void CleanOld(string dir)
    {
        // Files that are still locked are left for a later launch.
        try { foreach (var f in Directory.EnumerateFiles(dir, "*.ms-old", SearchOption.AllDirectories)) try { File.Delete(f); } catch { } } catch { }
    }
}
