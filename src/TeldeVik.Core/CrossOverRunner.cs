/*
 * Checks that a bottle can run ClassicUO and starts it under wine. Check and Launch apply the same
 * rules (wine found, drive_c present), so Launch throws with the same message Check would return.
 */
using System.Diagnostics;

namespace TeldeVik.Core;

public sealed record RuntimeCheck(bool IsSupported, string Message);

public sealed class CrossOverRunner
{
    public RuntimeCheck Check(LauncherPaths paths) => Check(paths, BottleLocator.FindWineExecutable());

    public void Launch(LauncherPaths paths)
    {
        var wine = BottleLocator.FindWineExecutable();
        var check = Check(paths, wine);
        if (!check.IsSupported) throw new InvalidOperationException(check.Message);
        var start = new ProcessStartInfo(wine!) { WorkingDirectory = paths.ClassicUoDirectory };
        start.ArgumentList.Add(paths.ClassicUoExecutable);
        // The prefix is the folder above drive_c. For /b/Game/drive_c, WINEPREFIX is /b/Game and
        // CX_BOTTLE is Game.
        start.Environment["WINEPREFIX"] = Path.GetDirectoryName(paths.DriveCPath);
        start.Environment["CX_BOTTLE"] = paths.BottleName;
        // The game process is not awaited; disposing the Process object only releases the handle.
        Process.Start(start)?.Dispose();
    }

    private static RuntimeCheck Check(LauncherPaths paths, string? wine)
    {
        if (wine is null) return new RuntimeCheck(false, "CrossOver ou Wine nao foi encontrado.");
        if (!Directory.Exists(paths.DriveCPath)) return new RuntimeCheck(false, $"A pasta {paths.DriveCPath} nao existe.");
        return new RuntimeCheck(true, "Pronto para jogar.");
    }
}
