/*
 * Shapes of uo.json: size totals, the essential files, the inventory file with its hash, and the
 * zip packages. UoInventoryItem describes one entry of that inventory.
 */
namespace TeldeVik.Core;

public sealed record UoPackageManifest(
    long DownloadBytes,
    long ExpandedBytes,
    int SanitizedFileCount,
    IReadOnlyList<string> EssentialFiles,
    UoInventoryFile Inventory,
    IReadOnlyList<UoPackage> Packages);

public sealed record UoInventoryFile(string FileName, string Sha256);

public sealed record UoPackage(string Name, string FileName, string Url, string Sha256, long Bytes, long ExpandedBytes);

public sealed record UoInventoryItem(string RelativePath, long Bytes, string Sha256);
