/*
 * Loads the native libraries from the one folder given on the command line, hooks the device
 * events, starts the monitor, and then prints detailed info for every device it lists after a
 * short wait. It exits with 2 for a wrong argument count, 1 if initialization or registration
 * fails, and 0 otherwise. The handlers are attached before RegisterEvent so that devices found at
 * once are printed too.
 */
using System;
using System.Threading.Tasks;
using IosDeviceKit;

// Usage: IosDeviceKit.Example <folder of the three native libraries>
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: IosDeviceKit.Example <native folder>");
    return 2;
}

try
{
    Ios.Initialize(args[0]);
}
catch (Exception ex)
{
    Console.Error.WriteLine("Initialize failed: " + ex.Message);
    return 1;
}

Ios.DeviceConnected += (_, e) => Console.WriteLine("connected: " + e.Device);
Ios.DeviceUpdated += (_, e) => Console.WriteLine("updated: " + e.Device);
Ios.DeviceDisconnected += (_, e) => Console.WriteLine("disconnected: " + e.Device);
Ios.Error += (_, message) => Console.WriteLine("error: " + message);

// RegisterEvent reports failure by returning false, and the Error handler above prints the reason.
if (!Ios.RegisterEvent())
    return 1;

// The monitor reports devices from its own threads; give it a moment to find them.
await Task.Delay(1500);

foreach (IosDevice device in Ios.DeviceList())
{
    try
    {
        // Each device is read in its own try, so one failing device does not stop the loop. The
        // callback prints progress such as trust prompts.
        IosDevice info = await Ios.DeviceInfoAsync(device.Id, status => Console.WriteLine("  status: " + status));
        Console.WriteLine(info);
        Console.WriteLine("  Id: " + info.Id + ", Mode: " + info.Mode + ", Status: " + info.Status);
        Console.WriteLine("  ProductType: " + info.ProductType + ", ProductVersion: " + info.ProductVersion + ", BuildVersion: " + info.BuildVersion);
        Console.WriteLine("  SerialNumber: " + info.SerialNumber + ", ECID: " + info.Ecid + ", UDID: " + info.Udid);
        // Normal devices carry lockdown fields such as disk and battery, while Recovery and DFU
        // devices carry boot-loader fields instead.
        if (info.Mode == IosMode.Normal)
            Console.WriteLine("  Disk: " + info.TotalDiskCapacity + ", Battery: " + info.BatteryCurrentCapacity + "%");
        else
            Console.WriteLine("  CPID: " + info.Cpid + ", BDID: " + info.Bdid + ", iBoot: " + info.IBootVersion + ", PWND: " + info.Pwnd);
    }
    catch (Exception ex)
    {
        Console.WriteLine(device + ": " + ex.Message);
    }
}

Ios.UnregisterEvent();
return 0;
