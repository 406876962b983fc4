using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

// The tests share the process-wide state of Ios, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IosDeviceKit.Tests;

/// <summary>
/// Writes the devices.plist of the stand-ins (see stubs/devices.c) in the native folder that the
/// tests give to Ios.Initialize, and starts and stops the monitor around each test.
/// </summary>
internal static class SimulatedDevices
{
    internal static readonly string NativeFolder = Path.Combine(AppContext.BaseDirectory, "native");
    internal static readonly string FilePath = Path.Combine(NativeFolder, "devices.plist");

    internal static string Normal(string udid, string trust = "Trusted", string productType = "iPhone10,1", ulong ecid = 0x1A2B3C4D5E6F70)
    {
        return "<dict><key>Mode</key><string>Normal</string><key>UDID</key><string>" + udid + "</string>" +
               "<key>Trust</key><string>" + trust + "</string><key>Lockdown</key><dict>" +
               "<key>ProductType</key><string>" + productType + "</string><key>SerialNumber</key><string>SN-" + udid + "</string>" +
               "<key>UniqueChipID</key><integer>" + ecid + "</integer><key>DeviceName</key><string>Phone " + udid + "</string>" +
               "<key>ProductVersion</key><string>16.7.10</string><key>MobileEquipmentIdentifier</key><string>35600000000001</string>" +
               "<key>SupportedDeviceFamilies</key><array><integer>1</integer></array></dict><key>Domains</key><dict>" +
               "<key>com.apple.disk_usage</key><dict><key>TotalDiskCapacity</key><integer>64000000000</integer></dict>" +
               "<key>com.apple.mobile.battery</key><dict><key>BatteryCurrentCapacity</key><integer>87</integer>" +
               "<key>BatteryIsCharging</key><true/></dict></dict>" + Boot(ecid, "02", "false") + "</dict>";
    }

    internal static string Recovery(string mode, ulong ecid, string autoBoot = "false")
    {
        return "<dict><key>Mode</key><string>" + mode + "</string><key>UDID</key><string>udid-" + ecid.ToString("x") + "</string>" +
               "<key>Trust</key><string>Trusted</string><key>Lockdown</key><dict><key>ProductType</key><string>iPhone10,3</string></dict>" +
               "<key>ApNonce</key><data>AQIDBA==</data>" + Boot(ecid, "06", autoBoot) + "<key>Received</key><array/></dict>";
    }

    private static string Boot(ulong ecid, string boardId, string autoBoot)
    {
        return "<key>SerialString</key><string>CPID:8015 CPRV:11 CPFM:03 SCEP:01 BDID:" + boardId + " ECID:" + ecid.ToString("X16") +
               " IBFL:3C SRNM:[F17RECV] SRTG:[iBoot-4076.60.7~268] PWND:[checkm8]</string>" +
               "<key>NVRAM</key><dict><key>build-version</key><string>iBoot-8422.142.2~4</string>" +
               "<key>auto-boot</key><string>" + autoBoot + "</string></dict>";
    }

    /// <summary>Replaces the file in one step, so the stand-ins never read half of it.</summary>
    internal static void Write(params string[] devices)
    {
        string temporary = FilePath + ".test";
        File.WriteAllText(temporary, "<?xml version=\"1.0\" encoding=\"UTF-8\"?><plist version=\"1.0\"><array>" + string.Concat(devices) + "</array></plist>");
        File.Move(temporary, FilePath, true);
    }

    internal static string Read()
    {
        return File.ReadAllText(FilePath);
    }

    internal static void Start(params string[] devices)
    {
        Write(devices);
        Ios.Initialize(NativeFolder);
        Assert.True(Ios.RegisterEvent());
    }

    /// <summary>
    /// Stops the monitor and lets the stand-ins' last callbacks and the library's background
    /// reads end, then empties the list they may have refilled.
    /// </summary>
    internal static void Stop()
    {
        Ios.UnregisterEvent();
        Thread.Sleep(600);
        Ios.UnregisterEvent();
    }

    internal static IosDevice WaitForDevice(Func<IosDevice, bool> match)
    {
        IosDevice? found = null;
        WaitUntil(() => (found = Ios.DeviceList().FirstOrDefault(match)) != null);
        return found!;
    }

    internal static void WaitUntil(Func<bool> condition)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(10);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(50);
        }
    }
}
