/*
 * Records for progress, install results and missing files. Bottle creation reports 0 of 0 and then
 * 1 of 1 rather than bytes.
 */
namespace TeldeVik.Core;

public sealed record InstallProgress(string Phase, string Item, long CompletedBytes, long TotalBytes);

public sealed record DownloadProgress(string Item, long CompletedBytes, long TotalBytes);

public sealed record InstallResult(bool Success, string Version, string Message);

public sealed record VerificationResult(bool IsReady, IReadOnlyList<string> MissingFiles);
