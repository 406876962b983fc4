/*
 * Drives the Normal-mode side of Ios against SimulatedDevices: hot-plug events, lockdown info
 * reads, waiting on the trust prompt, and rebooting into Recovery. Each instance subscribes three
 * handlers that record events as strings, because the monitor raises them on its own threads.
 * Dispose unhooks them and stops the monitor so nothing leaks into the next test. Tests call
 * Start, block on WaitForDevice or WaitUntil, and change the plugged-in set with Write.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace IosDeviceKit.Tests;

public class NormalModeTests : IDisposable
{
    /// <summary>
    /// A ConcurrentQueue is used because the monitor threads enqueue while the test thread reads.
    /// </summary>
    private readonly ConcurrentQueue<string> _events = new();
    private readonly EventHandler<IosDeviceEventArgs> _connected;
    private readonly EventHandler<IosDeviceEventArgs> _updated;
    private readonly EventHandler<IosDeviceEventArgs> _disconnected;

    public NormalModeTests()
    {
        _connected = (_, e) => _events.Enqueue("connected " + e.Device);
        _updated = (_, e) => _events.Enqueue("updated " + e.Device);
        // Disconnects are logged by Id rather than ToString, so the text does not depend on how
        // much of the device's name was known.
        _disconnected = (_, e) => _events.Enqueue("disconnected " + e.Device.Id);
        Ios.DeviceConnected += _connected;
        Ios.DeviceUpdated += _updated;
        Ios.DeviceDisconnected += _disconnected;
    }

    public void Dispose()
    {
        Ios.DeviceConnected -= _connected;
        Ios.DeviceUpdated -= _updated;
        Ios.DeviceDisconnected -= _disconnected;
        SimulatedDevices.Stop();
    }

    [Fact]
    public void Monitor_ReportsNormalDevicesComingAndGoing()
    {
        SimulatedDevices.Start(SimulatedDevices.Normal("AAA"));

        IosDevice device = SimulatedDevices.WaitForDevice(d => d.SerialNumber == "SN-AAA");
        Assert.Equal("normal:AAA", device.Id);
        Assert.Equal("iPhone10,1", device.ProductType);
        Assert.Equal("iPhone 8 (Global)", device.MarketingName);
        Assert.Equal(IosDeviceStatus.Trusted, device.Status);
        // The connect event carries only the generic name. A later update adds the marketing name
        // and serial.
        Assert.Contains("connected [Normal] Apple device", _events);
        Assert.Contains("updated [Normal] iPhone 8 (Global) [SN-AAA]", _events);

        // Writing an empty set unplugs everything, so the list must then be empty.
        SimulatedDevices.Write();
        SimulatedDevices.WaitUntil(() => _events.Contains("disconnected normal:AAA"));
        Assert.Empty(Ios.DeviceList());

        SimulatedDevices.Write(SimulatedDevices.Normal("BBB"));
        SimulatedDevices.WaitForDevice(d => d.Id == "normal:BBB");
        // UnregisterEvent empties the list even while a device is still plugged in.
        Ios.UnregisterEvent();
        Assert.Empty(Ios.DeviceList());
        Assert.False(Ios.IsRegistered);
    }

    [Fact]
    public async Task DeviceInfoAsync_ReadsLockdownDiskAndBattery()
    {
        SimulatedDevices.Start(SimulatedDevices.Normal("AAA", ecid: 0x1A2B3C4D5E6F70));
        SimulatedDevices.WaitForDevice(d => d.Id == "normal:AAA");

        // ECID 0x1A2B3C4D5E6F70 comes back as 16 zero-padded lowercase hex digits,
        // 0x001a2b3c4d5e6f70. Fields the device lacks, such as Imei2, read N/A.
        IosDevice info = await Ios.DeviceInfoAsync("normal:AAA");

        Assert.True(info.HasDetailedInfo);
        Assert.Equal(IosDeviceStatus.Trusted, info.Status);
        Assert.Equal("0x001a2b3c4d5e6f70", info.Ecid);
        Assert.Equal("Phone AAA", info.DeviceName);
        Assert.Equal("iPhone 8 (Global)", info.MarketingName);
        Assert.Equal("16.7.10", info.ProductVersion);
        Assert.Equal("35600000000001", info.Imei);
        Assert.Equal("N/A", info.Imei2);
        Assert.Equal("64000000000", info.TotalDiskCapacity);
        Assert.Equal("87", info.BatteryCurrentCapacity);
        Assert.Equal("true", info.BatteryIsCharging);
        Assert.Equal("N/A", info.FullyCharged);
        // Assert.Same shows that the returned object is the very instance held in DeviceList.
        Assert.Same(info, Ios.DeviceList().Find(d => d.Id == "normal:AAA"));
    }

    [Theory]
    [InlineData("Pending", IosDeviceStatus.WaitingForTrust, "Unlock the device and tap Trust This Computer. Waiting...")]
    [InlineData("Unpaired", IosDeviceStatus.WaitingForTrust, "The device is not paired yet. Waiting for Trust...")]
    [InlineData("Locked", IosDeviceStatus.Locked, "The device is locked. Unlock it to continue...")]
    public async Task DeviceInfoAsync_WaitsUntilTheDeviceIsTrusted(string trust, IosDeviceStatus waiting, string message)
    {
        SimulatedDevices.Start(SimulatedDevices.Normal("AAA", trust));
        SimulatedDevices.WaitForDevice(d => d.Id == "normal:AAA");
        var messages = new ConcurrentQueue<string>();

        // The read is started without awaiting so the test can watch it stay pending.
        Task<IosDevice> read = Ios.DeviceInfoAsync("normal:AAA", messages.Enqueue);
        SimulatedDevices.WaitForDevice(d => d.Id == "normal:AAA" && d.Status == waiting);
        // The pause gives the read time to finish if it were going to. It must still be pending
        // until the device is written back as Trusted.
        Thread.Sleep(1200);
        Assert.False(read.IsCompleted);
        SimulatedDevices.Write(SimulatedDevices.Normal("AAA", "Trusted"));
        IosDevice info = await read;

        // Exactly one status message is expected for the whole wait.
        Assert.Equal(new[] { message }, messages);
        Assert.Equal(IosDeviceStatus.Trusted, info.Status);
        Assert.Equal("SN-AAA", info.SerialNumber);
    }

    [Fact]
    public async Task DeviceInfoAsync_RefusesADeniedTrustAndAnUnknownDevice()
    {
        SimulatedDevices.Start(SimulatedDevices.Normal("AAA", "Denied"));
        SimulatedDevices.WaitForDevice(d => d.Id == "normal:AAA");
        var messages = new List<string>();

        // Denied trust throws the derived IosTrustDeniedException and reports one message. An Id
        // that is not listed throws the base IosException.
        await Assert.ThrowsAsync<IosTrustDeniedException>(() => Ios.DeviceInfoAsync("normal:AAA", messages.Add));
        Assert.Equal(new[] { "Trust This Computer was declined. Reading stopped." }, messages);
        await Assert.ThrowsAsync<IosException>(() => Ios.DeviceInfoAsync("normal:ZZZ"));
    }

    [Fact]
    public async Task EnterRecoveryAsync_RebootsTheDeviceIntoRecovery()
    {
        SimulatedDevices.Start(SimulatedDevices.Normal("AAA"));
        IosDevice device = SimulatedDevices.WaitForDevice(d => d.Id == "normal:AAA");
        var messages = new ConcurrentQueue<string>();

        await Ios.EnterRecoveryAsync(device, messages.Enqueue);

        Assert.Equal(new[]
        {
            "Connecting to selected Normal device: AAA",
            "Connecting to lockdownd...",
            "Entering Recovery Mode...",
            "Recovery command sent to AAA"
        }, messages);
        SimulatedDevices.WaitUntil(() => _events.Contains("disconnected normal:AAA"));
        // Read returns the device state as plist text. Mode switching to Recovery shows that the
        // command reached the device.
        Assert.Contains("<key>Mode</key>\n\t\t<string>Recovery</string>", SimulatedDevices.Read());
    }

    [Theory]
    [InlineData("Pending", typeof(IosException))]
    [InlineData("Denied", typeof(IosTrustDeniedException))]
    [InlineData("Locked", typeof(IosException))]
    public async Task EnterRecoveryAsync_RefusesAnUntrustedDevice(string trust, Type refusal)
    {
        SimulatedDevices.Start(SimulatedDevices.Normal("AAA", trust));
        IosDevice device = SimulatedDevices.WaitForDevice(d => d.Id == "normal:AAA");

        // ThrowsAnyAsync accepts derived types, so IsType pins the exact one. Only Denied gives
        // IosTrustDeniedException, while Pending and Locked give the plain IosException.
        Exception error = await Assert.ThrowsAnyAsync<IosException>(() => Ios.EnterRecoveryAsync(device));

        Assert.IsType(refusal, error);
        // After a refusal the device is still in Normal mode.
        Assert.Contains("<string>Normal</string>", SimulatedDevices.Read());
    }

    [Fact]
    public void EnterRecoveryAsync_RefusesDevicesNotInNormalModeOrNoLongerListed()
    {
        SimulatedDevices.Start(SimulatedDevices.Normal("AAA"), SimulatedDevices.Recovery("Recovery", 0x42));
        IosDevice normal = SimulatedDevices.WaitForDevice(d => d.Id == "normal:AAA");
        IosDevice recovery = SimulatedDevices.WaitForDevice(d => d.Mode == IosMode.Recovery);

        // These checks throw from the call itself before any Task exists to await, so
        // Assert.Throws catches them and the Task is discarded.
        Assert.Throws<IosException>(() => { _ = Ios.EnterRecoveryAsync(recovery); });
        Assert.Throws<IosException>(() => { _ = Ios.EnterRecoveryAsync("normal:ZZZ", null); });
        SimulatedDevices.Write(SimulatedDevices.Recovery("Recovery", 0x42));
        SimulatedDevices.WaitUntil(() => _events.Contains("disconnected normal:AAA"));
        // An IosDevice object kept from before the unplug is refused with this exact message.
        var gone = Assert.Throws<IosException>(() => { _ = Ios.EnterRecoveryAsync(normal); });
        Assert.Equal("Thiết bị được chọn không còn kết nối.", gone.Message);
    }
}
