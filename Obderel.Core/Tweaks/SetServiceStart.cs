using System.ServiceProcess;
using System.Text.Json.Nodes;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>Set a service's start type (and stop it when disabling).</summary>
public sealed record SetServiceStart(string Service, ServiceStart Start) : TweakAction
{
    /// <summary>
    /// Upper-casing makes the key case-insensitive, since service names differ only by case refer
    /// to the same service.
    /// </summary>
    public override string Key => "service:" + Service.ToUpperInvariant();

    /// <summary>The service's <c>Start</c> value under Services.</summary>
    private RegPath StartPath =>
        new(Hive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\" + Service, "Start");

    /// <summary>The service's <c>DelayedAutostart</c> value under Services.</summary>
    private RegPath DelayedPath =>
        new(Hive.LocalMachine, @"SYSTEM\CurrentControlSet\Services\" + Service, "DelayedAutostart");

    /// <summary>
    /// Records Start and DelayedAutostart as raw registry values, plus whether the service was
    /// running, so revert can restore all three.
    /// </summary>
    public override JsonNode Capture(SystemContext s) =>
        Snap(new State(s.Registry.Get(StartPath), s.Registry.Get(DelayedPath), s.Services.IsRunning(Service)));

    public override void Apply(SystemContext s)
    {
        // A service that isn't installed on this edition (e.g. OneSyncSvc on Windows Server) has no
        // Start value and can't be driven; skipping it is correct, not an error.
        if (s.Registry.Get(StartPath) is null)
            return;
        // The enum's numeric value is written as the registry DWORD; DelayedAutostart is left
        // untouched on apply.
        s.Registry.Set(StartPath, RegValue.DWord((uint)Start));
        // Only disabling stops the service; a stop that fails or times out still leaves the start
        // type set.
        if (Start == ServiceStart.Disabled)
            try { s.Services.Stop(Service); } catch (Exception ex) when (ex is InvalidOperationException or System.ServiceProcess.TimeoutException) { }
    }

    public override void Revert(SystemContext s, JsonNode snapshot)
    {
        var state = Read<State>(snapshot);
        // A missing Start value at capture means the service wasn't installed, so there is nothing
        // to restore.
        if (state?.Start is null)
            return;
        s.Registry.Set(StartPath, state.Start);
        if (state.Delayed is not null)
            s.Registry.Set(DelayedPath, state.Delayed);
        // The service is restarted only if it was running at capture; a start that fails is
        // ignored.
        if (state.Running)
        {
            try { s.Services.Start(Service); } catch (InvalidOperationException) { }
        }
    }

    public override bool IsApplied(SystemContext s)
    {
        var cur = s.Registry.Get(StartPath);
        // An uninstalled service counts as applied, matching Apply's choice to skip it.
        return cur is null || cur.Number == (int)Start;
    }

    public override ChangePreview Preview(SystemContext s)
    {
        var cur = s.Registry.Get(StartPath);
        // A number outside the enum's named values prints as that number instead of a name.
        var from = cur is null ? "(not installed)" : ((ServiceStart?)cur.Number)?.ToString() ?? cur.ToString();
        return new ChangePreview($"Service {Service}", from, Start.ToString(), IsApplied(s));
    }

    private sealed record State(RegValue? Start, RegValue? Delayed, bool Running);
}
