/*
 * Forwards every INvidiaDriver member to the matching static NvidiaDrs call, so driver settings
 * can be read, written or reset at three scopes: global, a named profile, or a single executable.
 * The class keeps no state of its own.
 */
using Obderel.Core.Native;

namespace Obderel.Core.Platform;

/// <summary>INvidiaDriver over the NVIDIA driver settings API.</summary>
public sealed class NvidiaDriver : INvidiaDriver
{
    public bool IsAvailable => NvidiaDrs.IsAvailable;

    public uint? GetGlobal(uint settingId) => NvidiaDrs.GetGlobalDword(settingId);

    public void SetGlobal(uint settingId, uint value) => NvidiaDrs.SetGlobalDword(settingId, value);

    public void RestoreGlobalDefault(uint settingId) => NvidiaDrs.RestoreGlobalDefault(settingId);

    public uint? GetProfile(string profile, uint settingId) => NvidiaDrs.GetProfileDword(profile, settingId);

    public void SetProfile(string profile, uint settingId, uint value) => NvidiaDrs.SetProfileDword(profile, settingId, value);

    public void RestoreProfileDefault(string profile, uint settingId) => NvidiaDrs.RestoreProfileDefault(profile, settingId);

    public uint? GetApp(string exe, uint settingId) => NvidiaDrs.GetAppDword(exe, settingId);

    /// <summary>
    /// Only the per-executable setter reports a result, passing on NvidiaDrs's bool; the global and
    /// profile setters return nothing.
    /// </summary>
    public bool SetApp(string exe, uint settingId, uint value) => NvidiaDrs.SetAppDword(exe, settingId, value);

    public void RestoreAppDefault(string exe, uint settingId) => NvidiaDrs.RestoreAppDefault(exe, settingId);
}
