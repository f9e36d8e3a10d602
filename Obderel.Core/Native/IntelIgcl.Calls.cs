using System.Runtime.InteropServices;

namespace Obderel.Core.Native
{
    // Loading and the get/set call: igcl_api.dll is loaded once, initialized, and the first
    // graphics device it enumerates is the one whose global 3D features are read and written.
    public static partial class IntelIgcl
    {
        /// <summary>Writes a global 3D feature value; false when the library is unavailable or the write fails.</summary>
        public static unsafe bool SetGlobal3DFeature(uint feature, uint valueType, uint value)
        {
            lock (s_lock)
            {
                EnsureInitialized();
                if (!s_available)
                    return false;

                byte* buf = stackalloc byte[GETSET_SIZE];
                return TryGetSet(buf, feature, valueType, bSet: true, value: value);
            }
        }

        private static unsafe void EnsureInitialized()
        {
            if (s_initAttempted)
                return;
            s_initAttempted = true;

            // Without the driver's library nothing is loaded and IsAvailable stays false.
            if (!NativeLibrary.TryLoad("igcl_api.dll", out IntPtr library))
                return;
            IntPtr init = GetProcAddress(library, "ctlInit");
            IntPtr enumerate = GetProcAddress(library, "ctlEnumerateDevices");
            IntPtr getSet = GetProcAddress(library, "ctlGetSet3DFeature");
            if (init == IntPtr.Zero || enumerate == IntPtr.Zero || getSet == IntPtr.Zero)
                return;
            s_init = (delegate* unmanaged[Cdecl]<byte*, IntPtr*, int>)init;
            s_enumerateDevices = (delegate* unmanaged[Cdecl]<IntPtr, uint*, IntPtr*, int>)enumerate;
            s_getSet3DFeature = (delegate* unmanaged[Cdecl]<IntPtr, byte*, int>)getSet;

            // ctl_init_args_t: Size, Version, AppVersion, flags, then the supported version and
            // the application id, which the library fills in.
            byte* args = stackalloc byte[INIT_SIZE];
            new Span<byte>(args, INIT_SIZE).Clear();
            *(uint*)args = INIT_SIZE;
            *(uint*)(args + 8) = CTL_IMPL_VERSION;
            IntPtr api;
            if (s_init(args, &api) != CTL_RESULT_SUCCESS)
                return;
            s_api = api;

            uint count = 0;
            if (s_enumerateDevices(s_api, &count, null) != CTL_RESULT_SUCCESS || count == 0)
                return;
            IntPtr* devices = stackalloc IntPtr[(int)count];
            if (s_enumerateDevices(s_api, &count, devices) != CTL_RESULT_SUCCESS || count == 0)
                return;
            s_device = devices[0];
            s_available = true;
        }

        // One ctl_3d_feature_getset_t for the global (no application) value of a feature.
        private static unsafe bool TryGetSet(byte* buf, uint feature, uint valueType, bool bSet, uint value)
        {
            new Span<byte>(buf, GETSET_SIZE).Clear();
            *(uint*)buf = GETSET_SIZE;
            *(uint*)(buf + GETSET_OFF_FEATURE) = feature;
            *(IntPtr*)(buf + GETSET_OFF_APPNAME) = IntPtr.Zero;
            buf[GETSET_OFF_APPLEN] = 0;
            buf[GETSET_OFF_BSET] = (byte)(bSet ? 1 : 0);
            *(uint*)(buf + GETSET_OFF_VALUETYPE) = valueType;
            if (bSet)
                WriteValue(buf, valueType, value);
            return s_getSet3DFeature(s_device, buf) == CTL_RESULT_SUCCESS;
        }
    }
}
