/*
 * Declares immutable records for the game and launcher manifests, plus a source-generated
 * System.Text.Json context that reads and writes them; case-insensitive matching lets JSON keys
 * differ in case from the lowercase parameter names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
#pragma warning disable CS1591

namespace Draredex.Launcher;

/// <summary>
/// An element of the manifest.
/// </summary>
public record ManifestEntry(
    string p, // Path
    string u, // Remote URL
    long s, // Size
    string h); // Hash

/// <summary>
/// Pairs a version string with an array of per-file entries.
/// </summary>
public record GameManifest(
    string version,
    ManifestEntry[] files);

/// <summary>
/// Maps string keys to their launcher build descriptions.
/// </summary>
public record LauncherManifest(
    string version,
    Dictionary<string, LauncherBuild> builds);

/// <summary>
/// Describes one build by its download URL, SHA-256 string and size.
/// </summary>
public record LauncherBuild(
    string url,
    string sha256,
    long size);

[JsonSourceGenerationOptions(WriteIndented = true, PropertyNameCaseInsensitive = true)]
[JsonSerializable(typeof(Settings))]
[JsonSerializable(typeof(Dictionary<string, string[]>))]
[JsonSerializable(typeof(Dictionary<string, string>))]
[JsonSerializable(typeof(GameManifest))]
[JsonSerializable(typeof(LauncherManifest))]
[JsonSerializable(typeof(JsonElement))]
public partial class Json : JsonSerializerContext;
