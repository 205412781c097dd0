/*
 * Writes timestamped log lines to a file under the data folder and to the console, and keeps
 * launcher settings in a JSON file. The log writer is opened lazily inside the lock on the first
 * write. Settings.Current is loaded once, on first use; a missing or unreadable file gives
 * defaults, and Save writes back, reporting failures only through Log.
 */
namespace Draredex.Launcher;

/// Writes to file and to stdout.
public static class Log {
	private static readonly object Gate = new();
	/// <summary>
	/// Null until the first successful open, then kept open for the process; AutoFlush pushes each
	/// line to disk as it is written.
	/// </summary>
	private static StreamWriter? _w;

	public static void Info(string s) => Write("INF", s);
	public static void Warn(string s) => Write("WRN", s);

	private static void Write(string level, string s) {
		var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {s}";
		lock (Gate) {
			try {
				// If creating the folder or file throws, _w stays null, so the next write tries
				// again.
				if (_w == null) {
					Directory.CreateDirectory(Paths.Logs);
					_w = new StreamWriter(Path.Combine(Paths.Logs, "launcher.log"), append: true)
					{ AutoFlush = true };
				}
				_w.WriteLine(line);
			} catch {
				// The launcher keeps running either way.
			}
		}
		// Runs outside the lock and after the file attempt, so the console gets the line even when
		// the file write failed.
		Console.WriteLine(line);
	}
}

/// Launcher preferences, saved as JSON.
public sealed class Settings {
	public string Name { get; set; } = "";
	public string View { get; set; } = "3d";
	public string Station { get; set; } = "metastation";
	public List<SavedServer> Servers { get; set; } = [];
	public string Last { get; set; } = "";

	/// <summary>
	/// Because every failure, and a JSON null, falls back to new Settings(), Current is never null.
	/// </summary>
	public static Settings Current { get; private set; } = Load();

	private static Settings Load() {
		try {
			return System.Text.Json.JsonSerializer.Deserialize(
				File.ReadAllText(Paths.SettingsFile), Json.Default.Settings) ?? new();
		} catch {
			return new Settings();
		}
	}

	public void Save() {
		try {
			File.WriteAllText(Paths.SettingsFile, System.Text.Json.JsonSerializer.Serialize(this, Json.Default.Settings));
		} catch (Exception e) {
			// Only logged; the caller is not told that the save failed.
			Log.Warn($"settings: {e.Message}");
		}
	}
}

public sealed class SavedServer {
	public string Name { get; set; } = "";
	public string Address { get; set; } = "";
}
