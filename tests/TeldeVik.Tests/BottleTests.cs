/*
 * Tests bottle discovery, wine lookup, bottle creation, launching and saved settings against
 * temporary folders. Each test opens a TestScope and points CX_ROOT, CX_BOTTLE_PATH, WINEPREFIX,
 * PATH or XDG_CONFIG_HOME into it, so BottleLocator and SettingsStore read folders the test built.
 */
using TeldeVik.Core;

namespace TeldeVik.Tests;

public sealed class BottleTests
{
    [Fact]
    public void DiscoverFindsCrossOverBottlesAndTheWinePrefixThatHoldDriveC()
    {
        using var scope = new TestScope();
        scope.Folder("bottles", "Game", "drive_c");
        // Empty has no drive_c, so Discover must skip it.
        scope.Folder("bottles", "Empty");
        scope.Set("CX_BOTTLE_PATH", Path.Combine(scope.Root, "bottles"));
        scope.Set("WINEPREFIX", Path.GetDirectoryName(scope.Folder("wine", "drive_c")));

        var found = BottleLocator.Discover();

        // Order matters: CrossOver bottles come before the Wine prefix, whose name is its folder,
        // wine.
        Assert.Equal(["Game (CrossOver)", "wine (Wine)"], found.Select(bottle => bottle.ToString()));
        Assert.Equal(Path.Combine(scope.Root, "bottles", "Game", "drive_c"), found[0].DriveCPath);
    }

    [Fact]
    public void FindWineExecutablePrefersCrossOverThenPathThenNothing()
    {
        using var scope = new TestScope();
        scope.Set("CX_ROOT", TestScope.StubsBin + "/..");
        // With PATH holding only an empty folder, this first lookup can succeed only through
        // bin/wine under CX_ROOT.
        scope.Set("PATH", scope.Folder("empty"));
        Assert.Equal(Path.Combine(TestScope.StubsBin, "wine"), BottleLocator.FindWineExecutable());

        scope.Set("CX_ROOT", scope.Folder("no-crossover"));
        // Neither CrossOver nor PATH has wine now, so the result is null.
        Assert.Null(BottleLocator.FindWineExecutable());

        // The empty folder comes first, so the lookup must move on to the second PATH entry.
        scope.Set("PATH", scope.Folder("empty") + Path.PathSeparator + TestScope.StubsBin);
        Assert.Equal(Path.Combine(TestScope.StubsBin, "wine"), BottleLocator.FindWineExecutable());
    }

    [Fact]
    public async Task EnsureCreatedAsyncMakesTheBottleThroughCxbottle()
    {
        using var scope = new TestScope();
        // EnsureCreatedAsync runs the cxbottle in bin under CX_ROOT. The test passes only if that
        // program creates DaysOfBritannia/drive_c under CX_BOTTLE_PATH.
        scope.Set("CX_ROOT", TestScope.StubsBin + "/..");
        scope.Set("CX_BOTTLE_PATH", Path.Combine(scope.Root, "bottles"));
        var phases = new PhaseRecorder();

        var bottle = await new CrossOverBottleService().EnsureCreatedAsync(phases, CancellationToken.None);

        // The phases arrive in order because PhaseRecorder is called directly, not posted the way
        // Progress<T> would post them.
        Assert.Equal(["bottle", "bottle-ready"], phases.Phases);
        Assert.Equal(Path.Combine(scope.Root, "bottles", "DaysOfBritannia", "drive_c"), bottle.DriveCPath);
        Assert.True(Directory.Exists(bottle.DriveCPath));
    }

    [Fact]
    public async Task EnsureCreatedAsyncRefusesWithoutCrossOver()
    {
        using var scope = new TestScope();
        scope.Set("CX_ROOT", scope.Folder("no-crossover"));

        var service = new CrossOverBottleService();

        Assert.False(service.IsAvailable);
        await Assert.ThrowsAsync<InvalidOperationException>(() => service.EnsureCreatedAsync(null, CancellationToken.None));
    }

    [Fact]
    public async Task LaunchStartsWineOnClassicUoInTheBottle()
    {
        using var scope = new TestScope();
        var log = Path.Combine(scope.Root, "launch.log");
        var wine = Path.Combine(scope.Folder("crossover", "bin"), "wine");
        // The script writes its first argument, WINEPREFIX, CX_BOTTLE and working directory to the
        // log as one line split by |.
        File.WriteAllText(wine, $"#!/bin/sh\necho \"$1|$WINEPREFIX|$CX_BOTTLE|$PWD\" > '{log}'\n");
        File.SetUnixFileMode(wine, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        scope.Set("CX_ROOT", Path.Combine(scope.Root, "crossover"));
        var paths = new LauncherPaths(scope.Folder("Game", "drive_c"));
        // The working directory must exist for the process to start.
        Directory.CreateDirectory(paths.ClassicUoDirectory);

        new CrossOverRunner().Launch(paths);

        // Launch does not wait for wine, so the test polls up to 100 times at 50 ms, five seconds
        // at most.
        for (var wait = 0; wait < 100 && !File.Exists(log); wait++) await Task.Delay(50);
        Assert.Equal($"{paths.ClassicUoExecutable}|{Path.Combine(scope.Root, "Game")}|Game|{paths.ClassicUoDirectory}", File.ReadAllText(log).Trim());
    }

    [Fact]
    public void CheckAndLaunchRefuseWithoutWine()
    {
        using var scope = new TestScope();
        scope.Set("CX_ROOT", scope.Folder("no-crossover"));
        scope.Set("PATH", scope.Folder("empty"));
        var paths = new LauncherPaths(scope.Folder("Game", "drive_c"));
        var runner = new CrossOverRunner();

        var check = runner.Check(paths);

        Assert.False(check.IsSupported);
        // Launch must throw with exactly the message Check returned.
        Assert.Equal(check.Message, Assert.Throws<InvalidOperationException>(() => runner.Launch(paths)).Message);
    }

    [Fact]
    public async Task SettingsStoreSavesTheBottleAndLoadsEmptySettingsFromAMissingOrBrokenFile()
    {
        using var scope = new TestScope();
        scope.Set("XDG_CONFIG_HOME", Path.Combine(scope.Root, "config"));
        var store = new SettingsStore();
        Assert.Null(store.Load().BottleDriveCPath);

        await store.SaveAsync(new LauncherSettings { BottleDriveCPath = "/bottles/Game/drive_c", BottleName = "Game" });
        var loaded = store.Load();
        Assert.Equal(("/bottles/Game/drive_c", "Game"), (loaded.BottleDriveCPath, loaded.BottleName));

        // Every JSON file under the config folder, the saved settings included, is overwritten
        // with text that fails to parse.
        foreach (var file in Directory.GetFiles(Path.Combine(scope.Root, "config"), "*.json", SearchOption.AllDirectories))
            File.WriteAllText(file, "{ nao e json");
        Assert.Null(store.Load().BottleDriveCPath);
    }

    /// <summary>
    /// Records each reported phase name in call order.
    /// </summary>
    private sealed class PhaseRecorder : IProgress<InstallProgress>
    {
        public List<string> Phases { get; } = [];

        public void Report(InstallProgress value) => Phases.Add(value.Phase);
    }
}
