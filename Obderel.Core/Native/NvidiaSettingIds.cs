/*
 * Constant table of NVIDIA driver setting IDs, each followed by the values that setting takes.
 * Everything is a uint, so the constants fit directly into the uint settingId and value parameters
 * of INvidiaDriver.
 */
namespace Obderel.Core.Native;

// Hex DWORD IDs and legal values for the NVIDIA setting pack.
public static class NvidiaSettingIds
{
    /// <summary>
    /// Driver profile name, suited to the string profile parameter of INvidiaDriver's profile
    /// methods.
    /// </summary>
    public const string FortniteProfile = "Fortnite";

    public const uint AUTO_LODBIASADJUST_ID = 0x0063_8E8F;
    public const uint AUTO_LODBIASADJUST_OFF = 0;
    public const uint AUTO_LODBIASADJUST_ON = 1;

    public const uint LODBIASADJUST_ID = 0x0073_8E8F;
    /// <summary>
    /// Read as a signed 32-bit value, 0xFFFFFF80 is -128, so the range stored in this uint runs
    /// from -128 to 128 (0x80).
    /// </summary>
    public const uint LODBIASADJUST_MIN = 0xFFFF_FF80;
    public const uint LODBIASADJUST_MAX = 0x0000_0080;
    public const uint LODBIASADJUST_DEFAULT = 0;

    /// <summary>
    /// Only the ID is defined, with no values.
    /// </summary>
    public const uint OGL_LODBIAS_UNDOCUMENTED_ID = 0x2040_3F79;

    public const uint AA_MODE_REPLAY_ID = 0x10D4_8A85;
    public const uint AA_MODE_REPLAY_MODE_OFF = 0;
    public const uint AA_MODE_REPLAY_MODE_ALL = 0x0000_0008;

    public const uint QUALITY_ENHANCEMENTS_ID = 0x00CE_2691;
    /// <summary>
    /// Read as signed, 0xFFFFFFF6 is -10, so the four levels step by 10: -10, 0, 10, 20.
    /// </summary>
    public const uint QUALITY_ENHANCEMENTS_HIGHQUALITY = 0xFFFF_FFF6;
    public const uint QUALITY_ENHANCEMENTS_QUALITY = 0x0000_0000;
    public const uint QUALITY_ENHANCEMENTS_PERFORMANCE = 0x0000_000A;
    public const uint QUALITY_ENHANCEMENTS_HIGHPERFORMANCE = 0x0000_0014;

    public const uint PREFERRED_PSTATE_ID = 0x1057_EB71;
    public const uint PREFERRED_PSTATE_ADAPTIVE = 0;
    public const uint PREFERRED_PSTATE_PREFER_MAX = 1;
    public const uint PREFERRED_PSTATE_OPTIMAL_POWER = 5;

    public const uint PRERENDERLIMIT_ID = 0x007B_A09E;
    public const uint PRERENDERLIMIT_APP_CONTROLLED = 0;
    public const uint PRERENDERLIMIT_ON = 1;

    public const uint SHADER_CACHE_ID = 0x0019_8FFF;
    public const uint SHADER_CACHE_ON = 1;

    public const uint SHADER_DISK_CACHE_MAX_SIZE_ID = 0x00AC_8497;
    /// <summary>
    /// uint.MaxValue, which every bit set.
    /// </summary>
    public const uint SHADER_DISK_CACHE_MAX_SIZE_UNLIMITED = 0xFFFF_FFFF;

    public const uint REBAR_FEATURE_ID = 0x000F_00BA;
    public const uint REBAR_FEATURE_ON = 1;
    public const uint REBAR_OPTIONS_ID = 0x000F_00BB;
    /// <summary>
    /// The option and size-limit IDs have no value constants here.
    /// </summary>
    public const uint REBAR_SIZE_LIMIT_ID = 0x000F_00BE;

    public const uint FRAMERATELIMITER_ID = 0x1083_5002;
    public const uint FRAMERATELIMITER_OFF = 0;
    /// <summary>
    /// 0x3FF is 1023, the top of the limiter's range, while 0 turns it off.
    /// </summary>
    public const uint FRAMERATELIMITER_MAX = 0x0000_03FF;
}
