using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// What raising one display's refresh rate will, or did, do.
///
/// A display is in one of three states: its rate will be raised, it was raised, or it is already
/// at the highest rate its current resolution offers. A faster mode at another resolution is
/// reported separately, since the resolution is left as it is.
/// </summary>
public sealed record RefreshPlan(DisplayInfo Display, int? RaisedFromHz = null)
{
    public static RefreshPlan Of(DisplayInfo display, int? raisedFromHz = null) =>
        new(display, raisedFromHz);

    private DisplayMode Current => Display.Current;

    public RefreshStatus Status
    {
        get
        {
            // Compares only refresh rates: when the fastest mode is no faster than the current
            // one, the display is at its maximum, and it counts as raised only if the recorded
            // earlier rate was lower than the current one. For example, raised from 60 with
            // current 144 and fastest 144 gives Raised; raised from 144 at 144 gives AtMax.
            if (Display.Fastest.RefreshHz <= Current.RefreshHz)
            {
                // A null RaisedFromHz, or one not below the current rate, reads as AtMax rather
                // than Raised.
                return RaisedFromHz is { } from && from < Current.RefreshHz
                    ? RefreshStatus.Raised
                    : RefreshStatus.AtMax;
            }

            return RefreshStatus.WillRaise;
        }
    }

    public string StatusText => Status switch
    {
        RefreshStatus.WillRaise => "Will raise",
        RefreshStatus.Raised => "Raised to max",
        _ => "At its max",
    };

    /// <summary>The mode this display is on, and what speed it is on it.</summary>
    public string ModeText => Status switch
    {
        RefreshStatus.WillRaise
            => $"{Current.Resolution} · {Current.ShapeName} · "
            + $"{Current.RefreshHz} → {Display.Fastest.RefreshHz} Hz",
        RefreshStatus.Raised
            => $"{Current.Resolution} · {Current.ShapeName} · "
            + $"{Current.RefreshHz} Hz (was {RaisedFromHz} Hz)",
        _ => $"{Current.Resolution} · {Current.ShapeName} · {Current.RefreshHz} Hz",
    };

    /// <summary>
    /// A mode that runs faster than this one, at a lower resolution.
    ///
    /// When it has the same shape only the resolution differs. When the shape differs the text
    /// warns that switching stretches the picture or adds black bars. Obderel leaves the
    /// resolution alone either way.
    /// </summary>
    public DisplayMode? Elsewhere => Display.FasterAtLowerResolution;

    /// <summary>
    /// False when there is no faster mode at a lower resolution.
    /// </summary>
    public bool ElsewhereSameShape => Elsewhere?.SameShapeAs(Current) ?? false;

    public string? ElsewhereText => Elsewhere is { } other
        ? $"{other.RefreshHz} Hz is available at {other.Resolution} " +
          (ElsewhereSameShape
              ? $"(same {Current.ShapeName} shape, lower resolution)"
              : $"({other.ShapeName}, a different shape that stretches or adds black bars)") +
          $". Obderel keeps your resolution, so it isn't used; switch in Windows display " +
          $"settings if you'd rather have the speed. If the monitor is rated for more at " +
          $"{Current.Resolution}, a DisplayPort or HDMI 2.1 connection may be needed."
        : null;

    /// <summary>
    /// Every state appends the lower-resolution note when one exists, joined with ". ".
    /// </summary>
    public string Detail => Status switch
    {
        RefreshStatus.WillRaise =>
            $"{Current.RefreshHz} Hz now, {Display.Fastest.RefreshHz} Hz available at {Current.Resolution}"
            + (ElsewhereText is { } w ? ". " + w : ""),
        RefreshStatus.Raised =>
            $"Raised from {RaisedFromHz} Hz to {Current.RefreshHz} Hz, the highest at {Current.Resolution}"
            + (ElsewhereText is { } w ? ". " + w : ""),
        _ =>
            $"Already at its highest refresh rate at {Current.Resolution} ({Current.RefreshHz} Hz)"
            + (ElsewhereText is { } w ? ". " + w : ""),
    };

    /// <summary>
    /// One line for a tweak that covers several displays: how many are in each state, and how
    /// many could go faster at another resolution.
    /// </summary>
    public static string Summarize(IReadOnlyList<RefreshPlan> plans)
    {
        // An empty list returns early; below this, plans.Count is at least 1.
        if (plans.Count == 0)
        {
            return "No displays found.";
        }

        var parts = new List<string>();
        // Adds a count only when nonzero, and turns " its " into " their " for plurals, e.g. 2 and
        // "at its max" give "2 at their max"; "will be raised" has no " its " and stays unchanged.
        void stat(int n, string text)
        {
            if (n > 0)
            {
                parts.Add($"{n} {(n == 1 ? text : text.Replace(" its ", " their "))}");
            }
        }

        stat(plans.Count(p => p.Status == RefreshStatus.AtMax), "at its max");
        stat(plans.Count(p => p.Status == RefreshStatus.Raised), "raised to its max by Obderel");
        stat(plans.Count(p => p.Status == RefreshStatus.WillRaise), "will be raised");

        int elsewhere = plans.Count(p => p.Elsewhere is not null);

        // A single display gets its own sentence, so the parts built above are unused in that
        // case.
        if (plans.Count == 1)
        {
            string s = plans[0].Status switch
            {
                RefreshStatus.WillRaise => "Your display will be raised to its highest refresh rate.",
                RefreshStatus.Raised => "Your display was raised to its highest refresh rate by Obderel.",
                _ => "Your display already runs at its highest refresh rate.",
            };

            return s + (elsewhere > 0 ? " It can go faster at another resolution." : "");
        }

        // When every display is at its maximum, the per-state list is replaced by one sentence,
        // e.g. "All 3 displays already run at their highest refresh rate."
        string main = plans.All(p => p.Status == RefreshStatus.AtMax)
            ? $"All {plans.Count} displays already run at their highest refresh rate."
            : $"{plans.Count} displays: {string.Join(", ", parts)}.";

        // The lower-resolution count is independent of state, so it can add to any of the
        // sentences above.
        return elsewhere > 0
            ? main + $" {elsewhere} can go faster at another resolution."
            : main;
    }
}
