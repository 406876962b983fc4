/*
 * Declares P/Invoke bindings to libimobiledevice for watching attach and detach events, listing
 * and opening devices, and talking to the lockdown service. The functions report an int status,
 * and handles come back through out parameters. Each handle must be released with its matching
 * call: idevice_device_list_free, idevice_free or lockdownd_client_free.
 */
using System;
using System.Runtime.InteropServices;

namespace IosDeviceKit.Native;

internal static class MobileNative
{
    private const string Dll = "libimobiledevice-1.0.dll";

    internal enum DeviceEventType
    {
        Add = 1,
        Remove = 2,
        Paired = 3
    }

    internal enum ConnectionType
    {
        Usbmuxd = 1,
        Network = 2
    }

    /// <summary>
    /// Bits start at 1 &lt;&lt; 1, so LookupUsbmux | LookupNetwork has the value 6.
    /// </summary>
    [Flags]
    internal enum DeviceOptions
    {
        LookupUsbmux = 1 << 1,
        LookupNetwork = 1 << 2,
        PreferNetwork = 1 << 3
    }

    /// <summary>
    /// Sequential layout mirrors the native event so it can be read from eventPointer with
    /// Marshal.PtrToStructure. Udid points to a native string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DeviceEvent
    {
        public DeviceEventType EventType;
        public IntPtr Udid;
        public ConnectionType ConnectionType;
    }

    /// <summary>
    /// The delegate instance passed to idevice_events_subscribe must stay referenced until
    /// unsubscribe, or the garbage collector may free it while native code still calls it.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void DeviceEventCallback(IntPtr eventPointer, IntPtr userData);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int idevice_events_subscribe(out IntPtr context, DeviceEventCallback callback, IntPtr userData);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int idevice_events_unsubscribe(IntPtr context);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int idevice_get_device_list(out IntPtr devices, out int count);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int idevice_device_list_free(IntPtr devices);

    /// <summary>
    /// CharSet.Ansi marshals the udid and label strings as narrow native strings.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
    internal static extern int idevice_new_with_options(out IntPtr device, string udid, DeviceOptions options);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int idevice_free(IntPtr device);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
    internal static extern int lockdownd_client_new_with_handshake(IntPtr device, out IntPtr client, string label);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int lockdownd_client_free(IntPtr client);

    /// <summary>
    /// The out value is a native plist node, which can be turned into text with
    /// PlistNative.plist_to_xml and released with plist_free.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
    internal static extern int lockdownd_get_value(IntPtr client, string domain, string key, out IntPtr value);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int lockdownd_enter_recovery(IntPtr client);
}
