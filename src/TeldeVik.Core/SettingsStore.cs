/*
 * Keeps LauncherSettings as indented JSON in a DaysOfBritannia folder under the user's application
 * data folder. Loading a missing, null or malformed file gives empty settings, while other read
 * errors propagate.
 */
using System.Text.Json;

namespace TeldeVik.Core;

public sealed class SettingsStore
{
    /// <summary>
    /// DoNotVerify returns the path even before the folder exists; SaveAsync creates the folder.
    /// </summary>
    private static string SettingsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
        "DaysOfBritannia",
        "settings.json");

    public LauncherSettings Load()
    {
        try
        {
            return File.Exists(SettingsPath)
                ? JsonSerializer.Deserialize<LauncherSettings>(File.ReadAllText(SettingsPath)) ?? new LauncherSettings()
                : new LauncherSettings();
        }
        catch (JsonException)
        {
            return new LauncherSettings();
        }
    }

    public async Task SaveAsync(LauncherSettings settings)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        await File.WriteAllTextAsync(SettingsPath, JsonSerializer.Serialize(settings, new JsonSerializerOptions { WriteIndented = true }));
    }
}
