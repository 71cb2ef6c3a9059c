/*
 * The bottle chosen last time, saved and loaded by SettingsStore; both values may be null.
 */
namespace TeldeVik.Core;

public sealed class LauncherSettings
{
    public string? BottleDriveCPath { get; init; }
    public string? BottleName { get; init; }
}
