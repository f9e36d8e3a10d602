using System.Runtime.InteropServices;

namespace Obderel.Core.Native;

/// <summary>
/// The driver-settings calls: each one opens a settings session, loads the stored settings, finds
/// the profile (the base profile, one by name, or the one bound to an executable), reads or writes
/// one DWORD setting, saves when it wrote, and destroys the session.
/// </summary>
public static partial class NvidiaDrs
{
    private const int NVAPI_EXECUTABLE_NOT_FOUND = -166;
    private const int UNICODE_STRING_MAX = 2048;

    private static unsafe void EnsureInitialized()
    {
        if (s_initAttempted) return;
        // Runs once. A failed status and the function that caused it stay recorded for every later
        // call.
        s_initAttempted = true;

        // No driver, no library: the status stays "library not found".
        if (!NativeLibrary.TryLoad("nvapi64.dll", out var library)) return;
        if (!NativeLibrary.TryGetExport(library, "nvapi_QueryInterface", out var queryExport))
        {
            s_initStatus = NVAPI_NO_IMPLEMENTATION;
            s_initFunction = "nvapi_QueryInterface";
            return;
        }

        var query = (delegate* unmanaged[Cdecl]<uint, nint>)queryExport;
        // query gives null for an id it does not know. All of them are checked together below.
        var initialize = (delegate* unmanaged[Cdecl]<int>)query(ID_NvAPI_Initialize);
        s_createSession = (delegate* unmanaged[Cdecl]<nint*, int>)query(ID_NvAPI_DRS_CreateSession);
        s_destroySession = (delegate* unmanaged[Cdecl]<nint, int>)query(ID_NvAPI_DRS_DestroySession);
        s_loadSettings = (delegate* unmanaged[Cdecl]<nint, int>)query(ID_NvAPI_DRS_LoadSettings);
        s_saveSettings = (delegate* unmanaged[Cdecl]<nint, int>)query(ID_NvAPI_DRS_SaveSettings);
        s_getBaseProfile = (delegate* unmanaged[Cdecl]<nint, nint*, int>)query(ID_NvAPI_DRS_GetBaseProfile);
        s_getSetting = (delegate* unmanaged[Cdecl]<nint, nint, uint, NvdrsSetting*, int>)query(ID_NvAPI_DRS_GetSetting);
        s_setSetting = (delegate* unmanaged[Cdecl]<nint, nint, NvdrsSetting*, int>)query(ID_NvAPI_DRS_SetSetting);
        s_restoreDefault = (delegate* unmanaged[Cdecl]<nint, nint, uint, int>)query(ID_NvAPI_DRS_RestoreProfileDefaultSetting);
        s_findProfileByName = (delegate* unmanaged[Cdecl]<nint, ushort*, nint*, int>)query(ID_NvAPI_DRS_FindProfileByName);
        s_findApplicationByName = (delegate* unmanaged[Cdecl]<nint, ushort*, nint*, byte*, int>)query(ID_NvAPI_DRS_FindApplicationByName);

        if (initialize is null || s_createSession is null || s_destroySession is null || s_loadSettings is null
            || s_saveSettings is null || s_getBaseProfile is null || s_getSetting is null || s_setSetting is null
            || s_restoreDefault is null || s_findProfileByName is null || s_findApplicationByName is null)
        {
            s_initStatus = NVAPI_NO_IMPLEMENTATION;
            s_initFunction = "nvapi_QueryInterface";
            return;
        }

        // Named before the call, so a failing status is reported against NvAPI_Initialize.
        s_initFunction = "NvAPI_Initialize";
        s_initStatus = initialize();
    }

    public static uint? GetGlobalDword(uint settingId) => InSession(s => Get(s, BaseProfile(s), settingId));

    public static void SetGlobalDword(uint settingId, uint value) => InSession(s => Set(s, BaseProfile(s), settingId, value));

    public static void RestoreGlobalDefault(uint settingId) => InSession(s => Restore(s, BaseProfile(s), settingId));

    public static uint? GetProfileDword(string profile, uint settingId)
        => InSession(s => NamedProfile(s, profile) is { } p ? Get(s, p, settingId) : null);

    /// <summary>
    /// Unlike the get and restore calls, which skip a missing profile, a write to a missing profile
    /// throws NVAPI_PROFILE_NOT_FOUND.
    /// </summary>
    public static void SetProfileDword(string profile, uint settingId, uint value)
        => InSession(s => Set(s, NamedProfile(s, profile) ?? throw new NvidiaDrsException(NVAPI_PROFILE_NOT_FOUND, "NvAPI_DRS_FindProfileByName"), settingId, value));

    public static void RestoreProfileDefault(string profile, uint settingId)
        => InSession(s => { if (NamedProfile(s, profile) is { } p) Restore(s, p, settingId); return true; });

