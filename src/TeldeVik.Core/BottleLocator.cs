/*
 * Finds the wine executable and the bottles the launcher can use, reading locations from
 * environment variables with fixed macOS or Linux fallbacks. Discover lists CrossOver bottles and
 * then the Wine prefix. A candidate is kept only if it has a drive_c folder, and LauncherPaths
 * gives it its name.
 */
namespace TeldeVik.Core;

public static class BottleLocator
{
    internal static string CrossOverRoot => Setting("CX_ROOT", OperatingSystem.IsMacOS()
        ? "/Applications/CrossOver.app/Contents/SharedSupport/CrossOver"
        : "/opt/cxoffice");

    internal static string CrossOverBottlesPath => Setting("CX_BOTTLE_PATH", OperatingSystem.IsMacOS()
        ? Path.Combine(Home, "Library", "Application Support", "CrossOver", "Bottles")
        : Path.Combine(Home, ".cxoffice"));

    private static string Home => Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    public static string? FindWineExecutable()
    {
        var crossOverWine = Path.Combine(CrossOverRoot, "bin", "wine");
        if (File.Exists(crossOverWine)) return crossOverWine;
        // Without CrossOver's wine, the first PATH folder that holds a file named wine wins, in
        // PATH order; null when no folder does.
        return (Environment.GetEnvironmentVariable("PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Select(folder => Path.Combine(folder, "wine"))
            .FirstOrDefault(File.Exists);
    }

    public static IReadOnlyList<BottleCandidate> Discover()
    {
        var bottles = new List<BottleCandidate>();
        // CrossOver bottles come first, sorted case-insensitively, and the Wine prefix comes last.
        // A prefix that is also a CrossOver bottle appears twice.
        if (Directory.Exists(CrossOverBottlesPath))
            foreach (var bottle in Directory.GetDirectories(CrossOverBottlesPath).Order(StringComparer.OrdinalIgnoreCase))
                AddIfBottle(bottles, bottle, "CrossOver");
        AddIfBottle(bottles, Setting("WINEPREFIX", Path.Combine(Home, ".wine")), "Wine");
        return bottles;
    }

    private static void AddIfBottle(List<BottleCandidate> bottles, string folder, string source)
    {
        var paths = new LauncherPaths(Path.Combine(folder, "drive_c"));
        if (Directory.Exists(paths.DriveCPath))
            bottles.Add(new BottleCandidate { Name = paths.BottleName, DriveCPath = paths.DriveCPath, Source = source });
    }

    /// <summary>
    /// An unset or empty variable gives the fallback. Either value goes through GetFullPath, so
    /// relative values resolve against the current directory and ".." segments collapse.
    /// </summary>
    private static string Setting(string name, string fallback) =>
        Path.GetFullPath(Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value : fallback);
}
