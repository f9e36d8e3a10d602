/*
 * Switches the machine to a custom power plan, made by copying a base scheme, and puts the earlier
 * plan back on revert. Capture records the active scheme before Apply runs. Revert uses that
 * snapshot to reactivate the recorded scheme and then removes every plan that has this name.
 * IsApplied and Preview both compare the active scheme's name with Name.
 */
using System.ComponentModel;
using System.Text.Json.Nodes;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

public sealed record CreatePowerPlan(string Name, string Description, Guid BaseScheme, PowerSettingValue[] Settings) : TweakAction
{
    public override string Key => "powerplan";

    public override JsonNode Capture(SystemContext s) => Snap(new State(s.Power.GetActiveScheme(), null));

    public override void Apply(SystemContext s)
    {
        // Idempotent: clear any leftover plan with this name first.
        foreach (var old in s.Power.ListSchemes().Where(p => p.Name == Name && p.Id != s.Power.GetActiveScheme()))
            s.Power.Delete(old.Id);

        Guid created;
        // If duplicating BaseScheme throws, the copy is made from High Performance when the
        // machine lists that plan, and otherwise from whichever plan is currently active.
        try { created = s.Power.Duplicate(BaseScheme, Name, Description); }
        catch (Win32Exception)
        {
            var fallback = s.Power.ListSchemes().Any(p => p.Id == PowerGuids.HighPerformance) ? PowerGuids.HighPerformance : s.Power.GetActiveScheme();
            created = s.Power.Duplicate(fallback, Name, Description);
        }

        foreach (var v in Settings)
            if (s.Power.ReadAc(created, v.Subgroup, v.Setting).HasValue) // only settings this machine exposes
                s.Power.WriteAc(created, v.Subgroup, v.Setting, v.Value);

        s.Power.SetActiveScheme(created);
    }

    public override void Revert(SystemContext s, JsonNode snapshot)
    {
        var st = Read<State>(snapshot);
        var schemes = s.Power.ListSchemes();
        // Falls back to Balanced when the snapshot can't be read or the recorded scheme no longer
        // exists, so the deletion loop below never removes the plan it has just activated.
        var previous = st is not null && schemes.Any(p => p.Id == st.PreviousScheme) ? st.PreviousScheme : PowerGuids.Balanced;
        s.Power.SetActiveScheme(previous);
        foreach (var p in schemes.Where(p => p.Name == Name && p.Id != previous))
            s.Power.Delete(p.Id);
    }

    public override bool IsApplied(SystemContext s)
    {
        var active = s.Power.GetActiveScheme();
        return s.Power.ListSchemes().Any(p => p.Id == active && p.Name == Name);
    }

    public override ChangePreview Preview(SystemContext s)
    {
        var active = s.Power.GetActiveScheme();
        // Shows the raw Guid text when the active scheme has no entry in the listed schemes.
        var current = s.Power.ListSchemes().FirstOrDefault(p => p.Id == active)?.Name ?? active.ToString();
        return new ChangePreview("Active power plan", current, Name, current == Name);
    }

    private sealed record State(Guid PreviousScheme, Guid? Created);
}
