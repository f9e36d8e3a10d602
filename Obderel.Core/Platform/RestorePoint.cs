using System;
using System.Management;
using System.Threading.Tasks;

namespace Obderel.Core.Platform
{
    // The WMI provider '\\.\root\default' → SystemRestore exposes CreateRestorePoint. Returns false
    // when WMI refuses the call or the caller lacks the right; the caller decides whether that
    // aborts or continues.
    public static class RestorePoint
    {
        public static Task<bool> TryCreateAsync(string description)
        {
            // WMI calls block, so the work runs on the thread pool to keep the caller's thread
            // free.
            return Task.Run(Create);

            bool Create()
            {
                try
                {
                    using ManagementClass ns = new ManagementClass("\\\\.\\root\\default", "SystemRestore", null);
                    using ManagementBaseObject inParams = ns.GetMethodParameters("CreateRestorePoint");
                    inParams["Description"] = description;
                    inParams["RestorePointType"] = 12; // MODIFY_SETTINGS
                    inParams["EventType"] = 100;       // BEGIN_SYSTEM_CHANGE
                    using ManagementBaseObject? result = ns.InvokeMethod("CreateRestorePoint", inParams, null);
                    // A ReturnValue of zero is success; any other code reports false rather than
                    // throwing.
                    return Convert.ToUInt32(result["ReturnValue"]) == 0;
                }
                catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException
                    or System.Runtime.InteropServices.COMException)
                {
                    // Only WMI, access and COM failures turn into false; any other exception still
                    // propagates to the caller.
                    return false;
                }
            }
        }
    }
}
