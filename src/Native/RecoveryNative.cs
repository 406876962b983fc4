/*
 * Declares P/Invoke bindings to libirecovery for devices in recovery, DFU and related low-level
 * modes. These cover event subscription, opening a client by ECID, environment variables,
 * commands, file upload, reboot, and device-info and device-table lookups. It also maps native
 * mode codes to IosMode and error codes to short English names. Clients opened with
 * irecv_open_with_ecid or irecv_open_with_ecid_and_attempts are released with irecv_close.
 */
using System;
using System.Runtime.InteropServices;

namespace IosDeviceKit.Native;

internal static class RecoveryNative
{
    private const string Dll = "libirecovery-1.0.dll";

    /// <summary>
    /// Bit flags for irecv_send_file's options argument; they can be combined with |, and NONE (0)
    /// sets no flag.
    /// </summary>
    internal const uint IRECV_SEND_OPT_NONE = 0;
    internal const uint IRECV_SEND_OPT_DFU_NOTIFY_FINISH = 1;
    internal const uint IRECV_SEND_OPT_DFU_FORCE_ZLP = 1 << 1;
    internal const uint IRECV_SEND_OPT_DFU_SMALL_PKT = 1 << 2;

    /// <summary>
    /// Native mode codes compared against the int from irecv_get_mode or DeviceEvent.Mode.
    /// ModeToIosMode maps all four Recovery values to the same IosMode.Recovery.
    /// </summary>
    internal enum Mode
    {
        Recovery1 = 0x1280,
        Recovery2 = 0x1281,
        Recovery3 = 0x1282,
        Recovery4 = 0x1283,
        Wtf = 0x1222,
        Dfu = 0x1227,
        PortDfu = 0xF00C
    }

    internal enum DeviceEventType
    {
        Add = 1,
        Remove = 2
    }

    /// <summary>
    /// Mode is a plain int, so codes outside the Mode enum still reach ModeToIosMode and come back
    /// as Unknown. DeviceInfo points to a native DeviceInfo record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DeviceEvent
    {
        public DeviceEventType EventType;
        public int Mode;
        public IntPtr DeviceInfo;
    }

    /// <summary>
    /// The field order and sizes must match the native table entry exactly, because
    /// AppleDeviceDatabase reads DisplayName through PtrToStructure. Reordering the fields would
    /// read the wrong memory.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DatabaseDevice
    {
        public IntPtr ProductType;
        public IntPtr HardwareModel;
        public uint BoardId;
        public uint ChipId;
        public IntPtr DisplayName;
    }

    /// <summary>
    /// The layout must match the native record field for field. Each nonce pointer is paired with
    /// the size field that follows it, and Ecid is the value irecv_open_with_ecid expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct DeviceInfo
    {
        public uint Cpid;
        public uint Cprv;
        public uint Cpfm;
        public uint Scep;
        public uint Bdid;
        public ulong Ecid;
        public uint Ibfl;
        public IntPtr Srnm;
        public IntPtr Imei;
        public IntPtr Srtg;
        public IntPtr SerialString;
        public IntPtr ApNonce;
        public uint ApNonceSize;
        public IntPtr SepNonce;
        public uint SepNonceSize;
        public ushort Pid;
        public uint Flags;
    }

    /// <summary>
    /// As with the mobile callback, the delegate passed to irecv_device_event_subscribe must stay
    /// referenced until irecv_device_event_unsubscribe.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    internal delegate void DeviceEventCallback(IntPtr eventPointer, IntPtr userData);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int irecv_device_event_subscribe(out IntPtr context, DeviceEventCallback callback, IntPtr userData);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int irecv_device_event_unsubscribe(IntPtr context);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int irecv_open_with_ecid(out IntPtr client, ulong ecid);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int irecv_open_with_ecid_and_attempts(out IntPtr client, ulong ecid, int attempts);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int irecv_close(IntPtr client);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
    internal static extern int irecv_setenv(IntPtr client, string variable, string value);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int irecv_saveenv(IntPtr client);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int irecv_reboot(IntPtr client);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int irecv_get_mode(IntPtr client, out int mode);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern IntPtr irecv_get_device_info(IntPtr client);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, ExactSpelling = true)]
    internal static extern int irecv_devices_get_device_by_client(IntPtr client, out IntPtr device);

    /// <summary>
    /// These three imports omit ExactSpelling, so on Windows the runtime may also look for an entry
    /// point with an "A" suffix when the exact name is not found.
    /// </summary>
    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    internal static extern int irecv_send_file(IntPtr client, string filename, uint options);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    internal static extern int irecv_send_command(IntPtr client, string command);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
    internal static extern int irecv_send_command_breq(IntPtr client, string command, byte bRequest);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
    internal static extern int irecv_getenv(IntPtr client, string variable, out IntPtr value);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, ExactSpelling = true)]
    internal static extern int irecv_devices_get_device_by_product_type(string productType, out IntPtr device);

    /// <summary>
    /// Works by direct comparison: 0x1281 gives Recovery, 0x1227 gives Dfu, and any unlisted value
    /// such as 0 gives Unknown.
    /// </summary>
    internal static IosMode ModeToIosMode(int mode)
    {
        return mode switch
        {
            (int)Mode.Recovery1 or (int)Mode.Recovery2 or (int)Mode.Recovery3 or (int)Mode.Recovery4 => IosMode.Recovery,
            (int)Mode.Dfu => IosMode.Dfu,
            (int)Mode.Wtf => IosMode.Wtf,
            (int)Mode.PortDfu => IosMode.PortDfu,
            _ => IosMode.Unknown
        };
    }

    /// <summary>
    /// Translates a libirecovery return code for messages. Codes outside the table fall through to
    /// the default, so -12 yields "Error -12".
    /// </summary>
    internal static string ErrorName(int error)
    {
        return error switch
        {
            0 => "Success",
            -255 => "Unknown error",
            -254 => "Unsupported",
            -1 => "No device",
            -2 => "Out of memory",
            -3 => "Unable to connect",
            -4 => "Invalid input",
            -5 => "File not found",
            -6 => "USB upload error",
            -7 => "USB status error",
            -8 => "USB interface error",
            -9 => "USB configuration error",
            -10 => "Pipe error",
            -11 => "Timeout",
            _ => "Error " + error
        };
    }
}
