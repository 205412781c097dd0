/*
 * Works out a per-user data folder for the OS and builds the launcher's fixed file and folder
 * paths from it. Data is computed once in static initialisation and created on disk; the
 * subfolders are not created here. AppBundle lets Shipped find folders inside a macOS .app bundle.
 * Open hands a path or URL to the platform's opener and only logs failures.
 */
using System.Diagnostics;

namespace Draredex.Launcher;

/// Everything lives in one folder per OS, away from the exe.
public static class Paths {
	private static string GetData() {
		string dir;
		if (OperatingSystem.IsWindows()) {
			dir = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		} else if (OperatingSystem.IsMacOS()) {
			dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Library", "Application Support");
		} else {
			var xdg = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
			// XDG_DATA_HOME is used only when it is set and non-empty; otherwise ~/.local/share is
			// used.
			dir = xdg?.Length > 0
				? xdg
				: Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share");
		}
		var d = Path.Combine(dir, "Draredex");
		Directory.CreateDirectory(d);
		return d;
	}

	/// <summary>
	/// Static initialisers run in textual order, so Data must stay above the fields built from it,
	/// or they would combine with a null Data.
	/// </summary>
	public static readonly string Data = GetData();
	public static readonly string Logs = Path.Combine(Data, "logs");
	public static readonly string Install = Path.Combine(Data, "install");
	public static readonly string Server = Path.Combine(Data, "server");
	public static readonly string Updates = Path.Combine(Data, "updates");
	public static readonly string SettingsFile = Path.Combine(Data, "settings.json");
	public static string Program => AppContext.BaseDirectory;

	/// A folder an installed copy ships beside the launcher (game, server): in Contents/Resources inside a .app bundle.
	public static string Shipped(string folder) =>
		Path.Combine(AppBundle() is { } app ? Path.Combine(app, "Contents", "Resources") : Program, folder);

	/// The .app bundle we're running from, if any.
	public static string? AppBundle() {
		// Walks up from the exe's folder and returns the innermost .app folder, e.g.
		// /Applications/X.app/Contents/MacOS/ gives /Applications/X.app. This runs on every OS.
		for (var d = new DirectoryInfo(AppContext.BaseDirectory); d != null; d = d.Parent) {
			if (d.Name.EndsWith(".app", StringComparison.OrdinalIgnoreCase)) {
				return d.FullName;
			}
		}
		return null;
	}

	public static void Open(string pathOrUrl) {
		try {
			if (OperatingSystem.IsMacOS()) {
				// The argument-list overload passes the path as a single argument, so spaces need
				// no quoting.
				Process.Start("/usr/bin/open", [pathOrUrl]);
			} else if (OperatingSystem.IsWindows()) {
				// Shell execute makes Windows open files and URLs with their associated program.
				Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true });
			} else {
				Process.Start("xdg-open", [pathOrUrl]);
			}
		} catch (Exception e) {
			Log.Warn($"open {pathOrUrl}: {e.Message}");
		}
	}
}
