/*
 * Binds the libplist calls needed to turn a native plist node into XML text. The buffer from
 * plist_to_xml is released with plist_mem_free, and the node itself with plist_free.
 */
using System;
using System.Runtime.InteropServices;

namespace IosDeviceKit.Native;

internal static class PlistNative
{
    private const string Dll = "libplist-2.0.dll";

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern void plist_to_xml(IntPtr plist, out IntPtr xml, out uint length);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern void plist_free(IntPtr plist);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern void plist_mem_free(IntPtr pointer);
}
