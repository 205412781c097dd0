using System.Runtime.InteropServices;

namespace Draredex.Launcher;

/// The machine the running build is for.
public static class Platform {
	/// <summary>The runtime identifier of this build: linux-x64, win-x64, osx-arm64, …</summary>
	public static readonly string Rid =
		(OperatingSystem.IsWindows() ? "win" : OperatingSystem.IsMacOS() ? "osx" : "linux")
		+ "-" + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant();
}
