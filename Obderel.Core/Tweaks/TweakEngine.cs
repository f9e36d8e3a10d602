using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

public sealed class TweakEngine
{
    private static readonly SemaphoreSlim Gate = new(1, 1);

    private readonly SystemContext _system;
    private readonly Journal _journal;
    private readonly Func<IReadOnlyList<string>> _gameExecutables;
    private readonly HttpClient _http;

    public TweakEngine(SystemContext system, Journal journal,
        Func<IReadOnlyList<string>> gameExecutables, HttpClient http)
    {
        _system = system;
        _journal = journal;
        _gameExecutables = gameExecutables;
        _http = http;
    }

    public SystemContext System => _system;

    public IReadOnlyList<TweakAction> BuildActions(TweakDefinition tweak,
        IReadOnlyDictionary<string, string>? options = null)
    {
        var ctx = new BuildContext(_system, options ?? new Dictionary<string, string>(), _gameExecutables());
        return tweak.Build(ctx).ToList();
    }

    public Task<IReadOnlyList<ChangePreview>> PreviewAsync(TweakDefinition tweak,
        IReadOnlyDictionary<string, string>? options = null, CancellationToken ct = default) =>
        Task.Run<IReadOnlyList<ChangePreview>>(() =>
        {
            var previews = new List<ChangePreview>();
            IEnumerable<TweakAction> actions = BuildActions(tweak, options);
            if (!actions.Any())
            {
                // Nothing to build now: preview the actions the journal recorded when the tweak was applied.
                var applied = _journal.Get(tweak.Id);
                if (applied is not null)
                    actions = applied.Steps.Select(s => s.Action);
            }

            foreach (var action in actions)
            {
                ct.ThrowIfCancellationRequested();
                try { previews.Add(action.Preview(_system)); }
                catch (Exception ex) { previews.Add(new ChangePreview(action.Key, $"(error: {ex.Message})", "", false)); }
            }
            return previews;
        }, ct);

    /// <summary>
    /// What the PC's DNS is now against what it was before this tweak changed it, read from the
    /// journal. Null when the tweak has not changed DNS.
    /// </summary>
    public Task<ChangePreview?> DnsBeforeAfterAsync(int tweakId) => Task.Run<ChangePreview?>(() =>
    {
        var entry = _journal.Get(tweakId);
        var step = entry?.Steps.FirstOrDefault(s => s.Action is SetDnsServers);
        return step?.Action is SetDnsServers dns ? dns.BeforeAfter(_system, step.Snapshot) : null;
    });

    /// <summary>
    /// A refresh plan for each active display, with the refresh rate it had before this tweak
    /// changed it, read from the journal.
    /// </summary>
    public Task<IReadOnlyList<RefreshPlan>> RefreshPlansAsync(int tweakId) => Task.Run<IReadOnlyList<RefreshPlan>>(() =>
    {
        var raisedTo = new Dictionary<string, int?>(StringComparer.OrdinalIgnoreCase);
        foreach (var step in _journal.Get(tweakId)?.Steps ?? [])
            if (step.Action is SetDisplayRefreshRate act) raisedTo[act.DeviceName] = act.PreviousHz(step.Snapshot);

        return _system.Display.List().Select(d =>
            RefreshPlan.Of(d, raisedTo.GetValueOrDefault(d.DeviceName))).ToList();
    });

    public IReadOnlyList<string> RunningBlockers(TweakDefinition tweak)
    {
        var running = new List<string>();
        foreach (var name in tweak.RequiresClosed)
        {
            var procs = Process.GetProcessesByName(name);
            var any = procs.Length > 0;
            foreach (var p in procs) p.Dispose();
            if (any) running.Add(name);
        }
        return running.ToList();
    }

