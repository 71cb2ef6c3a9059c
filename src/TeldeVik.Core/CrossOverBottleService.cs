/*
 * Creates or reuses a CrossOver bottle with a fixed name by running cxbottle from the CrossOver
 * root that BottleLocator gives, then returns the bottle as a BottleCandidate. IsAvailable is
 * fixed at construction, so EnsureCreatedAsync throws if cxbottle was missing then. A successful
 * call reports the "bottle" phase first and "bottle-ready" last.
 */
using System.Diagnostics;

namespace TeldeVik.Core;

public sealed class CrossOverBottleService
{
    private const string BottleName = "DaysOfBritannia";
    private readonly string cxbottle = Path.Combine(BottleLocator.CrossOverRoot, "bin", "cxbottle");

    public CrossOverBottleService() => IsAvailable = File.Exists(cxbottle);

    public bool IsAvailable { get; }

    public async Task<BottleCandidate> EnsureCreatedAsync(IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
    {
        if (!IsAvailable) throw new InvalidOperationException("O CrossOver nao foi encontrado.");
        progress?.Report(new InstallProgress("bottle", BottleName, 0, 0));
        var paths = new LauncherPaths(Path.Combine(BottleLocator.CrossOverBottlesPath, BottleName, "drive_c"));
        // An existing drive_c counts as a finished bottle, and cxbottle is not run again.
        if (!Directory.Exists(paths.DriveCPath))
        {
            var start = new ProcessStartInfo(cxbottle) { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var argument in new[] { "--bottle", BottleName, "--create", "--template", "win10_64" })
                start.ArgumentList.Add(argument);
            using var process = Process.Start(start)!;
            // Standard output is drained while standard error is awaited, so neither redirected
            // pipe can fill up and block the child.
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = await process.StandardError.ReadToEndAsync(cancellationToken);
            await output;
            await process.WaitForExitAsync(cancellationToken);
            // A zero exit code is not enough: drive_c must also exist. The trimmed stderr becomes
            // the exception message when there is any.
            if (process.ExitCode != 0 || !Directory.Exists(paths.DriveCPath))
                throw new InvalidOperationException(string.IsNullOrWhiteSpace(error)
                    ? $"O CrossOver nao conseguiu criar o bottle {BottleName}."
                    : error.Trim());
        }
        progress?.Report(new InstallProgress("bottle-ready", BottleName, 1, 1));
        return new BottleCandidate { Name = BottleName, DriveCPath = paths.DriveCPath, Source = "CrossOver" };
    }
}
