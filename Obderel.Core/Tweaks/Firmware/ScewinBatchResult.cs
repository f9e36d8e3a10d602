namespace Obderel.Core.Tweaks.Firmware;

/// <summary>Outcome of a SCEWIN batch.</summary>
public sealed record ScewinBatchResult(string BackupPath, IReadOnlyList<ScewinWrittenChange> Written, string ToolOutput)
{
    /// <summary>
    /// Defaults to an empty list, so callers that never set Skipped get no entries rather than
    /// null.
    /// </summary>
    public IReadOnlyList<(string Key, string Value)> Skipped { get; init; } = [];
}

/// <summary>Thrown when the operation failed and restoration status must be considered unproven.</summary>
public sealed class FirmwareWriteUncertainException : Exception
{
    /// <summary>
    /// The backup path travels with the exception so a caller can still find the backup when the
    /// firmware state is unknown.
    /// </summary>
    public FirmwareWriteUncertainException(string message, string backupPath, Exception? inner = null) : base(message, inner) =>
        BackupPath = backupPath;

    public string BackupPath { get; }
}