    public async Task<ApplyResult> ApplyAsync(TweakDefinition tweak,
        IReadOnlyDictionary<string, string>? options = null,
        IProgress<double>? progress = null, CancellationToken ct = default)
    {
        options ??= new Dictionary<string, string>();
        // One static gate for every engine instance, so applies and reverts never interleave, even
        // across engines sharing one journal.
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            return await Task.Run<ApplyResult>(() => ApplyCore(tweak, options, progress), ct).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    private ApplyResult ApplyCore(TweakDefinition tweak, IReadOnlyDictionary<string, string> options,
        IProgress<double>? progress)
    {
        var blockers = RunningBlockers(tweak);
        if (blockers.Count > 0)
            return ApplyResult.Fail($"Close {string.Join(", ", blockers)} first.");

        // Re-applying first undoes the previous application so the fresh capture records the
        // original values, not the tweak's own; if that undo fails, nothing new is applied.
        if (_journal.Get(tweak.Id) is not null)
        {
            var reverted = RevertCore(tweak.Id);
            if (!reverted.Success) return reverted;
        }

        IReadOnlyList<TweakAction> actions;
        try { actions = BuildActions(tweak, options); }
        catch (Exception ex) { return ApplyResult.Fail(ex.Message); }

        // A toggle with no actions would change nothing yet read as on; failing says so instead.
        if (actions.Count == 0 && tweak.Kind == TweakKind.Toggle)
            return ApplyResult.Fail("Nothing on this PC needed changing, so it wasn't turned on.");

        var entry = new JournalEntry(tweak.Id, DateTimeOffset.Now, new Dictionary<string, string>(options),
            new List<JournalStep>());

        // A toggle is recorded in the journal as soon as each step is added, so a failure part way
        // through still leaves what is needed to undo it.
        bool recordByStep = tweak.Kind == TweakKind.Toggle;
        bool needsRestart = false;
        for (int i = 0; i < actions.Count; i++)
        {
            var action = actions[i];
            try
            {
                // A zip install applies itself and returns the snapshot its revert needs.
                if (action is InstallZipFiles zip)
                    entry.Steps.Add(new JournalStep(action, zip.ApplyWithResult(_system, _http)));
                else
                {
                    // The snapshot is taken before Apply so the revert restores the value that was
                    // there before this step.
                    var snapshot = action.Capture(_system);
                    if (action.Revertible)
                    {
                        entry.Steps.Add(new JournalStep(action, snapshot));
                        // Writing the entry before Apply means a crash during Apply still leaves a
                        // journal step that can undo it.
                        if (recordByStep) _journal.Put(entry);
                    }
                    // Non-revertible actions still run but leave no journal step, so Rollback
                    // never touches them.
                    action.Apply(_system);
                }
                needsRestart |= action.NeedsRestart;
            }
            catch (Exception ex)
            {
                // Undo what already ran, newest first; if some of that fails too, keep the journal
                // so the revert can be attempted again later.
                var rollbackErrors = Rollback(entry);
                // The entry is dropped only when every undone step succeeded; otherwise a toggle
                // keeps it so a later revert can retry.
                if (rollbackErrors.Count == 0)
                    _journal.Remove(tweak.Id);
                else if (recordByStep)
                    _journal.Put(entry);
                return ApplyResult.Fail(Describe(action) + ": " + ex.Message
                    + (rollbackErrors.Count == 0 ? "" : "; undo also failed: " + string.Join("; ", rollbackErrors)));
            }

            // Progress runs from 1/n to 1; with four actions it reports 0.25, 0.5, 0.75, 1.0.
            progress?.Report((i + 1.0) / actions.Count);
        }

        // Non-toggle tweaks reach the journal only here, after every action succeeded.
        _journal.Put(entry);

        // A new power plan is now active: move the other tweaks' power values onto it.
        if (actions.Any(a => a is CreatePowerPlan))
            RetargetPowerValues(tweak.Id);

        return new ApplyResult(true, needsRestart);
    }

    public async Task<ApplyResult> RevertAsync(TweakDefinition tweak, CancellationToken ct = default)
    {
        await Gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            var blockers = RunningBlockers(tweak);
            if (blockers.Count > 0)
                return ApplyResult.Fail($"Close {string.Join(", ", blockers)} first.");

            return await Task.Run<ApplyResult>(() => RevertCore(tweak.Id), ct).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    private ApplyResult RevertCore(int tweakId)
    {
        var entry = _journal.Get(tweakId);
        // With no journal entry there is nothing to undo, which counts as success.
        if (entry is null)
            return new ApplyResult(true, false);

        var errors = Rollback(entry);
        if (errors.Count == 0)
        {
            // The entry survives any failed step, so the whole rollback, including steps that
            // succeeded, is tried again next time.
            _journal.Remove(tweakId);
            // The power plan this tweak created is gone: move the other tweaks' power values
            // onto the plan that is active now.
            if (entry.Steps.Any(s => s.Action is CreatePowerPlan))
                RetargetPowerValues(tweakId);
        }

        // The restart flag is reported even when some steps failed to restore.
        bool needsRestart = entry.Steps.Any(s => s.Action.NeedsRestart);
        if (errors.Count > 0)
            return new ApplyResult(false, needsRestart, "Some settings could not be restored: " + string.Join("; ", errors));
        return new ApplyResult(true, needsRestart);
    }

    private List<string> Rollback(JournalEntry entry)
    {
        var errors = new List<string>();
        // Newest first, so a step that depends on an earlier one is undone before that earlier
        // one.
        for (int i = entry.Steps.Count - 1; i >= 0; i--)
        {
            var step = entry.Steps[i];
            try { step.Action.Revert(_system, step.Snapshot); }
            catch (Exception ex) { errors.Add(Describe(step.Action) + ": " + ex.Message); }
        }
        return errors;
    }

    /// <summary>
    /// The active power plan changed, so every SetPowerValue recorded by the other tweaks points
    /// at the previous plan. Each one is undone, re-captured against the plan that is active now
    /// and applied again, and the journal is updated. Best-effort: a value that cannot be moved
    /// is skipped.
    /// </summary>
    private void RetargetPowerValues(int switchedBy)
    {
        foreach (var other in _journal.All.Where(e => e.TweakId != switchedBy))
        {
            bool touched = false;
            for (int j = 0; j < other.Steps.Count; j++)
            {
                // Only power values depend on the active plan; other steps keep their snapshots.
                if (other.Steps[j].Action is not SetPowerValue sp) continue;
                try
                {
                    // Revert puts back the old value, then Capture records the new plan's value
                    // before Apply writes it, keeping the snapshot true to what existed before
                    // this tweak.
                    sp.Revert(_system, other.Steps[j].Snapshot);
                    var current = sp.Capture(_system);
                    sp.Apply(_system);
                    // Steps is replaced in place with a copy carrying the new snapshot; the action
                    // itself stays the same.
                    other.Steps[j] = other.Steps[j] with { Snapshot = current };
                    touched = true;
                }
                catch { }
            }
            // Only entries that actually changed are written back.
            if (touched) _journal.Put(other);
        }
    }

    public TweakStatus GetStatus(TweakDefinition tweak)
    {
        var entry = _journal.Get(tweak.Id);
        if (entry is null)
            return new TweakStatus(TweakState.Off, null, new Dictionary<string, string>(), false, false);

        bool applied;
        try
        {
            // Zip installs are left out, and so are registry values on network interfaces
            // that are not active now.
            IReadOnlyCollection<string>? interfaces = null;
            // Interfaces are read lazily and once, only when a registry step needs them.
            applied = entry.Steps
                .Where(s => s.Action is not InstallZipFiles)
                .Where(s => s.Action is not SetRegistryValue reg
                    || !reg.IsOnInterfaceOutside(interfaces ??= _system.Hardware.ActiveInterfaceIds))
                .All(s => s.Action.IsApplied(_system));
        }
        catch
        {
            // When the live state cannot be read, an entry still present is reported as Applied
            // rather than Drifted.
            applied = true; // can't read the current state: trust the journal
        }

        // The restart flag comes from the recorded steps, not the current build.
        bool needsRestart = entry.Steps.Any(s => s.Action.NeedsRestart);
        // Tweaks built from the game list drift when the installed games change after applying.
        // Detect this by rebuilding and comparing keys.
        bool gameListChanged = tweak.UsesGameList && GameListChanged(tweak, entry);
        return new TweakStatus(applied ? TweakState.On : TweakState.Drifted,
            entry.AppliedAt, entry.Options, needsRestart, gameListChanged);
    }

    /// <summary>
    /// For tweaks built from the game list: true when the game set recorded in the journal no longer
    /// matches what the tweak would apply right now. A game was installed or removed after
    /// the tweak ran, so the tweak needs to be re-applied to cover the current set.
    /// </summary>
    private bool GameListChanged(TweakDefinition tweak, JournalEntry entry)
    {
        try
        {
            // Rebuilding uses the options saved at apply time so only a game-list change can alter
            // the keys.
            var currentKeys = BuildActions(tweak, entry.Options).Select(a => a.Key).ToHashSet();
            var appliedKeys = entry.Steps.Select(s => s.Action.Key).ToHashSet();
            // Keys compare as sets: order and duplicates are ignored, and an added or removed game
            // changes the set.
            return !currentKeys.SetEquals(appliedKeys);
        }
        catch { return false; }
    }

    public Task<TweakStatus> GetStatusAsync(TweakDefinition tweak) => Task.Run(() => GetStatus(tweak));

    private static string Describe(TweakAction action)
    {
        // Key may throw for a broken action, so the type name stands in to keep error text
        // readable.
        try { return action.Key; }
        catch { return action.GetType().Name; }
    }
}
