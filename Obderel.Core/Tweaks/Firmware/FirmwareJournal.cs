using System.Text.Json;

namespace Obderel.Core.Tweaks.Firmware;

/// <summary>
/// One BIOS question Obderel changed: from which option to which, on which board and BIOS
/// version, with the backup taken before. It stays active until it is restored or retired.
/// </summary>
public sealed record FirmwareJournalEntry(
    string SettingId,
    string Question,
    string Title,
    string FromCode,
    string FromLabel,
    string ToCode,
    string ToLabel,
    string BoardManufacturer,
    string BoardProduct,
    string BiosVersion,
    string BackupPath,
    DateTimeOffset AppliedAt)
{
    /// <summary>When Obderel put the old option back; the BIOS picks it up at the next start.</summary>
    public DateTimeOffset? RestoredAt { get; init; }

    /// <summary>When the entry stopped describing this BIOS (superseded, changed elsewhere, another board).</summary>
    public DateTimeOffset? RetiredAt { get; init; }

    public bool IsActive => RestoredAt is null && RetiredAt is null;

    /// <summary>Same board maker, product and BIOS version.</summary>
    public bool IsFor(FirmwareIdentity machine) =>
        BoardManufacturer == machine.BoardManufacturer
        && BoardProduct == machine.BoardProduct
        && BiosVersion == machine.BiosVersion;
}

/// <summary>
/// The BIOS changes Obderel made, kept like the tweak journal: JSON, written to a temporary file
/// and moved into place, before each change returns. A null path keeps it in memory only.
/// </summary>
public sealed class FirmwareJournal
{
    // The default encoder escapes everything outside ASCII, so the file stays readable in code page 437.
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly string? _path;
    private readonly List<FirmwareJournalEntry> _entries;
    private readonly Lock _gate = new();

    public FirmwareJournal(string? path)
    {
        _path = path;
        _entries = Load(path);
    }

    /// <summary>A snapshot of every entry, oldest first.</summary>
    public IReadOnlyList<FirmwareJournalEntry> All
    {
        get { lock (_gate) return _entries.ToArray(); }
    }

    public void Add(IEnumerable<FirmwareJournalEntry> entries)
    {
        lock (_gate)
        {
            _entries.AddRange(entries);
            Save();
        }
    }

    public void Remove(IEnumerable<FirmwareJournalEntry> entries)
    {
        lock (_gate)
        {
            foreach (var entry in entries) _entries.Remove(entry);
            Save();
        }
    }

    /// <summary>Marks active entries as no longer describing this BIOS; RestoredAt stays unset.</summary>
    public void Retire(IEnumerable<FirmwareJournalEntry> entries, DateTimeOffset at)
        => Replace(entries, e => e.IsActive ? e with { RetiredAt = at } : e);

    public void MarkRestored(IEnumerable<FirmwareJournalEntry> entries, DateTimeOffset at)
        => Replace(entries, e => e with { RestoredAt = at });

    /// <summary>
    /// After a fresh read: active entries for another machine, and those whose question no longer
    /// reads their ToCode, are retired.
    /// </summary>
    public void Reconcile(AmisceScript export, FirmwareIdentity machine, DateTimeOffset at)
        => Retire(All.Where(e => e.IsActive && (!e.IsFor(machine) || !StillSet(export, e))).ToArray(), at);

    private static bool StillSet(AmisceScript export, FirmwareJournalEntry entry)
    {
        // ReadAllCopies matches question names ignoring case; every copy has to show ToCode.
        var copies = export.ReadAllCopies(entry.Question);
        return copies.Count > 0 && copies.All(options =>
            options?.SingleOrDefault(o => o.Selected) is { } selected
            && string.Equals(selected.Code, entry.ToCode, StringComparison.OrdinalIgnoreCase));
    }

    private void Replace(IEnumerable<FirmwareJournalEntry> entries, Func<FirmwareJournalEntry, FirmwareJournalEntry> change)
    {
        lock (_gate)
        {
            foreach (var entry in entries)
            {
                var at = _entries.IndexOf(entry);
                if (at >= 0) _entries[at] = change(entry);
            }
            Save();
        }
    }

    private static List<FirmwareJournalEntry> Load(string? path)
    {
        if (path is null || !File.Exists(path)) return [];
        try
        {
            return JsonSerializer.Deserialize<List<FirmwareJournalEntry>>(File.ReadAllText(path), JsonOptions) ?? [];
        }
        catch (JsonException)
        {
            // Like the tweak journal: keep the damaged file aside and start empty.
            File.Copy(path, $"{path}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}", true);
            return [];
        }
    }

    private void Save()
    {
        if (_path is null) return;
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var tmp = _path + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(_entries, JsonOptions));
        File.Move(tmp, _path, true);
    }
}
