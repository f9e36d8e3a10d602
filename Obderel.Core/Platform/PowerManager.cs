/*
 * Wraps the Windows power-scheme API from powrprof.dll: it reads, switches, lists, duplicates and
 * deletes power schemes, and reads or writes plugged-in (AC) and battery (DC) setting values. Each
 * public method makes one or two native calls and sends the status code through Check, which turns
 * any nonzero result into a Win32Exception. Two calls return pointers to memory the API allocated;
 * the code copies the Guid out of each and frees it with LocalFree. Writes go through Reapply, so
 * a change to the active scheme is pushed again by re-setting it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Obderel.Core.Platform;

/// <summary>Windows-only: powrprof.dll via LibraryImport.</summary>
public sealed partial class PowerManager : IPowerManager
{
    /// <summary>
    /// PowerEnumerate returns this code once the index passes the last scheme, and ListSchemes
    /// treats it as the end of the list rather than an error.
    /// </summary>
    private const uint NoMoreItems = 259;

    /// <summary>
    /// Frees the buffers that PowerGetActiveScheme and PowerDuplicateScheme allocate and return as
    /// pointers; its result is not checked.
    /// </summary>
    [LibraryImport("kernel32.dll", SetLastError = false)]
    private static partial nint LocalFree(nint mem);

    // Active scheme
    [LibraryImport("powrprof.dll")]
    private static unsafe partial uint PowerGetActiveScheme(nint root, out nint scheme);

    [LibraryImport("powrprof.dll")]
    private static unsafe partial uint PowerSetActiveScheme(nint root, in Guid scheme);

    // Enumeration / metadata
    [LibraryImport("powrprof.dll")]
    private static unsafe partial uint PowerEnumerate(nint root, nint scheme, nint subgroup,
        uint accessFlags /* POWER_DATA_ACCESSOR: 16 = ACCESS_SCHEME */, uint index,
        [Out] byte[] buffer, ref uint size);

    /// <summary>
    /// The buffer may be null so that ReadFriendlyName can call once just to learn the size it
    /// needs.
    /// </summary>
    [LibraryImport("powrprof.dll")]
    private static unsafe partial uint PowerReadFriendlyName(nint root, in Guid scheme, nint subgroup,
        nint setting, [Out] byte[]? buffer, ref uint size);

    // Values (AC = plugged in, DC = battery)
    [LibraryImport("powrprof.dll")]
    private static unsafe partial uint PowerReadACValueIndex(nint root, in Guid scheme, in Guid subgroup,
        in Guid setting, out uint value);

    [LibraryImport("powrprof.dll")]
    private static unsafe partial uint PowerReadDCValueIndex(nint root, in Guid scheme, in Guid subgroup,
        in Guid setting, out uint value);

    [LibraryImport("powrprof.dll")]
    private static unsafe partial uint PowerWriteACValueIndex(nint root, in Guid scheme, in Guid subgroup,
        in Guid setting, uint value);

    [LibraryImport("powrprof.dll")]
    private static unsafe partial uint PowerWriteDCValueIndex(nint root, in Guid scheme, in Guid subgroup,
        in Guid setting, uint value);

    // Scheme management
    [LibraryImport("powrprof.dll")]
    private static unsafe partial uint PowerDuplicateScheme(nint root, in Guid source, ref nint dest);

    [LibraryImport("powrprof.dll")]
    private static unsafe partial uint PowerDeleteScheme(nint root, in Guid scheme);

    [LibraryImport("powrprof.dll")]
    private static unsafe partial uint PowerWriteFriendlyName(nint root, in Guid scheme, nint subgroup,
        nint setting, byte[] buffer, uint size);

    [LibraryImport("powrprof.dll")]
    private static unsafe partial uint PowerWriteDescription(nint root, in Guid scheme, nint subgroup,
        nint setting, byte[] buffer, uint size);

    public Guid GetActiveScheme()
    {
        // Check runs before the try, so LocalFree runs only once a pointer was returned, and the
        // finally frees it even if copying the Guid throws.
        uint rc = PowerGetActiveScheme(0, out nint ptr);
        Check(rc, nameof(PowerGetActiveScheme));
        try { return Marshal.PtrToStructure<Guid>(ptr); }
        finally { LocalFree(ptr); }
    }

    public void SetActiveScheme(Guid scheme) =>
        Check(PowerSetActiveScheme(0, in scheme), nameof(PowerSetActiveScheme));

    /// <summary>
    /// Index counts up from 0, and each call writes one scheme GUID into the reused 16-byte buffer.
    /// Size is reset on every pass because the call receives it by ref and can change it.
    /// </summary>
    public IReadOnlyList<PowerScheme> ListSchemes()
    {
        var list = new List<PowerScheme>();
        byte[] guidBuf = new byte[16];
        uint index = 0;
        while (true)
        {
            uint size = 16;
            uint rc = PowerEnumerate(0, 0, 0, 16 /*ACCESS_SCHEME*/, index, guidBuf, ref size);
            if (rc == NoMoreItems) break;
            Check(rc, nameof(PowerEnumerate));

            // The Guid constructor copies the bytes, so refilling guidBuf on the next pass leaves
            // the added schemes unchanged.
            var guid = new Guid(guidBuf);
            list.Add(new PowerScheme(guid, ReadFriendlyName(guid)));
            index++;
        }
        return list;
    }

    /// <summary>
    /// Uses a two-call pattern: a probe with a null buffer reports the size in bytes, and its
    /// status is ignored. If the size is 0 or the second read fails, the GUID string is used
    /// instead, so a missing name never stops ListSchemes. The text is UTF-16, and trailing NUL
    /// characters are trimmed.
    /// </summary>
    private string ReadFriendlyName(Guid scheme)
    {
        uint size = 0;
        PowerReadFriendlyName(0, in scheme, 0, 0, null, ref size); // probe
        if (size == 0) return scheme.ToString();
        byte[] buf = new byte[size];
        if (PowerReadFriendlyName(0, in scheme, 0, 0, buf, ref size) != 0)
            return scheme.ToString();
        return System.Text.Encoding.Unicode.GetString(buf).TrimEnd('\0');
    }

    /// <summary>
    /// Any nonzero status gives null instead of an exception, so callers cannot tell a missing
    /// setting apart from another failure.
    /// </summary>
    public uint? ReadAc(Guid scheme, Guid subgroup, Guid setting) =>
        PowerReadACValueIndex(0, in scheme, in subgroup, in setting, out uint v) == 0 ? v : null;

    public uint? ReadDc(Guid scheme, Guid subgroup, Guid setting) =>
        PowerReadDCValueIndex(0, in scheme, in subgroup, in setting, out uint v) == 0 ? v : null;

    public void WriteAc(Guid scheme, Guid subgroup, Guid setting, uint value)
    {
        Check(PowerWriteACValueIndex(0, in scheme, in subgroup, in setting, value), nameof(PowerWriteACValueIndex));
        Reapply(scheme);
    }

    public void WriteDc(Guid scheme, Guid subgroup, Guid setting, uint value)
    {
        Check(PowerWriteDCValueIndex(0, in scheme, in subgroup, in setting, value), nameof(PowerWriteDCValueIndex));
        Reapply(scheme);
    }

    /// <summary>
    /// Writes change the stored scheme. Re-setting the active scheme makes the system load the new
    /// values, while inactive schemes are left alone. This costs one extra GetActiveScheme call,
    /// which can throw.
    /// </summary>
    private void Reapply(Guid scheme)
    {
        if (scheme == GetActiveScheme()) SetActiveScheme(scheme);
    }

    /// <summary>
    /// The copy is written under a new GUID, and the API allocates and returns it by pointer. The
    /// name and description are written as UTF-16 with an explicit terminator; for example, "Fast"
    /// becomes 5 characters, so 10 bytes. A failed name write throws after the scheme already
    /// exists. The description's status is ignored, so the GUID is returned either way.
    /// </summary>
    public Guid Duplicate(Guid source, string name, string description)
    {
        nint dest = 0;
        Check(PowerDuplicateScheme(0, in source, ref dest), nameof(PowerDuplicateScheme));
        Guid g;
        try { g = Marshal.PtrToStructure<Guid>(dest); }
        finally { LocalFree(dest); }

        byte[] nameBytes = System.Text.Encoding.Unicode.GetBytes(name + "\0");
        Check(PowerWriteFriendlyName(0, in g, 0, 0, nameBytes, (uint)nameBytes.Length), nameof(PowerWriteFriendlyName));

        byte[] descBytes = System.Text.Encoding.Unicode.GetBytes(description + "\0");
        PowerWriteDescription(0, in g, 0, 0, descBytes, (uint)descBytes.Length);
        return g;
    }

    public void Delete(Guid scheme) => Check(PowerDeleteScheme(0, in scheme), nameof(PowerDeleteScheme));

    /// <summary>
    /// Turns the status into an exception carrying the code and the function name; for example, rc
    /// 5 from PowerSetActiveScheme gives "PowerSetActiveScheme failed (5).".
    /// </summary>
    private static void Check(uint rc, string function)
    {
        if (rc != 0) throw new Win32Exception((int)rc, $"{function} failed ({rc}).");
    }
}
