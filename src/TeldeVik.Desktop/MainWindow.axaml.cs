/*
 * Main window of a desktop launcher that finds Wine-style bottles, checks whether the game files
 * are installed in the chosen one, installs or repairs them, and starts the game. RefreshBottles
 * rebuilds the bottle list from discovery plus the saved settings. Each selection change is
 * funneled through UpdateSelection, which verifies the install and feeds ApplyVerification,
 * ApplyStateVisual and UpdateButtons. The shared flags runtimeAvailable, canAutoCreate, busy and
 * selectedBottle decide which buttons are enabled. Long operations bracket their work with
 * SetBusy(true)/SetBusy(false), so buttons stay disabled while they run and are re-evaluated
 * afterwards.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using TeldeVik.Core;

namespace TeldeVik.Desktop;

public partial class MainWindow : Window
{
    /// <summary>
    /// Backing list for BottleCombo; because it is observable, Clear and Add in RefreshBottles
    /// update the combo without rebinding.
    /// </summary>
    private readonly ObservableCollection<BottleCandidate> bottles = [];
    private readonly SettingsStore settingsStore = new();
    private readonly InstallService installService = new();
    private readonly CrossOverRunner crossOverRunner = new();
    /// <summary>
    /// Not readonly because RefreshBottles replaces it on every refresh; the auto-create path in
    /// InstallButton_Click uses whichever instance the last refresh built.
    /// </summary>
    private CrossOverBottleService bottleService = new();
    private BottleCandidate? selectedBottle;
    /// <summary>
    /// runtimeAvailable is true when a Wine executable was located, and canAutoCreate mirrors
    /// bottleService.IsAvailable; both are set only in RefreshBottles and are read by UpdateButtons
    /// and the install handler.
    /// </summary>
    private bool runtimeAvailable;
    private bool canAutoCreate;
    /// <summary>
    /// True while verify or install is running; UpdateButtons disables every action button while it
    /// is set.
    /// </summary>
    private bool busy;

    public MainWindow()
    {
        InitializeComponent();
        PlatformText.Text = OperatingSystem.IsMacOS() ? "macOS" : "Linux x64";
        BottleCombo.ItemsSource = bottles;
        // Discovery is deferred until the window is shown rather than done in the constructor.
        Opened += MainWindow_Opened;
    }

    private void MainWindow_Opened(object? sender, EventArgs e) => RefreshBottles();

    private void RefreshButton_Click(object? sender, RoutedEventArgs e) => RefreshBottles();

    /// <summary>
    /// Rebuilds all environment state; both the window opening and the refresh button end up here.
    /// </summary>
    private void RefreshBottles()
    {
        bottleService = new CrossOverBottleService();
        runtimeAvailable = BottleLocator.FindWineExecutable() is not null;
        canAutoCreate = bottleService.IsAvailable;
        OnboardingPanel.IsVisible = !runtimeAvailable;
        EnvironmentPanel.IsVisible = runtimeAvailable;

        var saved = settingsStore.Load();
        bottles.Clear();
        foreach (var candidate in BottleLocator.Discover())
        {
            bottles.Add(candidate);
        }

        // A saved bottle that discovery did not return is still offered, but only if its path
        // normalizes; duplicates are detected by a case-insensitive drive_c comparison.
        if (LauncherPaths.TryNormalizeDriveCPath(
                saved.BottleDriveCPath,
                out var savedDriveC,
                out _) &&
            !bottles.Any(candidate =>
                string.Equals(candidate.DriveCPath, savedDriveC, StringComparison.OrdinalIgnoreCase)))
        {
            bottles.Add(new BottleCandidate
            {
                Name = string.IsNullOrWhiteSpace(saved.BottleName) ? "Bottle salvo" : saved.BottleName,
                DriveCPath = savedDriveC,
                Source = "Salvo"
            });
        }

        // Prefers reselecting the bottle from the settings, and otherwise falls back to the first
        // entry so that something is selected whenever the list is non-empty.
        if (!string.IsNullOrWhiteSpace(saved.BottleDriveCPath))
        {
            BottleCombo.SelectedItem = bottles.FirstOrDefault(candidate =>
                string.Equals(candidate.DriveCPath, saved.BottleDriveCPath, StringComparison.OrdinalIgnoreCase));
        }

        if (BottleCombo.SelectedItem is null && bottles.Count > 0)
        {
            BottleCombo.SelectedIndex = 0;
        }

        // Without a runtime the selection is cleared and onboarding text is shown, which hides any
        // bottles that were found.
        if (!runtimeAvailable)
        {
            selectedBottle = null;
            BottleCombo.SelectedItem = null;
            InstallStateText.Text = "Instale um ambiente compatível.";
            MissingFilesText.Text = "Baixe o CrossOver ou configure o Wine. Depois, verifique novamente.";
            ApplyStateVisual(false);
            UpdateButtons(false);
            InstallButton.Content = "Instalar / Reparar";
            SetStatus("Aguardando CrossOver ou Wine.");
            return;
        }

        // Runs before the empty-list branch; when there are no bottles, the texts that branch
        // writes overwrite the generic "select a bottle" message set by UpdateSelection.
        UpdateSelection();

        if (bottles.Count == 0)
        {
            InstallStateText.Text = "Nenhum ambiente de jogo encontrado.";
            // The wording and the install button label depend on whether a bottle can be created
            // automatically, since InstallButton_Click can then proceed with no selection.
            MissingFilesText.Text = canAutoCreate
                ? "O launcher pode preparar automaticamente um ambiente isolado para o Days of Britannia."
                : "Crie um prefixo Wine e selecione sua pasta para continuar.";
            InstallButton.Content = canAutoCreate ? "Preparar e instalar" : "Instalar / Reparar";
            ApplyStateVisual(null);
            UpdateButtons(false);
            SetStatus(canAutoCreate
                ? "CrossOver encontrado. Pronto para preparar o jogo."
                : "Wine encontrado. Selecione um ambiente de jogo.");
        }
        else
        {
            InstallButton.Content = "Instalar / Reparar";
        }
    }

    private void CrossOverButton_Click(object? sender, RoutedEventArgs e)
        => OpenWebsite("https://www.codeweavers.com/crossover/download-now");

    private void WineButton_Click(object? sender, RoutedEventArgs e)
        => OpenWebsite("https://gitlab.winehq.org/wine/wine/-/wikis/Download");

    private async void BrowseButton_Click(object? sender, RoutedEventArgs e)
    {
        var folders = await StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = "Escolha o bottle ou a pasta drive_c",
            AllowMultiple = false
        });

        // An empty pick, or a folder with no local path, leaves the state untouched.
        var path = folders.FirstOrDefault()?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // Accepts either a bottle folder or its drive_c; on rejection the normalizer's error text
        // is shown as the status.
        if (!LauncherPaths.TryNormalizeDriveCPath(
                path,
                out var driveCPath,
                out var error))
        {
            SetStatus(error);
            return;
        }

        var paths = new LauncherPaths(driveCPath);
        // An existing entry with the same drive_c (case-insensitive) is reused, so browsing the
        // same folder twice does not add a duplicate.
        var candidate = bottles.FirstOrDefault(value =>
            string.Equals(value.DriveCPath, driveCPath, StringComparison.OrdinalIgnoreCase));
        if (candidate is null)
        {
            candidate = new BottleCandidate
            {
                Name = paths.BottleName,
                DriveCPath = driveCPath,
                Source = "Manual"
            };
            bottles.Add(candidate);
        }

        BottleCombo.SelectedItem = candidate;
        UpdateSelection();
    }

    private void BottleCombo_SelectionChanged(object? sender, SelectionChangedEventArgs e)
        => UpdateSelection();

    /// <summary>
    /// Central selection handler: no selection gives a neutral state with disabled buttons, and
    /// otherwise the install is verified synchronously and the UI is updated from the result.
    /// </summary>
    private void UpdateSelection()
    {
        selectedBottle = BottleCombo.SelectedItem as BottleCandidate;
        if (selectedBottle is null)
        {
            BottlePathText.Text = string.Empty;
            InstallStateText.Text = "Selecione um bottle para continuar.";
            MissingFilesText.Text = string.Empty;
            ApplyStateVisual(null);
            UpdateButtons(false);
            return;
        }

        var paths = new LauncherPaths(selectedBottle.DriveCPath);
        BottlePathText.Text = paths.DriveCPath;
        ApplyVerification(installService.Verify(paths));
    }

    private async void VerifyButton_Click(object? sender, RoutedEventArgs e)
    {
        if (selectedBottle is null)
        {
            SetStatus("Selecione um bottle primeiro.");
            return;
        }

        SetBusy(true);
        try
        {
            // Verification runs on a worker thread; the await resumes on the UI thread before
            // ApplyVerification touches controls.
            var result = await Task.Run(() => installService.Verify(new LauncherPaths(selectedBottle.DriveCPath)));
            ApplyVerification(result);
            SetStatus("Verificação concluída.");
        }
        catch (Exception ex)
        {
            SetStatus(SafeError(ex));
        }
        finally
        {
            SetBusy(false);
        }
    }

    private async void InstallButton_Click(object? sender, RoutedEventArgs e)
    {
        // With no selection, installing is still allowed when a bottle can be auto-created.
        if (selectedBottle is null && !canAutoCreate)
        {
            SetStatus("Selecione um ambiente de jogo primeiro.");
            return;
        }

        SetBusy(true);
        ProgressBar.IsVisible = true;
        ProgressBar.IsIndeterminate = true;

        try
        {
            // Progress<T> captures the UI synchronization context here, so UpdateProgress runs on
            // the UI thread even though the install runs inside Task.Run.
            var progress = new Progress<InstallProgress>(UpdateProgress);
            if (selectedBottle is null)
            {
                var createdBottle = await bottleService.EnsureCreatedAsync(progress, CancellationToken.None);
                // The created bottle is matched against the list by drive_c, so an already listed
                // entry is selected instead of a duplicate being added.
                var existing = bottles.FirstOrDefault(candidate =>
                    string.Equals(candidate.DriveCPath, createdBottle.DriveCPath, StringComparison.OrdinalIgnoreCase));
                if (existing is null)
                {
                    bottles.Add(createdBottle);
                    existing = createdBottle;
                }

                BottleCombo.SelectedItem = existing;
                selectedBottle = existing;
                InstallButton.Content = "Instalar / Reparar";
            }

            var paths = new LauncherPaths(selectedBottle.DriveCPath);
            var result = await Task.Run(() => installService.InstallAsync(paths, progress));
            // Settings are written only after the install succeeds, so the next refresh reselects
            // this bottle.
            await settingsStore.SaveAsync(new LauncherSettings
            {
                BottleDriveCPath = paths.DriveCPath,
                BottleName = paths.BottleName
            });
            SetStatus(result.Message);
            ApplyVerification(installService.Verify(paths));
        }
        catch (OperationCanceledException)
        {
            SetStatus("Instalação cancelada.");
        }
        catch (Exception ex)
        {
            SetStatus(SafeError(ex));
        }
        finally
        {
            // The progress bar is hidden on success, failure or cancellation alike.
            ProgressBar.IsVisible = false;
            SetBusy(false);
        }
    }

    /// <summary>
    /// Launch runs synchronously on the UI thread, and any failure is reported through the status
    /// text.
    /// </summary>
    private void PlayButton_Click(object? sender, RoutedEventArgs e)
    {
        if (selectedBottle is null)
        {
            SetStatus("Selecione um bottle primeiro.");
            return;
        }

        try
        {
            crossOverRunner.Launch(new LauncherPaths(selectedBottle.DriveCPath));
            SetStatus("ClassicUO iniciado.");
        }
        catch (Exception ex)
        {
            SetStatus(SafeError(ex));
        }
    }

    private void ApplyVerification(VerificationResult result)
    {
        InstallStateText.Text = result.IsReady ? "Instalação pronta." : "Instalação incompleta.";
        MissingFilesText.Text = result.IsReady
            ? "ClassicUO, Razor e dados do Ultima Online foram encontrados."
            : "Ausentes: " + string.Join(", ", result.MissingFiles);
        ApplyStateVisual(result.IsReady);
        UpdateButtons(result.IsReady);
    }

    /// <summary>
    /// Tri-state icon: true means ready (check mark, green), false means incomplete (exclamation,
    /// orange), and null means unknown or nothing selected (ellipsis, grey).
    /// </summary>
    private void ApplyStateVisual(bool? ready)
    {
        var (glyph, foreground, background, border) = ready switch
        {
            true => ("✓", "#248A3D", "#EAF8ED", "#B7E5C0"),
            false => ("!", "#B25000", "#FFF4E5", "#FFD39B"),
            null => ("…", "#8E8E93", "#FFFFFF", "#D2D2D7")
        };

        StateGlyph.Text = glyph;
        StateGlyph.Foreground = new SolidColorBrush(Color.Parse(foreground));
        StateIconBorder.Background = new SolidColorBrush(Color.Parse(background));
        StateIconBorder.BorderBrush = new SolidColorBrush(Color.Parse(border));
    }

    /// <summary>
    /// The detail falls back to the phase name when no item is given, and unknown phases show their
    /// raw name as the title.
    /// </summary>
    private void UpdateProgress(InstallProgress value)
    {
        var detail = string.IsNullOrWhiteSpace(value.Item) ? value.Phase : value.Item;
        var title = value.Phase switch
        {
            "manifest" => "Verificando atualizações",
            "bottle" => "Preparando ambiente",
            "bottle-ready" => "Ambiente preparado",
            "download" => "Baixando",
            "extract" => "Preparando",
            "uo" => "Verificando Ultima Online",
            "uo-download" => "Baixando Ultima Online",
            "uo-extract" => "Instalando Ultima Online",
            "uo-verify" => "Verificando arquivos",
            "complete" => "Concluído",
            _ => value.Phase
        };

        StatusText.Text = title + ": " + detail;
        // A known total switches to a determinate bar; for example, 512 of 2048 bytes gives 25,
        // and the clamp keeps overshoots within 0..100.
        if (value.TotalBytes > 0)
        {
            ProgressBar.IsIndeterminate = false;
            ProgressBar.Value = Math.Clamp(value.CompletedBytes * 100d / value.TotalBytes, 0d, 100d);
        }
        else
        {
            ProgressBar.IsIndeterminate = true;
        }
    }

    /// <summary>
    /// Play additionally requires a verified install and the runner's Check reporting the bottle as
    /// supported.
    /// </summary>
    private void UpdateButtons(bool ready)
    {
        VerifyButton.IsEnabled = !busy && selectedBottle is not null;
        InstallButton.IsEnabled = !busy && runtimeAvailable && (selectedBottle is not null || canAutoCreate);
        PlayButton.IsEnabled = !busy && ready && selectedBottle is not null &&
                               crossOverRunner.Check(new LauncherPaths(selectedBottle.DriveCPath)).IsSupported;
    }

    /// <summary>
    /// Re-verifies the selected bottle synchronously so that the Play button reflects the state
    /// after the operation.
    /// </summary>
    private void SetBusy(bool value)
    {
        busy = value;
        BrowseButton.IsEnabled = !value;
        RefreshButton.IsEnabled = !value;
        UpdateButtons(selectedBottle is not null && installService.Verify(new LauncherPaths(selectedBottle.DriveCPath)).IsReady);
    }

    private void SetStatus(string message)
    {
        StatusText.Text = message;
    }

    private void OpenWebsite(string url)
    {
        try
        {
            // UseShellExecute lets the operating system open the URL with its default handler;
            // Process.Start on a bare URL fails without it.
            Process.Start(new ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            SetStatus("Não foi possível abrir o navegador: " + SafeError(ex));
        }
    }

    /// <summary>
    /// Prefers the inner exception's message, because wrapped errors often carry the useful text
    /// there, and substitutes a generic message when that text is blank.
    /// </summary>
    private static string SafeError(Exception error)
    {
        var message = error.InnerException?.Message ?? error.Message;
        return string.IsNullOrWhiteSpace(message)
            ? "Não foi possível concluir a operação."
            : message;
    }
}
