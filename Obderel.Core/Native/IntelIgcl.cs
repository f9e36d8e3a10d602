using System.Runtime.InteropServices;

namespace Obderel.Core.Native
{
    // Direct P/Invoke over igcl_api.dll, the Intel Graphics Control Library shipped with the driver.
    // If the DLL or its API is unavailable, IsAvailable is false and every call no-ops.
    public static partial class IntelIgcl
    {
        private const int CTL_RESULT_SUCCESS = 0; // ctl_api.h

        private const uint CTL_IMPL_VERSION = 0x00010001;

        public const uint CTL_VALUE_TYPE_BOOL = 0;
        public const uint CTL_VALUE_TYPE_FLOAT = 1;
        public const uint CTL_VALUE_TYPE_INT32 = 2;
        public const uint CTL_VALUE_TYPE_UINT32 = 3;
        public const uint CTL_VALUE_TYPE_ENUM = 4;

        /// <summary>true if igcl_api.dll loaded and initialized.</summary>
        public static bool IsAvailable
        {
            get
            {
                // Initialization runs under the lock, so concurrent first calls cannot load the
                // library twice.
                lock (s_lock)
                {
                    EnsureInitialized();
                    return s_available;
                }
            }
        }

        public const uint CTL_3D_FEATURE_FRAME_LIMIT = 2;
        public const uint CTL_3D_FEATURE_TEXTURE_FILTERING_QUALITY = 5;
        public const uint CTL_3D_FEATURE_LOW_LATENCY = 0x10;

        public const uint CTL_3D_LOW_LATENCY_TURN_OFF = 0;
        public const uint CTL_3D_LOW_LATENCY_TURN_ON = 1;
        public const uint CTL_3D_LOW_LATENCY_TURN_ON_BOOST = 2;

        public const uint CTL_3D_TEXTURE_FILTERING_PERFORMANCE = 0;
        public const uint CTL_3D_TEXTURE_FILTERING_BALANCED = 1;
        public const uint CTL_3D_TEXTURE_FILTERING_QUALITY = 2;

        /// <summary>Reads a global 3D feature value; null when the library is unavailable or the read fails.</summary>
        public static unsafe uint? GetGlobal3DFeature(uint feature, uint valueType)
        {
            lock (s_lock)
            {
                EnsureInitialized();
                if (!s_available)
                    return null;

                // The buffer is GETSET_SIZE bytes, laid out by the GETSET_OFF_* offsets below.
                byte* buf = stackalloc byte[GETSET_SIZE];
                if (!TryGetSet(buf, feature, valueType, bSet: false, value: 0))
                    return null;
                // ReadValue reads the union using the caller's valueType, so the type passed must
                // match the feature's type.
                return ReadValue(buf, valueType);
            }
        }

        // Value union at GETSET_OFF_VALUE: enums are a 32-bit int; everything else is a bool byte
        // followed by the 32-bit value four bytes later.
        private static unsafe void WriteValue(byte* buf, uint valueType, uint value)
        {
            byte* p = buf + GETSET_OFF_VALUE;
            if (valueType == CTL_VALUE_TYPE_ENUM)
                *(int*)p = (int)value;
            else
            {
                *p = (byte)(value != 0 ? 1 : 0);
                *(int*)(p + 4) = (int)value;
            }
        }

        private static unsafe uint ReadValue(byte* buf, uint valueType)
        {
            byte* p = buf + GETSET_OFF_VALUE;
            if (valueType == CTL_VALUE_TYPE_ENUM)
                return *(uint*)p;
            // A false bool byte reads as 0 whatever the 32-bit field holds.
            return *p != 0 ? *(uint*)(p + 4) : 0;
        }

        private static readonly object s_lock = new();

        /// <summary>
        /// Records that loading was tried, so a failed load is not retried on every call.
        /// </summary>
        private static bool s_initAttempted;
        private static bool s_available;
        private static IntPtr s_api;
        private static IntPtr s_device;

        private static unsafe delegate* unmanaged[Cdecl]<byte*, IntPtr*, int> s_init;
        private static unsafe delegate* unmanaged[Cdecl]<IntPtr, uint*, IntPtr*, int> s_enumerateDevices;
        private static unsafe delegate* unmanaged[Cdecl]<IntPtr, byte*, int> s_getSet3DFeature;

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, [MarshalAs(UnmanagedType.LPStr)] string name);

        /// <summary>
        /// These offsets must match the native get/set structure exactly; a wrong value corrupts
        /// the call.
        /// </summary>
        private const int GETSET_SIZE = 56;
        private const int GETSET_OFF_FEATURE = 8;
        private const int GETSET_OFF_APPNAME = 16;
        private const int GETSET_OFF_APPLEN = 24;
        private const int GETSET_OFF_BSET = 25;
        private const int GETSET_OFF_VALUETYPE = 28;
        private const int GETSET_OFF_VALUE = 32;

        private const int INIT_SIZE = 36;
    }
}
