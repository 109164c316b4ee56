using System;
using System.Runtime.InteropServices;

namespace VelriVo.openMethods
{
    /// <summary>
    /// These values match the native ASSOC_FILTER values used when enumerating association
    /// handlers.
    /// </summary>
    public enum ASSOC_FILTER
    {   // Summary:
        //     No filtering is applied.
        ASSOC_FILTER_NONE = 0,
        //
        // Summary:
        //     Exclude all applications that are not listed as recommended applications.
        ASSOC_FILTER_RECOMMENDED = 1,
    }

    /// <summary>
    /// StdCall must match the native callee, and pArrayAssocHandlers needs at least size slots.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate int FuncNext(IntPtr pEnumAssocHandlers, int size, IntPtr[] pArrayAssocHandlers, out int num);
}
