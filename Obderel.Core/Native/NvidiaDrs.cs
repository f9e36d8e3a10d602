/*
 * Reaches NVIDIA's driver settings (DRS) API through unmanaged cdecl function pointers and reports
 * every non-OK NvAPI_Status as an NvidiaDrsException that carries the code, the failing function
 * and a readable status name. Initialization state is shared statically. s_initStatus starts as
 * library-not-found and s_initFunction names the DLL load, so until initialization succeeds,
 * ThrowIfUnavailable reports that load as the failure. IsAvailable runs EnsureInitialized under
 * s_lock, while ThrowIfUnavailable takes no lock of its own. NvdrsSetting mirrors the native
 * setting record byte for byte, declaring only the fields read or written here.
 */
using System.Runtime.InteropServices;

namespace Obderel.Core.Native;

/// <summary>
/// The message is built once at construction. For example, status -160 from "NvAPI_DRS_GetSetting"
/// becomes "NvAPI_DRS_GetSetting failed with NvAPI_Status -160 (NVAPI_SETTING_NOT_FOUND)."
/// </summary>
public sealed class NvidiaDrsException(int status, string function) : Exception($"{function} failed with NvAPI_Status {status} ({StatusName(status)}).")
{
    public int Status { get; } = status;
    public string Function { get; } = function;

    /// <summary>
    /// Codes that have a named constant in NvidiaDrs use it, the rest are literals, and any code
    /// not listed maps to "unknown".
    /// </summary>
    private static string StatusName(int status) => status switch
    {
        NvidiaDrs.NVAPI_OK => "NVAPI_OK",
        NvidiaDrs.NVAPI_ERROR => "NVAPI_ERROR",
        NvidiaDrs.NVAPI_LIBRARY_NOT_FOUND => "NVAPI_LIBRARY_NOT_FOUND",
        NvidiaDrs.NVAPI_NO_IMPLEMENTATION => "NVAPI_NO_IMPLEMENTATION",
        -4 => "NVAPI_API_NOT_INITIALIZED",
        -5 => "NVAPI_INVALID_ARGUMENT",
        -6 => "NVAPI_NVIDIA_DEVICE_NOT_FOUND",
        -9 => "NVAPI_INCOMPATIBLE_STRUCT_VERSION",
        -10 => "NVAPI_HANDLE_INVALIDATED",
        -14 => "NVAPI_INVALID_POINTER",
        NvidiaDrs.NVAPI_SETTING_NOT_FOUND => "NVAPI_SETTING_NOT_FOUND",
        -161 => "NVAPI_SETTING_SIZE_TOO_LARGE",
        -162 => "NVAPI_TOO_MANY_SETTINGS_IN_PROFILE",
        NvidiaDrs.NVAPI_PROFILE_NOT_FOUND => "NVAPI_PROFILE_NOT_FOUND",
        -168 => "NVAPI_DATATYPE_MISMATCH",
        -169 => "NVAPI_PROFILE_REMOVED",
        _ => "unknown",
    };
}

public static partial class NvidiaDrs
{
    /// <summary>
    /// Identifiers named after the NvAPI entry points, each paired with a function-pointer field
    /// below.
    /// </summary>
    private const uint ID_NvAPI_Initialize = 0x0150_E828;
    private const uint ID_NvAPI_DRS_CreateSession = 0x0694_D52E;
    private const uint ID_NvAPI_DRS_DestroySession = 0xDAD9_CFF8;
    private const uint ID_NvAPI_DRS_LoadSettings = 0x375D_BD6B;
    private const uint ID_NvAPI_DRS_SaveSettings = 0xFCBC_7E14;
    private const uint ID_NvAPI_DRS_GetBaseProfile = 0xDA84_66A0;
    private const uint ID_NvAPI_DRS_GetSetting = 0x73BF_8338;
    private const uint ID_NvAPI_DRS_SetSetting = 0x577D_D202;
    private const uint ID_NvAPI_DRS_RestoreProfileDefaultSetting = 0x53F0_381E;
    private const uint ID_NvAPI_DRS_FindProfileByName = 0x7E4A_9A0B;
    private const uint ID_NvAPI_DRS_FindApplicationByName = 0xEEE5_66B2;

