using System;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using Obderel.Core.Tweaks;

namespace Obderel.App.ViewModels;

/// <summary>One provider row in the DNS picker: name, server list, scan phase, and result.</summary>
public sealed partial class DnsScanRowViewModel(DnsProvider provider) : ObservableObject
{
    public DnsProvider Provider { get; } = provider;
    public string Name => Provider.Name;
    public string Servers => string.Join(" · ", Provider.Servers);

    /// <summary>Changing the phase moves the row between the three visual states at once.</summary>
    [NotifyPropertyChangedFor(nameof(IsWaiting), nameof(IsTesting), nameof(IsDone),
        nameof(HasBar), nameof(ResultText))]
    [ObservableProperty] public partial DnsScanPhase Phase { get; set; }

    /// <summary>
    /// Fraction has no notification of its own; the bar moves only because these two are raised
    /// when the median changes.
    /// </summary>
    [NotifyPropertyChangedFor(nameof(ResultText), nameof(BarFill), nameof(BarRest))]
    [ObservableProperty] public partial double? MedianMs { get; set; }

    [ObservableProperty] public partial bool IsWinner { get; set; }

    public bool IsWaiting => Phase == DnsScanPhase.Waiting;
    public bool IsTesting => Phase == DnsScanPhase.Testing;
    /// <summary>
    /// NoAnswer also counts as done, so the spinner stops, but HasBar stays false because there is
    /// no timing to draw.
    /// </summary>
    public bool IsDone => Phase is DnsScanPhase.Done or DnsScanPhase.NoAnswer;
    public bool HasBar => Phase == DnsScanPhase.Done;

    /// <summary>The right-hand word: the timing that earned the win, or why there is no number.</summary>
    public string ResultText => Phase switch
    {
        DnsScanPhase.Testing => "Testing…",
        DnsScanPhase.Done => $"{MedianMs:0} ms",
        DnsScanPhase.NoAnswer => "No answer",
        _ => ""
    };

    /// <summary>
    /// Shape only, so the result bars share a scale: a near-zero time is a thin sliver, 200 ms a full one,
    /// and anything slower stays full.
    /// <para>The square-root curve is deliberate: these numbers are tightly clustered,
    /// and a linear scale prints near-identical rows that read as noise
    /// and look broken. The root pulls the fast end apart
    /// while every bar still starts at zero.</para>
    /// </summary>
    private double Fraction => MedianMs is { } ms
        ? Math.Clamp(Math.Sqrt(Math.Min(ms, 200.0) / 200.0), 0.04, 1.0)
        : 0;

    /// <summary>
    /// Fill and rest always add up to one star in total, so each bar's width is that fraction of
    /// the row. For example, 50 ms gives sqrt(0.25) = 0.5, which is half the width.
    /// </summary>
    public GridLength BarFill => new(Fraction, GridUnitType.Star);
    public GridLength BarRest => new(1 - Fraction, GridUnitType.Star);

    /// <summary>Settles the row: a timing means done, none means no answer.</summary>
    internal void Complete(double? medianMs)
    {
        MedianMs = medianMs;
        // MedianMs is set before Phase, so the bar and the text already have the timing when the
        // phase flips to Done.
        Phase = medianMs is { } ? DnsScanPhase.Done : DnsScanPhase.NoAnswer;
    }
}
