/*
 * Covers the Recovery and DFU side of Ios against SimulatedDevices. It tests listing by mode and
 * ECID, boot-loader info reads, leaving Recovery, sending files and commands, waiting for
 * Recovery, and the marketing-name lookup. Connect and disconnect events are recorded by Id in a
 * thread-safe queue, and Dispose unhooks them and stops the monitor. Ids take the form mode:ECID,
 * where the ECID is 0x plus 16 lowercase hex digits.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using IosDeviceKit.Internal;
using Xunit;

namespace IosDeviceKit.Tests;

public class RecoveryModeTests : IDisposable
{
    /// <summary>
    /// Appears as 0x001a2b3c4d5e6f70 both in Ids and in the Ecid property.
    /// </summary>
    private const ulong Ecid = 0x1A2B3C4D5E6F70;
    private readonly ConcurrentQueue<string> _events = new();
    private readonly EventHandler<IosDeviceEventArgs> _connected;
    private readonly EventHandler<IosDeviceEventArgs> _disconnected;

    public RecoveryModeTests()
    {
        _connected = (_, e) => _events.Enqueue("connected " + e.Device.Id);
        _disconnected = (_, e) => _events.Enqueue("disconnected " + e.Device.Id);
        Ios.DeviceConnected += _connected;
        Ios.DeviceDisconnected += _disconnected;
    }

    public void Dispose()
    {
        Ios.DeviceConnected -= _connected;
        Ios.DeviceDisconnected -= _disconnected;
        SimulatedDevices.Stop();
    }

    [Fact]
    public void Monitor_ReportsRecoveryAndDfuDevicesComingAndGoing()
    {
        SimulatedDevices.Start(SimulatedDevices.Recovery("Recovery", Ecid), SimulatedDevices.Recovery("DFU", 0x77));

        // The Id prefix follows the mode. The DFU device's ECID 0x77 pads to 0x0000000000000077.
        IosDevice recovery = SimulatedDevices.WaitForDevice(d => d.Id == "recovery:0x001a2b3c4d5e6f70");
        IosDevice dfu = SimulatedDevices.WaitForDevice(d => d.Id == "dfu:0x0000000000000077");
        Assert.Equal(IosMode.Recovery, recovery.Mode);
        Assert.Equal("0x001a2b3c4d5e6f70", recovery.Ecid);
        Assert.Equal("0x8015", recovery.Cpid);
        Assert.Equal("0x06", recovery.Bdid);
        Assert.Equal("F17RECV", recovery.SerialNumber);
        Assert.Equal("checkm8", recovery.Pwnd);
        Assert.Equal("01020304", recovery.ApNonce);
        // Fields that are not reported read N/A, and HasDetailedInfo stays false until
        // DeviceInfoAsync has run.
        Assert.Equal("N/A", recovery.SepNonce);
        Assert.Equal("iPhone X (Global)", recovery.DeviceName);
        Assert.Equal("iPhone10,3", recovery.ProductType);
        Assert.False(recovery.HasDetailedInfo);
        Assert.Equal(IosMode.Dfu, dfu.Mode);
        Assert.Contains("connected recovery:0x001a2b3c4d5e6f70", _events);

        SimulatedDevices.Write(SimulatedDevices.Recovery("DFU", 0x77));
        SimulatedDevices.WaitUntil(() => _events.Contains("disconnected recovery:0x001a2b3c4d5e6f70"));
        // Writing only the DFU device unplugs the Recovery one, so the list keeps just the DFU
        // device.
        Assert.Equal(new[] { "dfu:0x0000000000000077" }, Ios.DeviceList().Select(d => d.Id));
    }

    [Fact]
    public async Task DeviceInfoAsync_ReadsBuildVersionInRecoveryOnly()
    {
        SimulatedDevices.Start(SimulatedDevices.Recovery("Recovery", Ecid), SimulatedDevices.Recovery("DFU", 0x77));
        SimulatedDevices.WaitForDevice(d => d.Mode == IosMode.Recovery);
        SimulatedDevices.WaitForDevice(d => d.Mode == IosMode.Dfu);

        // In Recovery the iBoot version and a product version are read. DFU gets N/A for iBoot and
        // a null ProductVersion.
        IosDevice recovery = await Ios.DeviceInfoAsync("recovery:0x001a2b3c4d5e6f70");
        IosDevice dfu = await Ios.DeviceInfoAsync("dfu:0x0000000000000077");

        Assert.True(recovery.HasDetailedInfo);
        Assert.Equal("iBoot-8422.142.2~4", recovery.IBootVersion);
        Assert.Equal("16.7", recovery.ProductVersion);
        Assert.Equal("iBoot-4076.60.7~268", recovery.Srtg);
        Assert.Equal("N/A", dfu.IBootVersion);
        Assert.Null(dfu.ProductVersion);
    }

    [Fact]
    public async Task ExitRecoveryAsync_SavesAutoBootAndRebootsToNormal()
    {
        SimulatedDevices.Start(SimulatedDevices.Recovery("Recovery", Ecid));
        IosDevice device = SimulatedDevices.WaitForDevice(d => d.Mode == IosMode.Recovery);
        var messages = new ConcurrentQueue<string>();

        // Progress messages arrive in this fixed order and end once the reboot command is sent.
        await Ios.ExitRecoveryAsync(device, messages.Enqueue);

        Assert.Equal(new[]
        {
            "Connecting to selected Recovery device: 0x001a2b3c4d5e6f70",
            "Setting auto-boot=true...",
            "Rebooting selected device to Normal Mode...",
            "Reboot command sent to 0x001a2b3c4d5e6f70"
        }, messages);
        // The saved auto-boot value shows in the state plist. The device then leaves as recovery
        // and comes back as a normal device whose Id carries the same ECID digits.
        Assert.Contains("<key>auto-boot</key>\n\t\t\t<string>true</string>", SimulatedDevices.Read());
        SimulatedDevices.WaitUntil(() => _events.Contains("connected normal:udid-1a2b3c4d5e6f70"));
        Assert.Contains("disconnected recovery:0x001a2b3c4d5e6f70", _events);
    }

    [Fact]
    public async Task ExitRecoveryAsync_RefusesADeviceNotInRecovery()
    {
        SimulatedDevices.Start(SimulatedDevices.Recovery("DFU", 0x77));
        SimulatedDevices.WaitForDevice(d => d.Mode == IosMode.Dfu);

        // The mode check throws synchronously. The delay gives any stray reboot time to take
        // effect before the test confirms the device stayed in DFU.
        Assert.Throws<IosException>(() => { _ = Ios.ExitRecoveryAsync("dfu:0x0000000000000077", null); });
        await Task.Delay(300);
        Assert.Contains("<string>DFU</string>", SimulatedDevices.Read());
    }

    [Fact]
    public void SendFileAndSendRecoveryCommand_ReachTheRecoveryDevice()
    {
        string file = Path.GetTempFileName();
        File.WriteAllBytes(file, new byte[1234]);
        SimulatedDevices.Start(SimulatedDevices.Recovery("Recovery", Ecid));

        // Both calls are synchronous, since the state is read right after them with no wait.
        Ios.SendFile(file);
        Ios.SendRecoveryCommand("setenv boot-args -v");
        Ios.SendRecoveryCommand("GO");

        string state = SimulatedDevices.Read();
        Assert.Contains("<string>file: " + Path.GetFileName(file) + " (1234 bytes)</string>", state);
        Assert.Contains("<string>command: setenv boot-args -v</string>", state);
        // GO is recorded with bRequest 1 while the setenv command is not, so the two kinds of
        // command reach the device differently.
        Assert.Contains("<string>command: GO (bRequest 1)</string>", state);
        File.Delete(file);
    }

    [Fact]
    public void SendFileAndSendRecoveryCommand_RefuseBadInputAndNoDevice()
    {
        SimulatedDevices.Start();

        // Argument checks come first: a blank path or empty command throws ArgumentException, and
        // a missing file throws FileNotFoundException. Only then is the device opened, which fails
        // with code -1 when no device is present.
        Assert.Throws<ArgumentException>(() => Ios.SendFile(" "));
        Assert.Throws<FileNotFoundException>(() => Ios.SendFile("/nonexistent/ibss.img"));
        Assert.Throws<ArgumentException>(() => Ios.SendRecoveryCommand(""));
        var none = Assert.Throws<IosException>(() => Ios.SendRecoveryCommand("reboot"));
        Assert.Equal("irecv_open failed: -1 (No device)", none.Message);
        // The test assembly's own file exists, so SendFile gets past the file check and fails only
        // when opening the device.
        none = Assert.Throws<IosException>(() => Ios.SendFile(typeof(Ios).Assembly.Location));
        Assert.Equal("irecv_open failed: -1 (No device)", none.Message);
    }

    [Fact]
    public async Task GetRecoveryModeAsync_ReturnsTheDeviceOnceItEntersRecovery()
    {
        SimulatedDevices.Start(SimulatedDevices.Normal("AAA", ecid: Ecid));
        SimulatedDevices.WaitForDevice(d => d.Id == "normal:AAA");

        await Ios.EnterRecoveryAsync("normal:AAA", null);
        // The awaited EnterRecoveryAsync has already sent the reboot, and this call returns once
        // the device shows up in Recovery.
        IosDevice device = await Ios.GetRecoveryModeAsync(10000);

        Assert.Equal("recovery:0x001a2b3c4d5e6f70", device.Id);
        // The device keeps the marketing name it had in Normal mode.
        Assert.Equal("iPhone 8 (Global)", device.DeviceName);
        SimulatedDevices.Stop();
        // After Stop no device can appear, so the short wait ends with this exact timeout message.
        var timeout = await Assert.ThrowsAsync<IosException>(() => Ios.GetRecoveryModeAsync(300));
        Assert.Equal("Timeout waiting for Recovery Mode.", timeout.Message);
    }

    [Fact]
    public void AppleDeviceDatabase_GivesNoNameForAnUnknownProductType()
    {
        SimulatedDevices.Start();

        Assert.Equal("iPhone 8 (Global)", AppleDeviceDatabase.GetMarketingName("iPhone10,1"));
        // An unknown product type or the N/A placeholder gives null rather than a fallback name.
        Assert.Null(AppleDeviceDatabase.GetMarketingName("iPhone99,9"));
        Assert.Null(AppleDeviceDatabase.GetMarketingName("N/A"));
    }
}