    internal const int NVAPI_OK = 0;
    internal const int NVAPI_ERROR = -1;
    internal const int NVAPI_LIBRARY_NOT_FOUND = -2;
    internal const int NVAPI_NO_IMPLEMENTATION = -3;
    internal const int NVAPI_SETTING_NOT_FOUND = -160;
    internal const int NVAPI_PROFILE_NOT_FOUND = -163;

    /// <summary>
    /// Guards the shared initialization state read by IsAvailable.
    /// </summary>
    private static readonly object s_lock = new();
    /// <summary>
    /// Starts as a failure so that nothing reports the API as available before initialization has
    /// set the real status.
    /// </summary>
    private static int s_initStatus = NVAPI_LIBRARY_NOT_FOUND;
    private static string s_initFunction = "LoadLibrary(nvapi64.dll)";
    private static bool s_initAttempted;

    /// <summary>
    /// The nint arguments are opaque handles. Pointer arguments receive results, for example
    /// s_createSession writes the new session handle through its nint*.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint*, int> s_createSession;
    private static unsafe delegate* unmanaged[Cdecl]<nint, int> s_destroySession;
    private static unsafe delegate* unmanaged[Cdecl]<nint, int> s_loadSettings;
    private static unsafe delegate* unmanaged[Cdecl]<nint, int> s_saveSettings;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint*, int> s_getBaseProfile;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint, uint, NvdrsSetting*, int> s_getSetting;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint, NvdrsSetting*, int> s_setSetting;
    private static unsafe delegate* unmanaged[Cdecl]<nint, nint, uint, int> s_restoreDefault;
    /// <summary>
    /// Names are passed as ushort* UTF-16 text. The byte* of s_findApplicationByName points to an
    /// application record of APPLICATION_V1_SIZE bytes.
    /// </summary>
    private static unsafe delegate* unmanaged[Cdecl]<nint, ushort*, nint*, int> s_findProfileByName;
    private static unsafe delegate* unmanaged[Cdecl]<nint, ushort*, nint*, byte*, int> s_findApplicationByName;

    public static bool IsAvailable
    {
        get
        {
            lock (s_lock)
            {
                EnsureInitialized();
                return s_initStatus == NVAPI_OK;
            }
        }
    }

    // Throws with the failing NvAPI_Status name on any non-OK call.
    private static void Check(int status, string function)
    {
        if (status != NVAPI_OK)
        {
            throw new NvidiaDrsException(status, function);
        }
    }

    private static void ThrowIfUnavailable()
    {
        // On failure, the exception names whichever step of initialization failed and its status,
        // not the operation the caller attempted.
        EnsureInitialized();
        if (s_initStatus != NVAPI_OK)
        {
            throw new NvidiaDrsException(s_initStatus, s_initFunction);
        }
    }

    /// <summary>
    /// The explicit size lets native code write the whole record into this struct. Each value slot
    /// spans 4100 bytes: 4120 to 8220 for the predefined value and 8220 to 12320 for the current
    /// one, and 12320 equals SIZE.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = SIZE)]
    private struct NvdrsSetting
    {
        public const int SIZE = 12320;
        /// <summary>
        /// Equals SIZE | (1 &lt;&lt; 16): 12320 + 65536 = 77856, which puts the struct size in the
        /// low 16 bits and version 1 above them.
        /// </summary>
        public const uint VER = 77856;

        [FieldOffset(0)] public uint Version;
        [FieldOffset(4100)] public uint SettingId;
        [FieldOffset(4104)] public uint SettingType;
        [FieldOffset(4108)] public uint SettingLocation;
        [FieldOffset(4112)] public uint IsCurrentPredefined;
        [FieldOffset(4116)] public uint IsPredefinedValid;
        [FieldOffset(4120)] public uint U32PredefinedValue;
        [FieldOffset(8220)] public uint U32CurrentValue;
    }

    private const int APPLICATION_V1_SIZE = 12296;
    /// <summary>
    /// Built the same way as NvdrsSetting.VER: 12296 + 65536 = 77832.
    /// </summary>
    private const uint APPLICATION_V1_VERSION = 77832;
    /// <summary>
    /// SettingType value for a 32-bit setting, matching the U32 value fields of NvdrsSetting.
    /// </summary>
    private const uint NVDRS_DWORD_TYPE = 0;
}
