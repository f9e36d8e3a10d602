/*
 * Outcome of applying or reverting a tweak, with optional error text.
 */
namespace Obderel.Core.Tweaks;

public sealed record ApplyResult(bool Success, bool NeedsRestart, string? Error = null)
{
    /// <summary>
    /// A failure never reports a restart as needed.
    /// </summary>
    public static ApplyResult Fail(string error) => new(false, false, error);
}
