/*
 * Checks how Ios.Initialize validates the native folder and that it refuses to reconfigure while
 * the monitor runs. Also checks that RegisterEvent fails through the Error event when no folder is
 * set. Dispose stops SimulatedDevices after every test so each test starts unregistered.
 */
using System;
using System.IO;
using System.Reflection;
using IosDeviceKit.Native;
using Xunit;

namespace IosDeviceKit.Tests;

public class InitializeTests : IDisposable
{
    public void Dispose()
    {
        SimulatedDevices.Stop();
    }

    [Fact]
    public void Initialize_OnTheStandInFolder_SetsItsFullPath()
    {
        // A relative path goes in, and the assertion shows that Initialize stores it resolved to
        // the full path.
        Ios.Initialize(Path.GetRelativePath(Environment.CurrentDirectory, SimulatedDevices.NativeFolder));

        Assert.Equal(SimulatedDevices.NativeFolder, Ios.NativeDirectory);
    }

    [Fact]
    public void Initialize_RefusesBlankMissingAndIncompleteFolders()
    {
        string incomplete = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(incomplete, "libimobiledevice-1.0.dll"), "");
        File.WriteAllText(Path.Combine(incomplete, "libplist-2.0.dll"), "");

        Assert.Throws<IosException>(() => Ios.Initialize(" "));
        Assert.Throws<DirectoryNotFoundException>(() => Ios.Initialize(Path.Combine(incomplete, "missing")));
        // The folder holds only two of the three libraries, so the exception's FileName names the
        // absent libirecovery-1.0.dll.
        var missing = Assert.Throws<FileNotFoundException>(() => Ios.Initialize(incomplete));
        Assert.Equal(Path.Combine(incomplete, "libirecovery-1.0.dll"), missing.FileName);
        Directory.Delete(incomplete, true);
    }

    [Fact]
    public void Initialize_WhileTheMonitorRuns_IsRefused()
    {
        SimulatedDevices.Start();

        Assert.Throws<IosException>(() => Ios.Initialize(SimulatedDevices.NativeFolder));
        // The refusal leaves the running monitor registered.
        Assert.True(Ios.IsRegistered);
    }

    [Fact]
    public void RegisterEvent_BeforeInitialize_RaisesErrorAndFails()
    {
        // The non-public static DirectoryPath is cleared by reflection to reach the uninitialized
        // state. The finally block restores it so later tests keep a configured runtime.
        PropertyInfo directory = typeof(NativeRuntime).GetProperty(nameof(NativeRuntime.DirectoryPath), BindingFlags.Static | BindingFlags.NonPublic)!;
        object? configured = directory.GetValue(null);
        string? error = null;
        EventHandler<string> onError = (_, message) => error = message;
        Ios.Error += onError;
        try
        {
            directory.SetValue(null, null);

            Assert.False(Ios.RegisterEvent());
            Assert.Equal("Chưa gọi Ios.Initialize(iosDir).", error);
            Assert.False(Ios.IsRegistered);
        }
        finally
        {
            Ios.Error -= onError;
            directory.SetValue(null, configured);
        }
    }
}
