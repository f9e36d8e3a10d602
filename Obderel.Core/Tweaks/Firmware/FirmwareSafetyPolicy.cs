using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Obderel.Core.Tweaks.Firmware;

/// <summary>
/// Decides what may be changed, and answers for every exported question: should it be touched, and
/// with which option? It's the only place that says "no" — the catalog only says what we'd like.
///
/// An answer comes out as one of:
/// <list type="bullet">
/// <item>Ready — a single matching question whose value differs; change it;</item>
/// <item>AlreadySet — the option is already the recommended one;</item>
/// <item>NotFound — the question isn't there, or its option couldn't be pinned down safely;</item>
/// <item>NotApplicable — it doesn't concern this CPU or board.</item>
/// </list>
///
/// One thing not to miss: the same question can show up under more than one page, and every
/// copy has to answer the same way.
/// </summary>
public static class FirmwareSafetyPolicy
{
    /// <summary>
    /// When the board can't be identified, Windows didn't boot in UEFI mode, or it's a laptop, or the
    /// BIOS isn't AMI (American Megatrends), the machine is out of scope — nothing below is about those.
    /// </summary>
    public static IReadOnlyList<string> CheckMachine(FirmwareIdentity machine)
    {
        var reasons = new List<string>();
        // All three reasons can be added at once; an empty list means the machine is in scope.
        if (string.IsNullOrWhiteSpace(machine.BoardManufacturer) || string.IsNullOrWhiteSpace(machine.BoardProduct) || string.IsNullOrWhiteSpace(machine.BiosVersion)) reasons.Add("The motherboard and BIOS version couldn't be identified.");
        if (!machine.UefiBoot) reasons.Add("Windows didn't start in UEFI mode.");
        if (machine.IsLaptop) reasons.Add("Laptop BIOS settings are left to the manufacturer's tools.");
        if (!IsAmi(machine)) reasons.Add("This BIOS isn't AMI (American Megatrends), the only kind Obderel can change.");
        return reasons;
    }

