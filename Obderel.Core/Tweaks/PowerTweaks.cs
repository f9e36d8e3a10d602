using System.Linq;
using System.Text.Json.Nodes;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// A hidden power-scheme setting's AC (and optionally DC) value in the active plan. Capture and
/// revert are scheme-bound: revert writes back to the snapshotted scheme, so switching plans
/// between capture and revert can't aim the restore at the wrong one.
/// </summary>
public sealed record SetPowerValue(string Label, Guid Subgroup, Guid Setting, uint Ac, uint? Dc = null)
    : TweakAction
{
    /// <summary>
    /// The scheme is left out of the key, so one key covers this setting in whichever plan is
    /// active.
    /// </summary>
    public override string Key => $"power:{Subgroup}:{Setting}";

    public override JsonNode Capture(SystemContext s)
    {
        var scheme = s.Power.GetActiveScheme();
        // AC and DC are read separately; either may be null when the scheme doesn't expose it.
        return Snap(new State(scheme, s.Power.ReadAc(scheme, Subgroup, Setting), s.Power.ReadDc(scheme, Subgroup, Setting)));
    }

    public override void Apply(SystemContext s)
    {
        var scheme = s.Power.GetActiveScheme();
        if (s.Power.ReadAc(scheme, Subgroup, Setting) is null)
            return; // setting isn't exposed by this scheme/hardware — nothing to change
        // DC is written only when the tweak gives a value; otherwise it keeps its current value.
        s.Power.WriteAc(scheme, Subgroup, Setting, Ac);
        if (Dc is { } dc)
            s.Power.WriteDc(scheme, Subgroup, Setting, dc);
    }

    public override void Revert(SystemContext s, JsonNode snapshot)
    {
        var state = Read<State>(snapshot);
        if (state is null || !s.Power.ListSchemes().Any(p => p.Id == state.Scheme))
            return; // the captured scheme was deleted; nothing safe to write
        // Each side is restored only if it was readable at capture.
        if (state.Ac is { } ac)
            s.Power.WriteAc(state.Scheme, Subgroup, Setting, ac);
        if (state.Dc is { } dc)
            s.Power.WriteDc(state.Scheme, Subgroup, Setting, dc);
    }

    public override bool IsApplied(SystemContext s)
    {
        var cur = s.Power.ReadAc(s.Power.GetActiveScheme(), Subgroup, Setting);
        // An unsupported setting counts as applied, since Apply would do nothing; only AC is
        // compared, not DC.
        return cur is null || cur == Ac;
    }

    public override ChangePreview Preview(SystemContext s)
    {
        var cur = s.Power.ReadAc(s.Power.GetActiveScheme(), Subgroup, Setting);
        return new ChangePreview($"Power: {Label}", cur?.ToString() ?? "(unsupported)", Ac.ToString(), cur == Ac || cur is null);
    }

    private sealed record State(Guid Scheme, uint? Ac, uint? Dc);
}

/// <summary>A power setting value identified by its subgroup and setting GUIDs.</summary>
public sealed record PowerSettingValue(Guid Subgroup, Guid Setting, uint Value);
