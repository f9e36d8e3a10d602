/*
 * Models registry values as a tagged record (RegValue) and value locations as hive, key and name
 * (RegPath), then reads, writes and deletes them through Microsoft.Win32. Every operation opens
 * its own base key and subkey and disposes them before returning. DWORDs are kept as unsigned
 * numbers in both directions, so a value read and then written back keeps its bits.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Microsoft.Win32;

namespace Obderel.Core.Platform;

/// <summary>
/// Only the field that matches Kind is filled in; Number holds both DWord and QWord values.
/// </summary>
public sealed record RegValue(
    RegKind Kind,
    long? Number = null,
    string? Text = null,
    string[]? Lines = null,
    byte[]? Bytes = null)
{
    public static RegValue DWord(uint value) => new(RegKind.DWord, Number: value);
    /// <summary>
    /// The cast keeps the bit pattern, so DWord(-1) stores 4294967295 and equals
    /// DWord(uint.MaxValue).
    /// </summary>
    public static RegValue DWord(int value) => new(RegKind.DWord, Number: (uint)value);
    public static RegValue Str(string value) => new(RegKind.String, Text: value);
    public static RegValue Bin(params byte[] value) => new(RegKind.Binary, Bytes: value);

    /// <summary>
    /// Arrays are compared by content, and a null array counts as equal to an empty one.
    /// </summary>
    public bool Equals(RegValue? other) =>
        other is not null
        && Kind == other.Kind
        && Number == other.Number
        && Text == other.Text
        && (Lines ?? []).AsSpan().SequenceEqual((other.Lines ?? []).AsSpan())
        && (Bytes ?? []).AsSpan().SequenceEqual((other.Bytes ?? []).AsSpan());

    /// <summary>
    /// The hash leaves out the arrays. Values that are equal still hash alike, because the arrays
    /// only narrow equality.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Kind, Number, Text);

    /// <summary>
    /// For example, DWord 255 prints as "255 (0xFF)".
    /// </summary>
    public override string ToString() => Kind switch
    {
        RegKind.DWord or RegKind.QWord => $"{Number} (0x{Number:X})",
        RegKind.MultiString => string.Join(" | ", Lines ?? []),
        RegKind.Binary => Convert.ToHexString(Bytes ?? []),
        _ => "\"" + Text + "\"",
    };
}

public sealed record RegPath(Hive Hive, string Key, string Name)
{
    /// <summary>
    /// Derived from the other fields, so it is kept out of JSON. Any hive other than LocalMachine
    /// is shown as HKCU.
    /// </summary>
    [JsonIgnore]
    public string Display => $"{(Hive == Hive.LocalMachine ? "HKLM" : "HKCU")}\\{Key}\\{Name}";
}

/// <summary>Registry access through Microsoft.Win32, always in the 64-bit view.</summary>
public sealed class WindowsRegistry : IRegistry
{
    /// <summary>
    /// Every hive other than LocalMachine maps to CurrentUser.
    /// </summary>
    private static RegistryKey Root(Hive hive) => hive == Hive.LocalMachine
        ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
        : RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, RegistryView.Registry64);

    /// <summary>
    /// Returns null when the key or the value is missing. DoNotExpandEnvironmentNames keeps %VAR%
    /// text literal in expandable strings.
    /// </summary>
    public RegValue? Get(RegPath path)
    {
        using var root = Root(path.Hive);
        using var key = root.OpenSubKey(path.Key);
        if (key is null) return null;

        object? raw = key.GetValue(path.Name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
        if (raw is null) return null;

        return key.GetValueKind(path.Name) switch
        {
            RegistryValueKind.DWord => new RegValue(RegKind.DWord, Number: (uint)(int)raw),
            RegistryValueKind.QWord => new RegValue(RegKind.QWord, Number: (long)raw),
            RegistryValueKind.ExpandString => new RegValue(RegKind.ExpandString, Text: (string)raw),
            RegistryValueKind.MultiString => new RegValue(RegKind.MultiString, Lines: (string[])raw),
            RegistryValueKind.Binary => new RegValue(RegKind.Binary, Bytes: (byte[])raw),
            _ => new RegValue(RegKind.String, Text: raw.ToString()),
        };
    }

    public void Set(RegPath path, RegValue value)
    {
        using var root = Root(path.Hive);
        // CreateSubKey also creates any missing keys along the path.
        using var key = root.CreateSubKey(path.Key, writable: true)
            ?? throw new InvalidOperationException($"Cannot open {path.Key} for writing.");

        switch (value.Kind)
        {
            case RegKind.DWord:
                // Reverses the read: for example, 4294967295 is written as int -1. A null Number
                // throws.
                key.SetValue(path.Name, unchecked((int)(uint)value.Number!), RegistryValueKind.DWord);
                break;
            case RegKind.QWord:
                key.SetValue(path.Name, value.Number!.Value, RegistryValueKind.QWord);
                break;
            case RegKind.ExpandString:
                key.SetValue(path.Name, value.Text ?? "", RegistryValueKind.ExpandString);
                break;
            case RegKind.MultiString:
                key.SetValue(path.Name, value.Lines ?? [], RegistryValueKind.MultiString);
                break;
            case RegKind.Binary:
                key.SetValue(path.Name, value.Bytes ?? [], RegistryValueKind.Binary);
                break;
            default:
                key.SetValue(path.Name, value.Text ?? "", RegistryValueKind.String);
                break;
        }
    }

    /// <summary>
    /// A missing key or value is ignored without error.
    /// </summary>
    public void Delete(RegPath path)
    {
        using var root = Root(path.Hive);
        using var key = root.OpenSubKey(path.Key, writable: true);
        key?.DeleteValue(path.Name, throwOnMissingValue: false);
    }

    public bool KeyExists(Hive hive, string key)
    {
        using var root = Root(hive);
        using var sub = root.OpenSubKey(key);
        return sub is not null;
    }

    /// <summary>
    /// A missing key or a SecurityException while listing gives an empty list.
    /// </summary>
    public IReadOnlyList<string> SubKeys(Hive hive, string key)
    {
        using var root = Root(hive);
        using var sub = root.OpenSubKey(key);
        if (sub is null) return [];
        try { return sub.GetSubKeyNames(); }
        catch (System.Security.SecurityException) { return []; }
    }
}
