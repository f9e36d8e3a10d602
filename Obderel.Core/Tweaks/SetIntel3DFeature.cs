using Obderel.Core.Platform;
using System.Text.Json.Nodes;

namespace Obderel.Core.Tweaks;

/// <summary>
/// Writes one Intel IGCC 3D feature value. Does nothing when no Intel GPU
/// is available.
/// </summary>
/// <param name="Label">What this setting is called.</param>
/// <param name="Feature">The group feature id.</param>
/// <param name="ValueType">The feature value type id.</param>
/// <param name="Value">The value to set.</param>
public sealed record SetIntel3DFeature(string Label,
    uint Feature,
    uint ValueType,
    uint Value) : TweakAction
{
    /// <inheritdoc />
    public override string Key =>
        $"intel3d:{Feature}:{ValueType}";

    /// <inheritdoc />
    public override JsonNode? Capture(SystemContext s)
    {
        // With no Intel GPU the snapshot is null, so a later revert restores nothing.
        return s.Intel.IsAvailable
            ? Snap(s.Intel.GetFeature(Feature, ValueType))
            : null;
    }

    /// <inheritdoc />
    public override void Apply(SystemContext s)
    {
        if (s.Intel.IsAvailable)
            s.Intel.SetFeature(Feature, ValueType, Value);
    }

    /// <inheritdoc />
    public override void Revert(SystemContext s,
        JsonNode? snapshot)
    {
        // A null snapshot, or a feature that read back as unknown, leaves the current value
        // untouched.
        if (!s.Intel.IsAvailable) return;
        var prior = Read<uint?>(snapshot);
        if (prior is { } value)
            s.Intel.SetFeature(Feature, ValueType, value);
    }

    /// <inheritdoc />
    public override bool IsApplied(SystemContext s) =>
        !s.Intel.IsAvailable
        || s.Intel.GetFeature(Feature, ValueType) == Value;

    /// <inheritdoc />
    public override ChangePreview Preview(SystemContext s)
    {
        // Without an Intel GPU this counts as already applied, which matches IsApplied reporting
        // true in that case.
        if (!s.Intel.IsAvailable)
            return new ChangePreview("Intel: " + Label,
                "(no Intel GPU)", $"{Value}", true);
        // GetFeature may return null; then it shows as unknown and never equals Value.
        var current = s.Intel.GetFeature(Feature, ValueType);
        return new ChangePreview("Intel: " + Label,
            current?.ToString() ?? "(unknown)",
            $"{Value}", current == Value);
    }
}
