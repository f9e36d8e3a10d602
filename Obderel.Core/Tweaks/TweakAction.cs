using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Obderel.Core.Platform;

namespace Obderel.Core.Tweaks;

/// <summary>
/// What an action will do to the machine, and where it stands now. Shown before anything runs, so the user
/// sees every change by name before approving.
/// </summary>
public sealed record ChangePreview(
    string Target,
    string Current,
    string Desired,
    bool AlreadyApplied);

/// <summary>
/// One reversible change.
///
/// <para>Every action can read its own prior state with <see cref="Capture"/> and put it back with
/// <see cref="Revert"/>. Actions are serialized into the journal by their type name below.</para>
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "$type")]
[JsonDerivedType(typeof(SetRegistryValue), "reg")]
[JsonDerivedType(typeof(DeleteRegistryValue), "regdel")]
[JsonDerivedType(typeof(MergeDxGlobalSetting), "dxglobal")]
[JsonDerivedType(typeof(SetServiceStart), "service")]
[JsonDerivedType(typeof(SetBcdValue), "bcd")]
[JsonDerivedType(typeof(SetPowerValue), "power")]
[JsonDerivedType(typeof(CreatePowerPlan), "powerplan")]
[JsonDerivedType(typeof(SetDevicesEnabled), "devices")]
[JsonDerivedType(typeof(SetDnsServers), "dns")]
[JsonDerivedType(typeof(SetNvidiaGlobal), "nvidia")]
[JsonDerivedType(typeof(SetNvidiaProfile), "nvidiaprofile")]
[JsonDerivedType(typeof(SetNvidiaAppSetting), "nvidiaapp")]
[JsonDerivedType(typeof(SetIntel3DFeature), "intel3d")]
[JsonDerivedType(typeof(EditIniFile), "ini")]
[JsonDerivedType(typeof(InstallZipFiles), "zip")]
[JsonDerivedType(typeof(CleanFiles), "clean")]
[JsonDerivedType(typeof(RunCommand), "command")]
[JsonDerivedType(typeof(SetTcpAutoTuning), "tcpautotuning")]
[JsonDerivedType(typeof(SetTcpGlobals), "tcpglobals")]
[JsonDerivedType(typeof(SetTaskOffload), "taskoffload")]
[JsonDerivedType(typeof(SetDefaultHopLimit), "hoplimit")]
[JsonDerivedType(typeof(EmptyRecycleBin), "recyclebin")]
[JsonDerivedType(typeof(SetDisplayRefreshRate), "display")]
[JsonDerivedType(typeof(EditGameSettingsFile), "gamesettings")]
public abstract record TweakAction
{
    // Computed members are kept out of the serialized form.
    [JsonIgnore]
    public abstract string Key { get; }

    /// <summary>Prior state, for <see cref="Revert"/> and the preview.</summary>
    public abstract JsonNode? Capture(SystemContext s);

    /// <summary>
    /// Apply changes the machine; call Capture first so Revert has the earlier state to restore.
    /// </summary>
    public abstract void Apply(SystemContext s);

    /// <summary>
    /// The snapshot is whatever Capture returned before Apply, and may be null.
    /// </summary>
    public abstract void Revert(SystemContext s, JsonNode? snapshot);

    public abstract bool IsApplied(SystemContext s);

    public abstract ChangePreview Preview(SystemContext s);

    /// <summary>Whether <see cref="Revert"/> can restore the state that was captured.</summary>
    [JsonIgnore]
    public virtual bool Revertible => true;

    [JsonIgnore]
    public virtual bool NeedsRestart => false;

    /// <summary>
    /// Snapshots go through Journal.JsonOptions, so they round-trip in the same form the journal
    /// file stores.
    /// </summary>
    protected static JsonNode? Snap<T>(T value) =>
        System.Text.Json.JsonSerializer.SerializeToNode(value, Journal.JsonOptions);

    /// <summary>
    /// A null node reads back as default(T), which is null for reference types and zero or false
    /// for value types.
    /// </summary>
    protected static T? Read<T>(JsonNode? node) =>
        node is null ? default : node.Deserialize<T>(Journal.JsonOptions);
}
