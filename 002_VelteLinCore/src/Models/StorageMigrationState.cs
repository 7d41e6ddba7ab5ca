/*
 * Holds the progress of a storage move, kept in AdminSettings.StorageMigration.
 */
namespace VelteLin.Core.Models;

public sealed class StorageMigrationState
{
    public string Status { get; set; } = string.Empty;
    public int ProgressPercent { get; set; }
    public string? TargetPath { get; set; }
    public string? Error { get; set; }
}
