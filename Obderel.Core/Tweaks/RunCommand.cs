using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// A one-shot install step the operator runs by consent.
///
/// Not a setting. Nothing is captured, nothing reverts, and <see cref="IsApplied"/>
/// never reports the step as done.
/// </summary>
public sealed record RunCommand(string Label, string FileName, string Arguments,
    int TimeoutMinutes = 30) : TweakAction
{
    public override string Key => "command:" + Label;
    /// <summary>
    /// Marks the step as having no rollback, matching the empty Capture and Revert.
    /// </summary>
    public override bool Revertible => false;

    public override System.Text.Json.Nodes.JsonNode? Capture(SystemContext s) => null;

    public override void Apply(SystemContext s)
    {
        var r = s.Commands.Run(FileName, Arguments, TimeSpan.FromMinutes(TimeoutMinutes));
        // 3010 is accepted alongside 0 as success; every other code, including negative ones,
        // throws with the label.
        if (r.ExitCode is not (0 or 3010))
            throw new InvalidOperationException($"{Label} failed ({r.ExitCode}).");
    }

    public override void Revert(SystemContext s, System.Text.Json.Nodes.JsonNode snapshot) { }

    /// <summary>
    /// Always false, so the step is offered again each time.
    /// </summary>
    public override bool IsApplied(SystemContext s) => false;

    public override ChangePreview Preview(SystemContext s)
        => new(Label, "", "Run", false);
}
