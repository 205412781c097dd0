/*
 * Runs the updater end to end against Hub. It marks the installed build as 1.0 and serves a 2.0
 * zip plus a manifest giving the zip's SHA-256 and size for this platform. It then expects version
 * 2.0 to be installed, the old version file to be kept with an .ms-old suffix, and no .ms-old
 * files to be left in the game folder.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Draredex.Launcher;

namespace Draredex.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task AnInstalledBuildDownloadsChecksAndInstallsANewerOne()
    {
        var root = AppContext.BaseDirectory;
        var version = Path.Combine(root, Updater.VersionFile);
        File.WriteAllText(version, "1.0\n");
        // The new build: a new version file, and the game and server as they are.
        var zip = new MemoryStream();
        using (var z = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            using (var w = new StreamWriter(z.CreateEntry(Updater.VersionFile).Open())) w.Write("2.0");
            foreach (var f in Directory.EnumerateFiles(Path.Combine(root, "game")).Concat(Directory.EnumerateFiles(Path.Combine(root, "server"))))
                z.CreateEntryFromFile(f, Path.GetRelativePath(root, f));
        }
        var bytes = zip.ToArray();
        Hub.Serve("/download/draredex-2.0.zip", bytes);
        Hub.Serve("/download/draredex.json", $$"""
            { "version": "2.0", "builds": { "{{Platform.Rid}}": { "url": "draredex-2.0.zip", "sha256": "{{Convert.ToHexStringLower(SHA256.HashData(bytes))}}", "size": {{bytes.Length}} } } }
            """);
        // Clearing DRAREDEX_NO_UPDATE lets Updater.Start check the site; finally sets it again so
        // no later test updates.
        Environment.SetEnvironmentVariable("DRAREDEX_NO_UPDATE", null);
        try
        {
            Updater.Start();
            // Downloading and installing a real zip can take longer, so the wait is 60 seconds
            // instead of the default 20.
            await Setup.Until(() => Updater.RestartReady, 60);
            Assert.Equal("2.0", Updater.LauncherVersion);
            Assert.Equal("1.0\n", File.ReadAllText(version + ".ms-old"));
            Assert.True(File.Exists(Path.Combine(root, "server", "Draredex.Server")));
            Assert.Empty(Directory.EnumerateFiles(Path.Combine(root, "game"), "*.ms-old"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("DRAREDEX_NO_UPDATE", "1");
            File.Delete(version);
            File.Delete(version + ".ms-old");
        }
    }
}
