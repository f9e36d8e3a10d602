using System.Text.Json.Nodes;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// Switch a display's refresh rate.
///
/// Reverting is guarded: if anything else has changed the display's refresh
/// rate since this tweak was applied, restoring the recorded value would throw
/// away that change instead of healing anything, so it's skipped.
/// </summary>
public sealed record SetDisplayRefreshRate(
    string DeviceName,
    string Label,
    int Width,
    int Height,
    int BitsPerPixel,
    int RefreshHz) : TweakAction
{
    /// <summary>
    /// Upper-cased so keys for the same device match however the name was cased, as lookups here
    /// ignore case.
    /// </summary>
    public override string Key => "display:" + DeviceName.ToUpperInvariant();

    private DisplayInfo? Find(SystemContext s) =>
        s.Display.List().FirstOrDefault(d =>
            d.DeviceName.Equals(DeviceName, StringComparison.OrdinalIgnoreCase));

    public override JsonNode? Capture(SystemContext s) => Snap(Find(s)?.Current);

    public override void Apply(SystemContext s)
    {
        // Checked first so a disconnected display gives a message naming the label instead of
        // failing inside SetMode.
        if (Find(s) is null)
            throw new InvalidOperationException(Label + " is no longer connected.");
        s.Display.SetMode(DeviceName, new DisplayMode(Width, Height, RefreshHz, BitsPerPixel));
    }

    public override void Revert(SystemContext s, JsonNode? snapshot)
    {
        var previous = Read<DisplayMode>(snapshot);
        var display = Find(s);
        // Nothing recorded or the display is gone: there is nothing to restore onto, so the revert
        // does nothing.
        if (previous is null || display is null) return;

        // Something else has changed the refresh rate since — don't clobber it
        if (display.Current.RefreshHz != RefreshHz) return;

        // Switches back the whole recorded mode, resolution and colour depth as well as refresh
        // rate.
        s.Display.SetMode(DeviceName, previous);
    }

    /// <summary>The refresh rate recorded in a snapshot, i.e. what a revert would switch back to.</summary>
    public int? PreviousHz(JsonNode? snapshot) => Read<DisplayMode>(snapshot)?.RefreshHz;

    public override bool IsApplied(SystemContext s)
    {
        var display = Find(s);
        // At or above the target counts as applied, so a display already faster than requested is
        // left alone.
        return display is not null && display.Current.RefreshHz >= RefreshHz;
    }

    public override ChangePreview Preview(SystemContext s)
    {
        var display = Find(s);
        var before = display is null ? "(not connected)" : $"{display.Current.RefreshHz} Hz";
        return new(Label + " refresh rate", before, $"{RefreshHz} Hz", display is not null && display.Current.RefreshHz >= RefreshHz);
    }
}