    public static uint? GetAppDword(string exe, uint settingId)
        => InSession(s => AppProfile(s, exe) is { } p ? Get(s, p, settingId) : null);

    /// <summary>False when no driver profile is bound to the executable, so there is nowhere to write.</summary>
    public static bool SetAppDword(string exe, uint settingId, uint value)
        => InSession(s => AppProfile(s, exe) is { } p && Set(s, p, settingId, value));

    public static void RestoreAppDefault(string exe, uint settingId)
        => InSession(s => { if (AppProfile(s, exe) is { } p) Restore(s, p, settingId); return true; });

    private static unsafe T InSession<T>(Func<nint, T> body)
    {
        // One lock serializes every session, so at most one is open at a time.
        lock (s_lock)
        {
            ThrowIfUnavailable();
            nint session;
            // Outside the try: if creation fails there is no session to destroy.
            Check(s_createSession(&session), "NvAPI_DRS_CreateSession");
            try
            {
                Check(s_loadSettings(session), "NvAPI_DRS_LoadSettings");
                return body(session);
            }
            finally
            {
                // The result is ignored, so an exception from body or LoadSettings is what
                // propagates.
                s_destroySession(session);
            }
        }
    }

    private static void InSession(Action<nint> body) => InSession(s => { body(s); return true; });

    private static unsafe nint BaseProfile(nint session)
    {
        nint profile;
        Check(s_getBaseProfile(session, &profile), "NvAPI_DRS_GetBaseProfile");
        return profile;
    }

    private static unsafe nint? NamedProfile(nint session, string name)
    {
        // 2048 UTF-16 units, 4096 bytes, on the stack per lookup.
        ushort* text = stackalloc ushort[UNICODE_STRING_MAX];
        Copy(name, text);
        nint profile;
        int status = s_findProfileByName(session, text, &profile);
        // A missing profile is a normal outcome, not an error.
        if (status == NVAPI_PROFILE_NOT_FOUND) return null;
        Check(status, "NvAPI_DRS_FindProfileByName");
        return profile;
    }

    private static unsafe nint? AppProfile(nint session, string exe)
    {
        ushort* text = stackalloc ushort[UNICODE_STRING_MAX];
        Copy(exe, text);
        byte* application = stackalloc byte[APPLICATION_V1_SIZE];
        // The struct is cleared and only its version is set, so the library fills the rest.
        new Span<byte>(application, APPLICATION_V1_SIZE).Clear();
        *(uint*)application = APPLICATION_V1_VERSION;
        nint profile;
        int status = s_findApplicationByName(session, text, &profile, application);
        // Either code means no profile is bound to this executable.
        if (status is NVAPI_EXECUTABLE_NOT_FOUND or NVAPI_PROFILE_NOT_FOUND) return null;
        Check(status, "NvAPI_DRS_FindApplicationByName");
        return profile;
    }

    private static unsafe uint? Get(nint session, nint profile, uint settingId)
    {
        // Version has to be set or the call rejects the struct.
        var setting = new NvdrsSetting { Version = NvdrsSetting.VER };
        int status = s_getSetting(session, profile, settingId, &setting);
        // Not set at this level, so the result is null rather than an error.
        if (status == NVAPI_SETTING_NOT_FOUND) return null;
        Check(status, "NvAPI_DRS_GetSetting");
        return setting.U32CurrentValue;
    }

    private static unsafe bool Set(nint session, nint profile, uint settingId, uint value)
    {
        var setting = new NvdrsSetting
        {
            Version = NvdrsSetting.VER,
            SettingId = settingId,
            SettingType = NVDRS_DWORD_TYPE,
            U32CurrentValue = value,
        };
        Check(s_setSetting(session, profile, &setting), "NvAPI_DRS_SetSetting");
        // Saved right after the write, because the session is destroyed without saving when the
        // call returns.
        Check(s_saveSettings(session), "NvAPI_DRS_SaveSettings");
        return true;
    }

    private static unsafe void Restore(nint session, nint profile, uint settingId)
    {
        int status = s_restoreDefault(session, profile, settingId);
        // A setting never set at this level already reads as the default.
        if (status == NVAPI_SETTING_NOT_FOUND) return;
        Check(status, "NvAPI_DRS_RestoreProfileDefaultSetting");
        Check(s_saveSettings(session), "NvAPI_DRS_SaveSettings");
    }

    /// <summary>NvAPI strings are fixed UTF-16 buffers, NUL-terminated.</summary>
    private static unsafe void Copy(string value, ushort* buffer)
    {
        // Longer names are cut so the NUL still fits. A 3000-character name keeps 2047 characters,
        // and buffer[2047] = 0.
        var length = Math.Min(value.Length, UNICODE_STRING_MAX - 1);
        for (var i = 0; i < length; i++) buffer[i] = value[i];
        buffer[length] = 0;
    }
}
