/*
 * Derives every install location from a bottle's drive_c folder: the bottle name comes from the
 * folder above drive_c, and the game, download, backup and marker paths sit under
 * drive_c/DaysOfBritannia. It also turns user input into a drive_c path and probes that the
 * install folder can be written. The two Windows-style paths name the same Ultima Online folder as
 * seen inside the bottle, where drive_c is C:.
 */
namespace TeldeVik.Core;

public sealed class LauncherPaths
{
    public LauncherPaths(string driveCPath)
    {
        DriveCPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(driveCPath));
        // Example: /b/Game/drive_c/ trims to /b/Game/drive_c and gives the name Game. A path with
        // no parent folder gives an empty name.
        BottleName = Path.GetFileName(Path.GetDirectoryName(DriveCPath)) ?? string.Empty;
    }

    public string DriveCPath { get; }
    public string BottleName { get; }
    public string InstallRoot => Path.Combine(DriveCPath, "DaysOfBritannia");
    public string ClassicUoDirectory => Path.Combine(InstallRoot, "ClassicUO");
    public string ClassicUoExecutable => Path.Combine(ClassicUoDirectory, "ClassicUO.exe");
    public string ClassicUoSettings => Path.Combine(ClassicUoDirectory, "settings.json");
    public string RazorDirectory => Path.Combine(ClassicUoDirectory, "Data", "Plugins", "Razor");
    public string RazorLibrary => Path.Combine(RazorDirectory, "Razor.dll");
    public string UoDirectory => Path.Combine(InstallRoot, "Ultima Online");
    public string UoClientExecutable => Path.Combine(UoDirectory, "client.exe");
    public string DownloadsDirectory => Path.Combine(InstallRoot, "Downloads");
    public string UoDownloadsDirectory => Path.Combine(DownloadsDirectory, "UO");
    public string BackupsDirectory => Path.Combine(InstallRoot, "Backups");
    public string CompatDirectory => Path.Combine(InstallRoot, "Compat");
    public string InstallMarker => Path.Combine(InstallRoot, "install.json");
    public string WindowsUoDirectory => @"C:\DaysOfBritannia\Ultima Online";
    public string WindowsUoClientExecutable => WindowsUoDirectory + @"\client.exe";

    public bool EnsureWritable()
    {
        try
        {
            Directory.CreateDirectory(InstallRoot);
            // A unique probe name keeps concurrent checks from touching the same file.
            var probe = Path.Combine(InstallRoot, $".write-test-{Guid.NewGuid():N}");
            File.WriteAllText(probe, string.Empty);
            File.Delete(probe);
            return true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    public static bool TryNormalizeDriveCPath(string? path, out string driveCPath, out string error)
    {
        driveCPath = string.Empty;
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "Informe a pasta do bottle ou a pasta drive_c.";
            return false;
        }
        var full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        if (!Directory.Exists(full))
        {
            error = $"A pasta {full} nao existe.";
            return false;
        }
        // The drive_c name match ignores case. Example: /b/Game becomes /b/Game/drive_c when that
        // subfolder exists, /b/Game/drive_c/ stays as /b/Game/drive_c, and a folder with neither
        // fails with a message.
        if (Path.GetFileName(full).Equals("drive_c", StringComparison.OrdinalIgnoreCase)) driveCPath = full;
        else if (Directory.Exists(Path.Combine(full, "drive_c"))) driveCPath = Path.Combine(full, "drive_c");
        else
        {
            error = $"A pasta {full} nao e um bottle nem uma pasta drive_c.";
            return false;
        }
        return true;
    }
}
