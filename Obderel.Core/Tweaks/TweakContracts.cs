using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// A selectable value inside a <see cref="TweakOption"/>.
/// </summary>
public sealed record TweakChoice(string Value, string Label, string? Hint = null);

/// <summary>
/// A tweak-specific piece of tuning (bonding on/off, which interface to target, and so on), rendered by
/// the UI as a menu of <see cref="Choices"/>. A missing selection falls back to <see cref="Default"/>.
/// </summary>
public sealed record TweakOption(
    string Key,
    string Label,
    IReadOnlyList<TweakChoice> Choices,
    string Default);

/// <summary>
/// Everything a builder closure needs to turn selected options into concrete actions: the platform
/// services, the chosen option values, and the user's per-game executable list.
/// </summary>
public sealed record BuildContext(
    SystemContext System,
    IReadOnlyDictionary<string, string> Options,
    IReadOnlyList<string> GameExecutables)
{
    /// <summary>Read-only host inventory, taken from the system context.</summary>
    public IHardwareInfo Hardware => System.Hardware;

    /// <summary>
    /// Returns the effective value for <paramref name="option"/>: the user's selection if one is stored
    /// under the option's key, otherwise the option default.
    /// </summary>
    public string Option(TweakOption option) =>
        Options.GetValueOrDefault(option.Key) ?? option.Default;
}

/// <summary>A tweak the optimizer exposes.</summary>
public sealed record TweakDefinition
{
    /// <summary>Catalog identity.</summary>
    public required int Id { get; init; }

    /// <summary>
    /// Display name shown in the tweak list; Summary below is the short description under it.
    /// </summary>
    public required string Title { get; init; }
    public required string Summary { get; init; }

    /// <summary>Grouping header in the list.</summary>
    public required TweakCategory Category { get; init; }

    /// <summary>Performance points the tweak is worth.</summary>
    public required int Cost { get; init; }

    /// <summary>Disclosure lane.</summary>
    public TweakKind Kind { get; init; }

    /// <summary>Trust class of the tweak.</summary>
    public TweakRisk Risk { get; init; }

    /// <summary>
    /// Plain-language sentence naming what the user gives up.
    /// </summary>
    public string? TradeOff { get; init; }

    /// <summary>Tuning questions the UI renders as menus. Empty for plain toggles.</summary>
    public IReadOnlyList<TweakOption> Options { get; init; } = [];

    /// <summary>
    /// Process names that must not be running when this tweak applies.
    /// </summary>
    public IReadOnlyList<string> RequiresClosed { get; init; } = [];

    /// <summary>True for a tweak that uses the per-game executable list.</summary>
    public bool UsesGameList { get; init; }

    /// <summary>The confirmation delay in seconds for consequential tweaks.</summary>
    public int ConfirmSeconds { get; init; }

    /// <summary>
    /// Called with the stored option values and game list to produce the concrete actions; each
    /// call may yield a fresh sequence, so enumerate once per apply.
    /// </summary>
    public required Func<BuildContext, IEnumerable<TweakAction>> Build { get; init; }
}

/// <summary>
/// Recorded state of one tweak, holding the option values it was applied with so a later build can
/// reuse the same selections.
/// </summary>
public sealed record TweakStatus(
    TweakState State,
    DateTimeOffset? AppliedAt,
    IReadOnlyDictionary<string, string> Options,
    bool NeedsRestart = false,
    bool GameListChanged = false);
