/*
 * Shapes of components.json: a version and its packages, whose hash and size may be absent.
 */
namespace TeldeVik.Core;

public sealed record LauncherPackage(string Name, string Url, string? Sha256, long? Bytes);

public sealed record ComponentsManifest(string Version, IReadOnlyList<LauncherPackage> Packages);
