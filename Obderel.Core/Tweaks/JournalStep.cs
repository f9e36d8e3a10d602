using System.Text.Json.Nodes;

namespace Obderel.Core.Tweaks;

// The journal keeps both what a step was and the snapshot that undoes it.
public sealed record JournalStep(TweakAction Action, JsonNode? Snapshot)
{
}
