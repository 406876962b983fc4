/*
 * Defines the kit's exception types and its flat device record, points the process's native
 * library search path at a chosen directory, and reads device details either from a normally
 * booted device or from a device reached through the recovery library. NativeRuntime.Configure has
 * to succeed before the readers run, because EnsureConfigured throws until DirectoryPath is set,
 * and DLL imports are bound on their first call. NormalReader opens a device by UDID over usbmux
 * and starts a lockdown session. It pulls values as plists, turns them into XML and flattens them
 * into dictionaries, then fills an IosDevice. RecoveryReader opens a client by ECID while holding
 * a lock, copies the native device-info struct and fills the recovery-side fields. Many missing
 * values are stored as the text "N/A", and IosDevice.ToString skips those.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace IosDeviceKit
{
    /// <summary>
    /// Base type for errors raised by the kit. NativeRuntime and both readers throw it directly for
    /// configuration and native-call failures, so catching it covers those paths as well as the two
    /// sealed subtypes.
    /// </summary>
    public class IosException : Exception
    {
        public IosException(string message) : base(message) { }
        public IosException(string message, Exception innerException) : base(message, innerException) { }
    }

    /// <summary>
    /// Separate sealed subtype, so a catch clause can single out this case while still catching it
    /// as an IosException.
    /// </summary>
    public sealed class IosTrustDeniedException : IosException
    {
        public IosTrustDeniedException(string message) : base(message) { }
    }

    /// <summary>
    /// Separate sealed subtype, so callers can tell this case apart from other IosException
    /// failures.
    /// </summary>
    public sealed class IosInfoTimeoutException : IosException
    {
        public IosInfoTimeoutException(string message) : base(message) { }
    }

    /// <summary>
    /// One record type serves every mode, and its setters are internal so only the readers fill it.
    /// NormalReader.TryRead fills the lockdown, disk and battery fields. RecoveryReader fills Ecid,
    /// names, serial, IMEI and the Cpid to IBootVersion block. Fields a reader doesn't set stay
    /// null, while many fields a reader does set hold "N/A" when the device gave nothing.
    /// </summary>
    public sealed class IosDevice
    {
        /// <summary>
        /// NormalReader always sets Normal. RecoveryReader takes the mode from irecv_get_mode, or
        /// Unknown when that call fails.
        /// </summary>
        public IosMode Mode { get; internal set; }
        public IosDeviceStatus Status { get; internal set; }

        /// <summary>
        /// Built as "normal:" plus the UDID, or as the lower-cased mode name plus ":" plus the ECID
        /// hex. For example, a recovery read of ECID 0 gives "recovery:N/A".
        /// </summary>
        public string Id { get; internal set; }
        public string Udid { get; internal set; }
        /// <summary>
        /// Hex text such as "0x00000000000004d2" in both readers. NormalReader leaves it null when
        /// UniqueChipID is missing and keeps the raw text when that text isn't a decimal number.
        /// RecoveryReader uses "N/A" when the ECID is 0.
        /// </summary>
        public string Ecid { get; internal set; }

        public string DeviceName { get; internal set; }
        public string MarketingName { get; internal set; }
        public string ProductName { get; internal set; }
        public string ProductType { get; internal set; }
        public string ProductVersion { get; internal set; }
        public string HumanReadableProductVersion { get; internal set; }
        public string BuildVersion { get; internal set; }
        public string HardwareModel { get; internal set; }
        public string HardwarePlatform { get; internal set; }
        public string ModelNumber { get; internal set; }
        public string SerialNumber { get; internal set; }
        public string RegionInfo { get; internal set; }
        public string ActivationState { get; internal set; }

        public string UniqueChipId { get; internal set; }
        public string UniqueDeviceId { get; internal set; }
        public string DieId { get; internal set; }
        public string ChipId { get; internal set; }
        public string BoardId { get; internal set; }

        public string CpuArchitecture { get; internal set; }
        public string DeviceClass { get; internal set; }
        public string DeviceColor { get; internal set; }

        public string BasebandCertId { get; internal set; }
        public string BasebandChipId { get; internal set; }
        public string BasebandSerialNumber { get; internal set; }
        public string BasebandStatus { get; internal set; }
        public string BasebandVersion { get; internal set; }

        public string Imei { get; internal set; }
        public string Imei2 { get; internal set; }
        public string Iccid { get; internal set; }
        public string Imsi { get; internal set; }
        public string SimStatus { get; internal set; }
        public string SimTrayStatus { get; internal set; }
        public string TelephonyCapability { get; internal set; }

        public string WifiAddress { get; internal set; }
        public string BluetoothAddress { get; internal set; }
        public string EthernetAddress { get; internal set; }

        public string TotalDiskCapacity { get; internal set; }
        public string TotalDataCapacity { get; internal set; }
        public string TotalDataAvailable { get; internal set; }

        public string BatteryCurrentCapacity { get; internal set; }
        public string BatteryIsCharging { get; internal set; }
        public string ExternalConnected { get; internal set; }
        public string FullyCharged { get; internal set; }

        // Recovery info.
        public string Cpid { get; internal set; }
        public string Cprv { get; internal set; }
        public string Bdid { get; internal set; }
        public string Cpfm { get; internal set; }
        public string Scep { get; internal set; }
        public string Ibfl { get; internal set; }
        public string Srtg { get; internal set; }
        public string ApNonce { get; internal set; }
        public string SepNonce { get; internal set; }
        public string Pwnd { get; internal set; }
        public string IBootVersion { get; internal set; }
        /// <summary>
        /// False only from NormalReader.TryReadBasic. Both NormalReader.TryRead and
        /// RecoveryReader.Read set it true, even when Read is called with detailed false.
        /// </summary>
        public bool HasDetailedInfo { get; internal set; }

        /// <summary>
        /// Picks the first usable name from marketing name, device name and product type, then
        /// appends the serial in brackets when there is one. Trace: Mode Normal, MarketingName
        /// "N/A", DeviceName "Phone", SerialNumber "ABC" gives "[Normal] Phone [ABC]". With no
        /// usable name and no serial, it gives "[Normal] Apple device".
        /// </summary>
        public override string ToString()
        {
            string model = FirstUseful(MarketingName, DeviceName, ProductType);
            if (string.IsNullOrWhiteSpace(model) || model == "N/A")
            {
                model = "Apple device";
            }

            string serial = FirstUseful(SerialNumber, null, null);
            return "[" + Mode.ToString() + "] " + model + (string.IsNullOrWhiteSpace(serial) ? string.Empty : " [" + serial + "]");
        }

        /// <summary>
        /// Returns the first argument that is neither blank nor "N/A" in any letter case, and null
        /// if none qualifies. Passing null for the later slots limits the check to fewer values.
        /// </summary>
        private static string FirstUseful(string first, string second, string third)
        {
            if (!string.IsNullOrWhiteSpace(first) && !string.Equals(first, "N/A", StringComparison.OrdinalIgnoreCase)) return first;
            if (!string.IsNullOrWhiteSpace(second) && !string.Equals(second, "N/A", StringComparison.OrdinalIgnoreCase)) return second;
            if (!string.IsNullOrWhiteSpace(third) && !string.Equals(third, "N/A", StringComparison.OrdinalIgnoreCase)) return third;
            return null;
        }
    }

    /// <summary>
    /// Carries one device to event handlers. Device is fixed at construction and may be null if the
    /// caller passes null.
    /// </summary>
    public sealed class IosDeviceEventArgs : EventArgs
    {
        public IosDeviceEventArgs(IosDevice device)
        {
            Device = device;
        }

        public IosDevice Device { get; private set; }
    }
}

namespace IosDeviceKit.Native
{
    /// <summary>
    /// Holds the directory the native libraries are loaded from. SetDllDirectory changes the search
    /// path for the whole process, so DLL imports that first resolve after Configure look in that
    /// directory.
    /// </summary>
    internal static class NativeRuntime
    {
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDllDirectory(string lpPathName);

        internal static string DirectoryPath { get; private set; }
        private static readonly object SyncRoot = new object();

        /// <summary>
        /// Checks the inputs in order: a blank path throws IosException, a missing directory throws
        /// DirectoryNotFoundException, and a missing library throws FileNotFoundException. Only
        /// then does it set the search path. A relative path is resolved against the current
        /// directory by Path.GetFullPath before any check.
        /// </summary>
        internal static void Configure(string nativeDirectory)
        {
            if (string.IsNullOrWhiteSpace(nativeDirectory))
            {
                throw new IosException("iOS native directory chưa được cấu hình.");
            }

            string fullPath = Path.GetFullPath(nativeDirectory);
            if (!Directory.Exists(fullPath))
            {
                throw new DirectoryNotFoundException("Không tìm thấy iOS native directory: " + fullPath);
            }

            // Only whether these files exist is checked. A file that is present but can't be
            // loaded shows up at the first call into it, not here.
            string[] required = new[] { "libimobiledevice-1.0.dll", "libplist-2.0.dll", "libirecovery-1.0.dll" };
            foreach (string file in required)
            {
                string fullFile = Path.Combine(fullPath, file);
                if (!File.Exists(fullFile))
                {
                    throw new FileNotFoundException("Thiếu iOS native DLL: " + fullFile, fullFile);
                }
            }

            // The lock makes concurrent Configure calls set the process search path and
            // DirectoryPath together. DirectoryPath changes only after SetDllDirectory succeeds,
            // so a failed call leaves the previous state in place. A later successful call
            // replaces the directory.
            lock (SyncRoot)
            {
                if (!SetDllDirectory(fullPath))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "SetDllDirectory failed: " + fullPath);
                }

                DirectoryPath = fullPath;
            }
        }

        /// <summary>
        /// Guard for entry points that use the native libraries. It passes once any Configure call
        /// has succeeded and throws IosException otherwise. It reads DirectoryPath without taking
        /// SyncRoot.
        /// </summary>
        internal static void EnsureConfigured()
        {
            if (string.IsNullOrWhiteSpace(DirectoryPath))
            {
                throw new IosException("Chưa gọi Ios.Initialize(iosDir).");
            }
        }
    }
}

namespace IosDeviceKit.Readers
{
    /// <summary>
    /// Result of a normal-mode read: either a device, or a failure carrying the native error code.
    /// It is built only through Ok and Fail. A failure can carry NativeError 0 when a native call
    /// returned 0 but gave back a null handle.
    /// </summary>
    internal sealed class NormalReadResult
    {
        internal bool Success { get; private set; }
        internal int NativeError { get; private set; }
        internal IosDevice Device { get; private set; }

        internal static NormalReadResult Ok(IosDevice device)
        {
            return new NormalReadResult { Success = true, Device = device };
        }

        internal static NormalReadResult Fail(int error)
        {
            return new NormalReadResult { Success = false, NativeError = error };
        }
    }

    /// <summary>
    /// Reads a normally booted device by UDID through usbmux and a lockdown session. Native handles
    /// are freed in finally blocks, in reverse order of acquisition.
    /// </summary>
    internal static class NormalReader
    {
        /// <summary>
        /// Light read that issues only two single-key lockdown queries, ProductType and
        /// SerialNumber; either comes back as "N/A" when the device doesn't return it. DeviceName
        /// falls back to "Apple device" when no marketing name is found. Connection or handshake
        /// errors return Fail. Malformed XML from ReadSingleValue throws out of this method after
        /// cleanup.
        /// </summary>
        internal static NormalReadResult TryReadBasic(string udid)
        {
            IntPtr device = IntPtr.Zero;
            IntPtr lockdown = IntPtr.Zero;
            try
            {
                // The LookupUsbmux option limits the device lookup to usbmux. A non-zero code or a
                // null handle ends the read with that code.
                int err = Native.MobileNative.idevice_new_with_options(out device, udid, Native.MobileNative.DeviceOptions.LookupUsbmux);
                if (err != 0 || device == IntPtr.Zero) return NormalReadResult.Fail(err);

                err = Native.MobileNative.lockdownd_client_new_with_handshake(device, out lockdown, "IosDeviceKit.Basic");
                if (err != 0 || lockdown == IntPtr.Zero) return NormalReadResult.Fail(err);

                string productType = ReadSingleValue(lockdown, "ProductType");
                string serialNumber = ReadSingleValue(lockdown, "SerialNumber");
                string marketingName = Internal.AppleDeviceDatabase.GetMarketingName(productType);

                return NormalReadResult.Ok(new IosDevice
                {
                    Id = "normal:" + udid,
                    Mode = IosMode.Normal,
                    Status = IosDeviceStatus.Trusted,
                    Udid = udid,
                    ProductType = productType,
                    SerialNumber = serialNumber,
                    MarketingName = marketingName,
                    DeviceName = !string.IsNullOrWhiteSpace(marketingName) ? marketingName : "Apple device",
                    HasDetailedInfo = false
                });
            }
            finally
            {
                // The lockdown client is freed before the device it was created on. Exceptions
                // from the free calls are swallowed, so cleanup can't replace the return value or
                // an exception already in flight.
                if (lockdown != IntPtr.Zero) try { Native.MobileNative.lockdownd_client_free(lockdown); } catch { }
                if (device != IntPtr.Zero) try { Native.MobileNative.idevice_free(device); } catch { }
            }
        }

        /// <summary>
        /// Full read in three steps: one lockdown query with no domain and no key for the root
        /// dictionary, then the disk-usage domain, then the battery domain. The root is serialized
        /// to XML and flattened by PlistParser. Connection and handshake failures return Fail, but
        /// an empty XML conversion throws IosException. Domain failures only yield empty
        /// dictionaries.
        /// </summary>
        internal static NormalReadResult TryRead(string udid)
        {
            IntPtr device = IntPtr.Zero;
            IntPtr lockdown = IntPtr.Zero;
            IntPtr root = IntPtr.Zero;
            IntPtr plistXmlPointer = IntPtr.Zero;

            try
            {
                int err = Native.MobileNative.idevice_new_with_options(out device, udid, Native.MobileNative.DeviceOptions.LookupUsbmux);
                if (err != 0 || device == IntPtr.Zero) return NormalReadResult.Fail(err);

                err = Native.MobileNative.lockdownd_client_new_with_handshake(device, out lockdown, "IosDeviceKit");
                if (err != 0 || lockdown == IntPtr.Zero) return NormalReadResult.Fail(err);

                // A null domain and a null key request the whole root value set rather than one
                // entry.
                err = Native.MobileNative.lockdownd_get_value(lockdown, null, null, out root);
                if (err != 0 || root == IntPtr.Zero) return NormalReadResult.Fail(err);

                uint length;
                Native.PlistNative.plist_to_xml(root, out plistXmlPointer, out length);
                // The upper bound is needed because the byte array and Marshal.Copy take int
                // lengths. A length above int.MaxValue would overflow the cast on the next line.
                if (plistXmlPointer == IntPtr.Zero || length == 0 || length > int.MaxValue) throw new IosException("plist_to_xml returned no data.");

                byte[] plistBytes = new byte[(int)length];
                Marshal.Copy(plistXmlPointer, plistBytes, 0, plistBytes.Length);
                int textLength = plistBytes.Length;
                while (textLength > 0 && plistBytes[textLength - 1] == 0) textLength--;
                string plistXml = Encoding.UTF8.GetString(plistBytes, 0, textLength);

                // Both domain reads reuse the open lockdown session, so they have to run before
                // finally frees it.
                Dictionary<string, string> diskUsage = ReadDomain(lockdown, "com.apple.disk_usage");
                Dictionary<string, string> battery = ReadDomain(lockdown, "com.apple.mobile.battery");
                Dictionary<string, string> lockdownValues = Internal.PlistParser.ParseFlatDictionary(plistXml);

                // UniqueChipID is kept raw in UniqueChipId and also converted by ToEcid for the
                // Ecid field.
                string uniqueChipId = Internal.PlistParser.Get(lockdownValues, "UniqueChipID");
                // GetFirst is given a primary key and an alternative key for values the device may
                // report under either name.
                string uniqueDeviceId = Internal.PlistParser.GetFirst(lockdownValues, "UniqueDeviceID", "UniqueDeviceIDData");
                string imei = Internal.PlistParser.GetFirst(lockdownValues, "InternationalMobileEquipmentIdentity", "MobileEquipmentIdentifier");
                string imei2 = Internal.PlistParser.Get(lockdownValues, "InternationalMobileEquipmentIdentity2");

                return NormalReadResult.Ok(new IosDevice
                {
                    Id = "normal:" + udid,
                    Mode = IosMode.Normal,
                    Status = IosDeviceStatus.Trusted,
                    Udid = udid,
                    Ecid = ToEcid(uniqueChipId),

                    DeviceName = Internal.PlistParser.Get(lockdownValues, "DeviceName"),
                    MarketingName = Internal.AppleDeviceDatabase.GetMarketingName(Internal.PlistParser.Get(lockdownValues, "ProductType")),
                    ProductName = Internal.PlistParser.Get(lockdownValues, "ProductName"),
                    ProductType = Internal.PlistParser.Get(lockdownValues, "ProductType"),
                    ProductVersion = Internal.PlistParser.Get(lockdownValues, "ProductVersion"),
                    HumanReadableProductVersion = Internal.PlistParser.Get(lockdownValues, "HumanReadableProductVersionString"),
                    BuildVersion = Internal.PlistParser.Get(lockdownValues, "BuildVersion"),
                    HardwareModel = Internal.PlistParser.Get(lockdownValues, "HardwareModel"),
                    HardwarePlatform = Internal.PlistParser.Get(lockdownValues, "HardwarePlatform"),
                    ModelNumber = Internal.PlistParser.Get(lockdownValues, "ModelNumber"),
                    SerialNumber = Internal.PlistParser.Get(lockdownValues, "SerialNumber"),
                    RegionInfo = Internal.PlistParser.Get(lockdownValues, "RegionInfo"),
                    ActivationState = Internal.PlistParser.Get(lockdownValues, "ActivationState"),

                    UniqueChipId = uniqueChipId,
                    UniqueDeviceId = uniqueDeviceId,
                    DieId = Internal.PlistParser.Get(lockdownValues, "DieID"),
                    ChipId = Internal.PlistParser.Get(lockdownValues, "ChipID"),
                    BoardId = Internal.PlistParser.Get(lockdownValues, "BoardId"),

                    CpuArchitecture = Internal.PlistParser.Get(lockdownValues, "CPUArchitecture"),
                    DeviceClass = Internal.PlistParser.Get(lockdownValues, "DeviceClass"),
                    DeviceColor = Internal.PlistParser.Get(lockdownValues, "DeviceColor"),

                    BasebandCertId = Internal.PlistParser.Get(lockdownValues, "BasebandCertId"),
                    BasebandChipId = Internal.PlistParser.Get(lockdownValues, "BasebandChipID"),
                    BasebandSerialNumber = Internal.PlistParser.Get(lockdownValues, "BasebandSerialNumber"),
                    BasebandStatus = Internal.PlistParser.Get(lockdownValues, "BasebandStatus"),
                    BasebandVersion = Internal.PlistParser.Get(lockdownValues, "BasebandVersion"),

                    Imei = imei,
                    Imei2 = imei2,
                    Iccid = Internal.PlistParser.Get(lockdownValues, "IntegratedCircuitCardIdentity"),
                    Imsi = Internal.PlistParser.Get(lockdownValues, "InternationalMobileSubscriberIdentity"),
                    SimStatus = Internal.PlistParser.Get(lockdownValues, "SIMStatus"),
                    SimTrayStatus = Internal.PlistParser.Get(lockdownValues, "SIMTrayStatus"),
                    TelephonyCapability = Internal.PlistParser.Get(lockdownValues, "TelephonyCapability"),

                    WifiAddress = Internal.PlistParser.Get(lockdownValues, "WiFiAddress"),
                    BluetoothAddress = Internal.PlistParser.Get(lockdownValues, "BluetoothAddress"),
                    EthernetAddress = Internal.PlistParser.Get(lockdownValues, "EthernetAddress"),
                    HasDetailedInfo = true,

                    TotalDiskCapacity = Internal.PlistParser.Get(diskUsage, "TotalDiskCapacity"),
                    TotalDataCapacity = Internal.PlistParser.Get(diskUsage, "TotalDataCapacity"),
                    TotalDataAvailable = Internal.PlistParser.Get(diskUsage, "TotalDataAvailable"),

                    BatteryCurrentCapacity = Internal.PlistParser.Get(battery, "BatteryCurrentCapacity"),
                    BatteryIsCharging = Internal.PlistParser.Get(battery, "BatteryIsCharging"),
                    ExternalConnected = Internal.PlistParser.Get(battery, "ExternalConnected"),
                    FullyCharged = Internal.PlistParser.Get(battery, "FullyCharged")
                });
            }
            finally
            {
                // The XML buffer and the root plist are released through the plist library, then
                // the lockdown client, then the device. Each step checks its own handle, so an
                // early return frees only what was acquired.
                if (plistXmlPointer != IntPtr.Zero) try { Native.PlistNative.plist_mem_free(plistXmlPointer); } catch { }
                if (root != IntPtr.Zero) try { Native.PlistNative.plist_free(root); } catch { }
                if (lockdown != IntPtr.Zero) try { Native.MobileNative.lockdownd_client_free(lockdown); } catch { }
                if (device != IntPtr.Zero) try { Native.MobileNative.idevice_free(device); } catch { }
            }
        }

        /// <summary>
        /// Queries one key, serializes the answer to XML and returns the text of the first scalar
        /// child of the root element. The values true and false become "true" and "false". Arrays,
        /// dictionaries, blank text and any failure give "N/A". Trace: the value 12 serializes as
        /// an integer element containing 12 and returns "12".
        /// </summary>
        private static string ReadSingleValue(IntPtr lockdown, string key)
        {
            IntPtr value = IntPtr.Zero;
            IntPtr xml = IntPtr.Zero;
            try
            {
                int err = Native.MobileNative.lockdownd_get_value(lockdown, null, key, out value);
                if (err != 0 || value == IntPtr.Zero) return "N/A";

                uint length;
                Native.PlistNative.plist_to_xml(value, out xml, out length);
                if (xml == IntPtr.Zero || length == 0 || length > int.MaxValue) return "N/A";

                byte[] bytes = new byte[(int)length];
                Marshal.Copy(xml, bytes, 0, bytes.Length);
                int n = bytes.Length;
                while (n > 0 && bytes[n - 1] == 0) n--;
                XDocument doc = XDocument.Parse(Encoding.UTF8.GetString(bytes, 0, n));
                if (doc.Root == null) return "N/A";

                foreach (XElement child in doc.Root.Elements())
                {
                    string tag = child.Name.LocalName;
                    // For data elements this returns the element text as written in the XML, not
                    // decoded bytes.
                    if (tag == "string" || tag == "integer" || tag == "real" || tag == "date" || tag == "data") return string.IsNullOrWhiteSpace(child.Value) ? "N/A" : child.Value;
                    if (tag == "true") return "true";
                    if (tag == "false") return "false";
                }
                return "N/A";
            }
            finally
            {
                if (xml != IntPtr.Zero) try { Native.PlistNative.plist_mem_free(xml); } catch { }
                if (value != IntPtr.Zero) try { Native.PlistNative.plist_free(value); } catch { }
            }
        }

        /// <summary>
        /// Converts decimal chip-ID text to "0x" plus 16 lowercase hex digits. For example, "1234"
        /// becomes "0x00000000000004d2". Blank or "N/A" input gives null, and text that doesn't
        /// parse as a ulong is returned unchanged.
        /// </summary>
        private static string ToEcid(string decimalValue)
        {
            if (string.IsNullOrWhiteSpace(decimalValue) || string.Equals(decimalValue, "N/A", StringComparison.OrdinalIgnoreCase)) return null;
            ulong value;
            if (!ulong.TryParse(decimalValue, out value)) return decimalValue;
            return "0x" + value.ToString("x16");
        }

        /// <summary>
        /// Reads one whole lockdown domain and flattens it. Any native failure or empty XML gives a
        /// new empty case-insensitive dictionary, so callers never receive null from these paths.
        /// </summary>
        private static Dictionary<string, string> ReadDomain(IntPtr lockdown, string domain)
        {
            IntPtr value = IntPtr.Zero;
            IntPtr xml = IntPtr.Zero;
            try
            {
                int err = Native.MobileNative.lockdownd_get_value(lockdown, domain, null, out value);
                if (err != 0 || value == IntPtr.Zero) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                uint length;
                Native.PlistNative.plist_to_xml(value, out xml, out length);
                if (xml == IntPtr.Zero || length == 0 || length > int.MaxValue) return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                byte[] bytes = new byte[(int)length];
                Marshal.Copy(xml, bytes, 0, bytes.Length);
                int n = bytes.Length;
                while (n > 0 && bytes[n - 1] == 0) n--;
                return Internal.PlistParser.ParseFlatDictionary(Encoding.UTF8.GetString(bytes, 0, n));
            }
            finally
            {
                if (xml != IntPtr.Zero) try { Native.PlistNative.plist_mem_free(xml); } catch { }
                if (value != IntPtr.Zero) try { Native.PlistNative.plist_free(value); } catch { }
            }
        }
    }
}

namespace IosDeviceKit.Readers
{
    /// <summary>
    /// Reads devices through the recovery library, keyed by ECID. The native struct is copied, and
    /// every pointer inside it read, before the client is closed.
    /// </summary>
    internal static class RecoveryReader
    {
        /// <summary>
        /// Serializes Read calls so only one client is open through Read at a time. GetRecoveryMode
        /// doesn't take this lock.
        /// </summary>
        private static readonly object OpenLock = new object();

        /// <summary>
        /// Passes ECID 0, which turns off the ECID match check in Read and leaves the ECID out of
        /// open-failure messages.
        /// </summary>
        internal static IosDevice Read()
        {
            return Read(0);
        }

        /// <summary>
        /// Opens a client, reads its mode and device info, then optionally the build version,
        /// checks the ECID, looks the device up in the library's database and builds the record.
        /// Every exit, including thrown exceptions, closes the client in finally.
        /// </summary>
        internal static IosDevice Read(ulong ecid, bool detailed = false)
        {
            lock (OpenLock)
            {
                IntPtr client = IntPtr.Zero;
                try
                {
                    client = OpenClient(ecid);

                    int rawMode;
                    // A failing mode query doesn't abort the read. The mode becomes Unknown, which
                    // also skips the build-version query and makes the Id start with "unknown:".
                    IosMode mode = Native.RecoveryNative.irecv_get_mode(client, out rawMode) == 0
                        ? Native.RecoveryNative.ModeToIosMode(rawMode)
                        : IosMode.Unknown;

                    // The info pointer comes from the open client, so it is read before the client
                    // is closed.
                    IntPtr deviceInfoPointer = Native.RecoveryNative.irecv_get_device_info(client);
                    if (deviceInfoPointer == IntPtr.Zero)
                    {
                        throw new IosException("irecv_get_device_info returned null.");
                    }

                    string buildVersion = "N/A";
                    // The build-version environment variable is asked for only when detailed is
                    // true and the mode is Recovery. In every other case IBootVersion stays "N/A".
                    if (detailed && mode == IosMode.Recovery)
                    {
                        IntPtr buildPointer = IntPtr.Zero;
                        if (Native.RecoveryNative.irecv_getenv(client, "build-version", out buildPointer) == 0 && buildPointer != IntPtr.Zero)
                        {
                            string buildText = Marshal.PtrToStringAnsi(buildPointer);
                            if (!string.IsNullOrWhiteSpace(buildText))
                            {
                                buildVersion = buildText;
                            }
                        }
                    }

                    Native.RecoveryNative.DeviceInfo info = Marshal.PtrToStructure<Native.RecoveryNative.DeviceInfo>(deviceInfoPointer);

                    // Rejects the case where the library opened a different device than the one
                    // requested. The message shows both ECIDs as 16-digit hex, and finally still
                    // closes the client.
                    if (ecid != 0 && info.Ecid != ecid)
                    {
                        throw new IosException("Recovery ECID mismatch. Selected=0x" + ecid.ToString("x16") + ", Opened=0x" + info.Ecid.ToString("x16"));
                    }

                    string databaseProductType = "N/A";
                    string databaseHardwareModel = "N/A";
                    string databaseDisplayName = "N/A";
                    IntPtr databasePointer;
                    // The database lookup is optional. If it fails, product type, hardware model
                    // and display name stay "N/A".
                    if (Native.RecoveryNative.irecv_devices_get_device_by_client(
                            client, out databasePointer) == 0 &&
                        databasePointer != IntPtr.Zero)
                    {
                        Native.RecoveryNative.DatabaseDevice database =
                            Marshal.PtrToStructure<Native.RecoveryNative.DatabaseDevice>(databasePointer);

                        databaseProductType = SafeString(database.ProductType);
                        databaseHardwareModel = SafeString(database.HardwareModel);
                        databaseDisplayName = SafeString(database.DisplayName);
                    }

                    // ECID 0 is shown as "N/A" rather than as a hex zero. That text also becomes
                    // part of Id.
                    string ecidHex = info.Ecid == 0 ? "N/A" : "0x" + info.Ecid.ToString("x16");
                    string serial = SafeString(info.SerialString);
                    // Pulls the PWND tag out of the serial string with ExtractSerialTag. The
                    // result is "N/A" when the tag is absent.
                    string pwnd = ExtractSerialTag(serial, "PWND");
                    string apNonce = BytesToHex(info.ApNonce, info.ApNonceSize);
                    string sepNonce = BytesToHex(info.SepNonce, info.SepNonceSize);
                    return new IosDevice
                    {
                        Id = mode.ToString().ToLowerInvariant() + ":" + ecidHex,
                        Mode = mode,
                        Status = IosDeviceStatus.Connected,
                        Ecid = ecidHex,
                        DeviceName = databaseDisplayName,
                        ProductType = databaseProductType,
                        HardwareModel = string.IsNullOrWhiteSpace(databaseHardwareModel) ? databaseHardwareModel : databaseHardwareModel.ToUpperInvariant(),
                        SerialNumber = SafeString(info.Srnm),
                        Imei = SafeString(info.Imei),
                        Cpid = Hex(info.Cpid, 4),
                        Cprv = Hex(info.Cprv, 2),
                        Bdid = Hex(info.Bdid, 2),
                        Cpfm = Hex(info.Cpfm, 2),
                        Scep = Hex(info.Scep, 2),
                        Ibfl = Hex(info.Ibfl, 2),
                        Srtg = SafeString(info.Srtg),
                        ApNonce = apNonce,
                        SepNonce = sepNonce,
                        HasDetailedInfo = true,
                        Pwnd = pwnd,
                        IBootVersion = buildVersion
                    };
                }
                finally
                {
                    if (client != IntPtr.Zero)
                    {
                        try { Native.RecoveryNative.irecv_close(client); } catch { }
                    }
                }
            }
        }

        /// <summary>
        /// Opens any device (ECID 0) with 10 library-side attempts and returns its mode. It throws
        /// IosException with the raw code on an open or mode failure. It uses neither OpenLock nor
        /// OpenClient's fallback and retries.
        /// </summary>
        public static IosMode GetRecoveryMode()
        {
            IntPtr client = IntPtr.Zero;
            try
            {
                int err = Native.RecoveryNative.irecv_open_with_ecid_and_attempts(out client, 0, 10);
                if (err != 0 || client == IntPtr.Zero) throw new IosException("irecv_open failed: " + err);
                int mode;
                err = Native.RecoveryNative.irecv_get_mode(client, out mode);
                if (err != 0) throw new IosException("irecv_get_mode failed: " + err);
                return Native.RecoveryNative.ModeToIosMode(mode);
            }
            finally
            {
                if (client != IntPtr.Zero) Native.RecoveryNative.irecv_close(client);
            }
        }

        /// <summary>
        /// Tries the tokens "KEY:[", "KEY:" and "KEY=" in that order, matched case-insensitively.
        /// Each value runs from after the token to the first ']' or space, or to the end of the
        /// string. Trace: "CPID:8010 PWND:[xyz]" gives "xyz". An empty value moves on to the next
        /// token, so "PWND:[]" then matches "PWND:" and returns "[".
        /// </summary>
        private static string ExtractSerialTag(string serialString, string key)
        {
            if (string.IsNullOrWhiteSpace(serialString) || serialString == "N/A") return "N/A";
            string[] tokens = new[] { key + ":[", key + ":", key + "=" };
            foreach (string token in tokens)
            {
                int start = serialString.IndexOf(token, StringComparison.OrdinalIgnoreCase);
                if (start >= 0)
                {
                    start += token.Length;
                    int end = serialString.Length;
                    int bracket = serialString.IndexOf(']', start);
                    int space = serialString.IndexOf(' ', start);
                    if (bracket >= 0) end = Math.Min(end, bracket);
                    if (space >= 0) end = Math.Min(end, space);
                    string value = serialString.Substring(start, end - start).Trim();
                    if (!string.IsNullOrWhiteSpace(value)) return value;
                }
            }
            return "N/A";
        }

        /// <summary>
        /// First tries the open call with 10 library-side attempts. If the loaded DLL lacks that
        /// entry point, it makes a single open by ECID instead. After a failure it makes up to 9
        /// more single opens 300 ms apart, about 2.7 s of sleeping in all. Every non-null handle
        /// from a failed attempt is closed before the next one.
        /// </summary>
        private static IntPtr OpenClient(ulong ecid)
        {
            IntPtr client;
            int err;
            try
            {
                err = Native.RecoveryNative.irecv_open_with_ecid_and_attempts(
                    out client,
                    ecid,
                    10
                );
            }
            catch (EntryPointNotFoundException)
            {
                err = Native.RecoveryNative.irecv_open_with_ecid(out client, ecid);
            }

            if (err == 0 && client != IntPtr.Zero)
            {
                return client;
            }

            if (client != IntPtr.Zero)
            {
                try { Native.RecoveryNative.irecv_close(client); } catch { }
            }

            for (int i = 0; i < 9; i++)
            {
                Thread.Sleep(300);
                err = Native.RecoveryNative.irecv_open_with_ecid(out client, ecid);
                if (err == 0 && client != IntPtr.Zero) return client;
                if (client != IntPtr.Zero)
                {
                    try { Native.RecoveryNative.irecv_close(client); } catch { }
                }
            }

            // The message carries the last error code, its name from ErrorName and, for a non-zero
            // request, the ECID as 16-digit hex.
            throw new IosException(
                "irecv_open failed: " +
                err +
                " (" +
                Native.RecoveryNative.ErrorName(err) +
                ")" +
                (ecid == 0 ? string.Empty : ", ECID=0x" + ecid.ToString("x16"))
            );
        }

        /// <summary>
        /// Reads a NUL-terminated ANSI string from native memory. A null pointer or a blank result
        /// becomes "N/A", so callers never get null or whitespace from it.
        /// </summary>
        private static string SafeString(IntPtr pointer)
        {
            if (pointer == IntPtr.Zero)
            {
                return "N/A";
            }

            string value = Marshal.PtrToStringAnsi(pointer);
            return string.IsNullOrWhiteSpace(value) ? "N/A" : value;
        }

        /// <summary>
        /// Digits sets a minimum width, not a maximum. Hex(0x8015, 4) gives "0x8015", Hex(5, 2)
        /// gives "0x05", and Hex(0x1234, 2) still gives "0x1234".
        /// </summary>
        private static string Hex(uint value, int digits)
        {
            return "0x" + value.ToString("x" + digits);
        }

        /// <summary>
        /// Copies the bytes and writes two lowercase hex characters for each, so {0x0a, 0xff} gives
        /// "0aff". A null pointer, a zero length or a length over 1024 gives "N/A" without reading
        /// memory.
        /// </summary>
        private static string BytesToHex(IntPtr pointer, uint length)
        {
            if (pointer == IntPtr.Zero || length == 0 || length > 1024)
            {
                return "N/A";
            }

            byte[] raw = new byte[length];
            Marshal.Copy(pointer, raw, 0, raw.Length);
            StringBuilder builder = new StringBuilder(raw.Length * 2);
            foreach (byte b in raw) builder.Append(b.ToString("x2"));
            return builder.ToString();
        }
    }
}
