using System.Text.Json.Nodes;
using TeldeVik.Core;
using TeldeVik.Stubs;

namespace TeldeVik.Tests;

public sealed class InstallServiceTests
{
    [Fact]
    public async Task InstallsIntoAnEmptyBottleThenRepairsFromTheCachedDownloads()
    {
        using var scope = new TestScope();
        var serverRoot = scope.Folder("server");
        using var server = ManifestServer.Start(serverRoot, TestScope.FreePort());
        scope.Set("TELDEVIK_MANIFEST_URL", server.BaseUrl);
        var paths = new LauncherPaths(scope.Folder("Bottle", "drive_c"));
        var service = new InstallService();

        var result = await service.InstallAsync(paths);

        // The version comes from the components.json the server writes.
        Assert.Equal("1.0.0-teste", result.Version);
        Assert.True(service.Verify(paths).IsReady);
        var settings = JsonNode.Parse(File.ReadAllText(paths.ClassicUoSettings))!;
        // ClassicUO's settings.json must hold the folder as seen inside the bottle, not the host
        // path.
        Assert.Equal(@"C:\DaysOfBritannia\Ultima Online", (string?)settings["ultimaonlinedirectory"]);
        Assert.Equal(@"Razor\Razor.dll", (string?)settings["plugins"]![0]);
        Assert.Contains(@"UOClient, C:\DaysOfBritannia\Ultima Online\client.exe", File.ReadAllLines(Path.Combine(paths.RazorDirectory, "settings.csv")));
        // Cliloc.enu in the UO folder must match the copy in Compat.
        Assert.Equal(File.ReadAllText(Path.Combine(paths.CompatDirectory, "Cliloc.enu")), File.ReadAllText(Path.Combine(paths.UoDirectory, "Cliloc.enu")));
        Assert.Equal("Bottle", (string?)JsonNode.Parse(File.ReadAllText(paths.InstallMarker))!["bottleName"]);

        // With every zip gone from the server, the second InstallAsync can succeed only from files
        // already in the bottle.
        foreach (var archive in Directory.GetFiles(serverRoot, "*.zip")) File.Delete(archive);
        var repair = await service.InstallAsync(paths);

        Assert.True(repair.Success);
        Assert.True(service.Verify(paths).IsReady);
    }

    [Fact]
    public async Task InstallStopsWhenCancelledWhileTheUoFilesAreVerified()
    {
        using var scope = new TestScope();
        using var server = ManifestServer.Start(scope.Folder("server"), TestScope.FreePort());
        scope.Set("TELDEVIK_MANIFEST_URL", server.BaseUrl);
        var paths = new LauncherPaths(scope.Folder("Bottle", "drive_c"));
        using var cancellation = new CancellationTokenSource();

        // CancelOn cancels the token as soon as the uo-verify phase is reported, so the install
        // must stop there and leave no client.exe. ThrowsAnyAsync also accepts subclasses such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new InstallService().InstallAsync(paths, new CancelOn("uo-verify", cancellation), cancellation.Token));

        Assert.False(File.Exists(paths.UoClientExecutable));
    }

    private sealed class CancelOn(string phase, CancellationTokenSource cancellation) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value)
        {
            if (value.Phase == phase) cancellation.Cancel();
        }
    }

    [Fact]
    public async Task DownloadRefusesAFileWhoseSha256Differs()
    {
        using var scope = new TestScope();
        using var server = ManifestServer.Start(scope.Folder("server"), TestScope.FreePort());
        var destination = Path.Combine(scope.Folder("downloads"), "razor.zip");

        // The given SHA-256 differs from the archive's, so the download must throw
        // InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => new DownloadService().DownloadAndVerifyAsync(
            server.BaseUrl + "razor.zip", destination, new string('0', 64), null, "razor", null, CancellationToken.None));

        // Nothing may remain: the temporary file is deleted in finally, and no file was moved to
        // the destination.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(destination)!));
    }

    [Fact]
    public void VerifyOfAnEmptyBottleListsWhatIsMissing()
    {
        using var scope = new TestScope();

        var result = new InstallService().Verify(new LauncherPaths(scope.Folder("Bottle", "drive_c")));

        Assert.False(result.IsReady);
        // The expected list fixes both the missing files and their order; paths under Ultima
        // Online use forward slashes.
        Assert.Equal(
            ["ClassicUO.exe", "Razor.dll", "Ultima Online/client.exe", "Ultima Online/tiledata.mul",
             "Ultima Online/artLegacyMUL.uop", "Ultima Online/Cliloc.enu", "ClassicUO/settings.json"],
            result.MissingFiles);
    }

    [Fact]
    public void TryNormalizeDriveCPathAcceptsABottleOrItsDriveCAndRefusesOtherFolders()
    {
        using var scope = new TestScope();
        var driveC = scope.Folder("Bottle", "drive_c");

        Assert.True(LauncherPaths.TryNormalizeDriveCPath(Path.Combine(scope.Root, "Bottle"), out var fromBottle, out _));
        Assert.Equal(driveC, fromBottle);
        // A trailing slash is trimmed, so both inputs give the same drive_c path.
        Assert.True(LauncherPaths.TryNormalizeDriveCPath(driveC + "/", out var fromDriveC, out _));
        Assert.Equal(driveC, fromDriveC);
        // Whitespace, a missing folder and a folder without drive_c must each fail with a
        // non-empty message.
        foreach (var path in new[] { " ", Path.Combine(scope.Root, "missing"), scope.Folder("Other") })
        {
            Assert.False(LauncherPaths.TryNormalizeDriveCPath(path, out _, out var error));
            Assert.NotEmpty(error);
        }
    }
}
