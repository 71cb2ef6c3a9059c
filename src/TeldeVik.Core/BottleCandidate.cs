/*
 * Holds one found bottle: its display name, its drive_c folder and where it was found, shown as
 * "Name (Source)".
 */
namespace TeldeVik.Core;

public sealed class BottleCandidate
{
    public string Name { get; init; } = string.Empty;
    public string DriveCPath { get; init; } = string.Empty;
    public string Source { get; init; } = string.Empty;

    public override string ToString() => $"{Name} ({Source})";
}