    /// <summary>
    /// The BIOS vendor reads "American Megatrends, Inc." on most boards, or just "AMI". Everything else is
    /// out of scope.
    /// </summary>
    public static bool IsAmi(FirmwareIdentity machine)
        => machine.BiosVendor.Contains("American Megatrends", StringComparison.OrdinalIgnoreCase)
        || string.Equals(machine.BiosVendor.Trim(), "AMI", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A question in an excluded category — secure boot, TPM, security, boot and storage modes,
    /// flashing, voltages, power limits, overclocking — unless it's exempted by name. Checked
    /// as one regular expression instead of an exact list, because those categories arrive in many
    /// spellings and casings.
    /// </summary>
    public static bool IsForbidden(string question)
        => !Exempt.Contains(question.Trim()) && Forbidden.IsMatch(question);

    /// <summary>
    /// Terms match as whole words only, because of the letter lookarounds: "ppt" matches "PPT
    /// Limit" but not "apptype". Digits and spaces don't count as letters, so "pl1" still matches
    /// in "PL1 Value".
    /// </summary>
    private static readonly string[] ForbiddenQuestionTerms =
    {
        "secure boot", "tpm", "trusted platform", "ptt", "ftpm", "pluton", "security", "iommu", "vt-d", "dma protection",
        "password", "boot mode", "boot option", "csm", "storage mode", "sata mode", "raid", "nvme mode", "flash", "capsule", "bios lock",
        "voltage", "vcore", "vddcr", "vsoc", "power limit", "current limit", "ppt", "tdc", "edc", "pl1", "pl2", "iccmax", "tjmax",
        "overclock", "overclocking", "multiplier", "ratio", "bclk frequency",
    };

    /// <summary>"(?&lt;![a-z])(term1|term2|…)(?![a-z])", case-insensitive.</summary>
    private static readonly Regex Forbidden = new(
        @"(?<![a-z])(" + string.Join("|", ForbiddenQuestionTerms.Select(Regex.Escape)) + @")(?![a-z])",
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Whitelisted names that would otherwise trip the rules above.</summary>
    private static readonly HashSet<string> Exempt = new(StringComparer.OrdinalIgnoreCase)
    {
        "TVB Voltage Optimizations", "Intel Thermal Velocity Boost Voltage Optimizations", "TVB Ratio Clipping",
        "Overclocking TVB", "CPU Ratio Extension",
    };

    /// <summary>Works out what each catalog entry comes to for this BIOS.</summary>
    public static IReadOnlyList<BiosSettingReview> Review(
        IEnumerable<BiosSetting> settings, AmisceScript export, BiosContext context)
    {
        // Groups the exported names case-insensitively, so "Foo" and "FOO" count as two copies of
        // one question. The first spelling seen is kept as the real name used from here on.
        var counts = export.QuestionNames.GroupBy(n => n, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => (Count: g.Count(), Name: g.First()), StringComparer.OrdinalIgnoreCase);

        // Shared across entries so that a question changed by an earlier catalog entry is never
        // changed again by a later one. The order of settings decides which entry wins.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var reviews = new List<BiosSettingReview>();
        foreach (var setting in settings)
        {
            var review = ReviewOne(setting, export, context, counts, claimed);
            // Only questions that will actually change are claimed; one that is already set stays
            // free for later entries to report on.
            foreach (var change in review.Changes) claimed.Add(change.Question);
            reviews.Add(review);
        }
        return reviews;
    }

    private static BiosSettingReview ReviewOne(
        BiosSetting setting, AmisceScript export, BiosContext context,
        Dictionary<string, (int Count, string Name)> counts, HashSet<string> claimed)
    {
        if (!setting.AppliesTo(context, out var why))
            return new BiosSettingReview(setting, BiosSettingState.NotApplicable, Array.Empty<FirmwareChange>(), why);

        var changes = new List<FirmwareChange>();
        var alreadySet = new List<string>();
        var notes = new List<string>();
        var folderBlocked = false;

        // Distinct keeps a catalog entry that lists the same question twice in different casing
        // from producing two changes.
        foreach (var requested in setting.Questions.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (!counts.TryGetValue(requested, out var hit)) continue;
            var question = hit.Name; // the real name, not the catalog's spelling
            if (claimed.Contains(question)) continue;        // another entry already handles it
            if (IsForbidden(question)) { notes.Add($"{question}: excluded category"); continue; }

            // A duplicated question is never changed here; at best it's reported as already set,
            // and only when every copy is readable and already on a target option.
            if (hit.Count > 1)
            {
                // Every copy has to be found. If any is hidden, changing only the visible ones
                // would change the wrong thing, so none of them.
                var readable = export.ReadAllCopies(question).Select(copy =>
                {
                    if (copy is null) return null;
                    var found = TargetIn(setting, copy);
                    return found is { Selected: true } ? found : null;
                }).ToArray();
                // The length check matters as well as the null check: if fewer copies come back
                // than were counted, one is hidden and the question is blocked.
                if (readable.Length == hit.Count && readable.All(o => o is not null))
                    alreadySet.Add($"{question}: {readable[0]!.Label} (all {hit.Count} copies)");
                else
                {
                    notes.Add($"{question}: appears {hit.Count} times");
                    // Marks the whole entry, so already-set copies elsewhere in it can't make it
                    // look AlreadySet.
                    folderBlocked = true;
                }
                continue;
            }

            if (!export.TryGetOptions(question, out var options, out var blocked))
            { notes.Add($"{question}: {blocked}"); continue; }

            // Single throws unless exactly one option is selected, so TryGetOptions has to return
            // only lists with one selection.
            var current = options.Single(o => o.Selected);
            var target = TargetIn(setting, options);
            // Only the first target is named in the note, even when several targets were tried.
            if (target is null) { notes.Add($"{question}: no \"{setting.Targets[0]}\" choice"); continue; }

            // Compared by code, not label, since the code is what gets written.
            if (string.Equals(current.Code, target.Code, StringComparison.OrdinalIgnoreCase))
                alreadySet.Add($"{question}: {current.Label}");
            else
                changes.Add(new FirmwareChange(question, current.Code, current.Label, target.Code, target.Label));
        }

        // Changes win over blocked duplicates: an entry with anything to change is Ready even if
        // another of its questions was blocked.
        if (changes.Count > 0)
            return new BiosSettingReview(setting, BiosSettingState.Ready, changes, null) { Notes = alreadySet };
        // Something is already set but a duplicated question couldn't be confirmed, so the entry
        // is NotFound with the blocking notes rather than AlreadySet.
        if (alreadySet.Count > 0 && folderBlocked)
            return new BiosSettingReview(setting, BiosSettingState.NotFound, Array.Empty<FirmwareChange>(),
                $"Found, but not changeable safely: {string.Join("; ", notes)}.") { Notes = alreadySet };
        if (alreadySet.Count > 0)
            return new BiosSettingReview(setting, BiosSettingState.AlreadySet, Array.Empty<FirmwareChange>(), null) { Notes = alreadySet };
        // Separates "present but refused" from "absent": when every requested question was missing
        // or claimed, notes stay empty and the generic message is used.
        return new BiosSettingReview(setting, BiosSettingState.NotFound, Array.Empty<FirmwareChange>(),
            notes.Count > 0 ? $"Found, but not changeable safely: {string.Join("; ", notes)}." : "This BIOS doesn't have this setting.");
    }

    /// <summary>The option to switch to: the one whose full name is one of the setting's targets,
    /// but only if exactly one option qualifies.</summary>
    private static AmisceOption? TargetIn(BiosSetting setting, IReadOnlyList<AmisceOption> options)
        => setting.Targets.Select(label => options.Where(o => string.Equals(o.Label, label, StringComparison.OrdinalIgnoreCase)).ToArray())
            .FirstOrDefault(matches => matches.Length == 1)?[0];
}
