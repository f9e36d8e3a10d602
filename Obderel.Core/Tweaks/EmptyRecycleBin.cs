using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// Empties the Recycle Bin on all drives via SHEmptyRecycleBinW (SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND = 0x07).
/// </summary>
public sealed partial record EmptyRecycleBin : TweakAction
{
    /// <summary>
    /// Gets the stable identifier for this maintenance action.
    /// </summary>
    public override string Key => "recyclebin";

    /// <inheritdoc/>
    public override bool Revertible => false;

    /// <summary>
    /// Captures no snapshot because this action cannot be reverted.
    /// </summary>
    public override JsonNode? Capture(SystemContext s) => null;

    /// <summary>
    /// Applies the action or selected tweak value to the current system state.
    /// </summary>
    public override void Apply(SystemContext s)
    {
        // Simulated contexts skip the shell call entirely, so a dry run never deletes anything.
        // The HRESULT is discarded, so an already empty bin or a failure is not reported.
        if (!s.Files.IsSimulated)
            SHEmptyRecycleBinW(nint.Zero, null, 0x07);
    }

    /// <summary>
    /// A null root path empties every drive's bin, and flags 0x07 suppress the confirmation dialog,
    /// the progress UI and the sound, so the call never blocks on user input.
    /// </summary>
    [LibraryImport("shell32.dll", StringMarshalling = StringMarshalling.Utf16)]
    private static partial int SHEmptyRecycleBinW(nint hwnd, string? rootPath, uint flags);

    /// <summary>
    /// Leaves the state unchanged because this action cannot be reverted.
    /// </summary>
    public override void Revert(SystemContext s, JsonNode snapshot)
    {
        // Not revertible - deleted files cannot be restored.
    }

    /// <summary>
    /// Reports that maintenance actions are not status-checkable.
    /// </summary>
    public override bool IsApplied(SystemContext s) => false;

    /// <summary>
    /// Describes the action, permission, and restore behavior.
    /// </summary>
    public override ChangePreview Preview(SystemContext s) =>
        new("Recycle Bin", "", "Emptied (permanent)", false);
}
