/*
 * Opens MainWindow on Avalonia's headless platform and checks the onboarding panel, bottle
 * selection, install state and restoring the saved bottle, each against a folder layout built by
 * Environment.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using TeldeVik.Core;
using TeldeVik.Desktop;

[assembly: AvaloniaTestApplication(typeof(TeldeVik.Tests.MainWindowTests))]

namespace TeldeVik.Tests;

public sealed class MainWindowTests
{
    /// <summary>
    /// The assembly attribute makes the headless test runner build the app from this method.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    [AvaloniaFact]
    public void WithoutCrossOverOrWineTheOnboardingShowsAndInstallIsOff()
    {
        using var scope = Environment(wine: false);

        var window = Open();

        // With neither CrossOver nor wine on PATH, onboarding shows and install stays disabled.
        Assert.True(window.FindControl<Border>("OnboardingPanel")!.IsVisible);
        Assert.False(window.FindControl<Button>("InstallButton")!.IsEnabled);
    }

    [AvaloniaFact]
    public void SelectingAnIncompleteBottleListsTheMissingFilesAndPlayIsOff()
    {
        using var scope = Environment(wine: true);
        var window = Open();

        // Index 1 is the Wine prefix, since Discover lists the CrossOver bottle Game first.
        window.FindControl<ComboBox>("BottleCombo")!.SelectedIndex = 1;

        Assert.Equal(Path.Combine(scope.Root, "wine", "drive_c"), window.FindControl<TextBlock>("BottlePathText")!.Text);
        // The chosen drive_c is empty, so the window must report an incomplete install with
        // install on and play off.
        Assert.Equal("Instalação incompleta.", window.FindControl<TextBlock>("InstallStateText")!.Text);
        Assert.StartsWith("Ausentes: ClassicUO.exe, Razor.dll", window.FindControl<TextBlock>("MissingFilesText")!.Text);
        Assert.True(window.FindControl<Button>("InstallButton")!.IsEnabled);
        Assert.False(window.FindControl<Button>("PlayButton")!.IsEnabled);
    }

    [AvaloniaFact]
    public async Task TheSavedBottleIsSelectedAgainOnRefresh()
    {
        using var scope = Environment(wine: true);
        var saved = Path.Combine(scope.Root, "wine", "drive_c");
        // The settings are saved under XDG_CONFIG_HOME inside the scope, where a SettingsStore
        // created later reads them.
        await new SettingsStore().SaveAsync(new LauncherSettings { BottleDriveCPath = saved, BottleName = "wine" });

        var window = Open();

        Assert.Equal(saved, ((BottleCandidate)window.FindControl<ComboBox>("BottleCombo")!.SelectedItem!).DriveCPath);
    }

    private static MainWindow Open()
    {
        var window = new MainWindow();
        window.Show();
        return window;
    }

    // A CrossOver bottle and a Wine prefix, both empty; with wine, the Wine stand-in is on PATH.
    private static TestScope Environment(bool wine)
    {
        var scope = new TestScope();
        scope.Folder("bottles", "Game", "drive_c");
        scope.Folder("wine", "drive_c");
        // CX_ROOT points at an empty folder, so only PATH decides whether wine is found, and
        // XDG_CONFIG_HOME keeps saved settings inside the scope.
        scope.Set("CX_ROOT", scope.Folder("no-crossover"));
        scope.Set("CX_BOTTLE_PATH", Path.Combine(scope.Root, "bottles"));
        scope.Set("WINEPREFIX", Path.Combine(scope.Root, "wine"));
        scope.Set("XDG_CONFIG_HOME", Path.Combine(scope.Root, "config"));
        scope.Set("PATH", wine ? TestScope.StubsBin : scope.Folder("empty"));
        return scope;
    }
}
