/*
 * Unit tests for the pure helpers behind device data: the flat plist reader, the N/A fallbacks,
 * the iBoot-to-iOS version table, the name choice in IosDevice.ToString, and the mode and
 * error-code mapping. None of them depend on devices being present.
 */
using System.Collections.Generic;
using IosDeviceKit.Internal;
using IosDeviceKit.Native;
using Xunit;

namespace IosDeviceKit.Tests;

public class RulesTests
{
    [Fact]
    public void PlistParser_ReadsTopLevelScalarsOnly()
    {
        // Only scalars directly under the top dict are kept. A nested dict or array is skipped
        // along with its key, and a value with no key before it is dropped. The true and false
        // tags become the strings true and false.
        Dictionary<string, string> values = PlistParser.ParseFlatDictionary(
            "<plist><dict><string>no key</string><key>Name</key><string>Phone</string><key>Count</key><integer>7</integer>" +
            "<key>On</key><true/><key>Off</key><false/><key>Nested</key><dict><key>Inner</key><string>x</string></dict>" +
            "<key>List</key><array><string>a</string></array><key>After</key><data>AQI=</data></dict></plist>");

        // Lookups with name and COUNT succeed, so the returned dictionary ignores key case.
        Assert.Equal("Phone", values["name"]);
        Assert.Equal("7", values["COUNT"]);
        Assert.Equal("true", values["On"]);
        Assert.Equal("false", values["Off"]);
        Assert.Equal("AQI=", values["After"]);
        Assert.False(values.ContainsKey("Nested"));
        Assert.False(values.ContainsKey("Inner"));
        Assert.False(values.ContainsKey("List"));
        Assert.DoesNotContain("no key", values.Values);
        // Blank input gives an empty dictionary.
        Assert.Empty(PlistParser.ParseFlatDictionary(" "));
    }

    [Fact]
    public void PlistParser_GetAndGetFirst_GiveNotAvailableForMissingOrBlank()
    {
        var values = new Dictionary<string, string> { ["A"] = " ", ["B"] = "b" };

        // A blank value counts as missing. GetFirst returns the first key with a real value: C is
        // absent and A is blank, so B's value b wins.
        Assert.Equal("N/A", PlistParser.Get(values, "A"));
        Assert.Equal("N/A", PlistParser.Get(values, "C"));
        Assert.Equal("b", PlistParser.Get(values, "B"));
        Assert.Equal("b", PlistParser.GetFirst(values, "C", "A", "B"));
        Assert.Equal("N/A", PlistParser.GetFirst(values, "C", "A"));
    }

    [Fact]
    public void IBootIosMapper_GetIosVersion_TrimsAndIgnoresCase()
    {
        // Input is trimmed and matched without regard to case. iBoot-294.0 gives null even though
        // it shares a prefix with iBoot-294, so the whole string must match.
        Assert.Equal("2.0", IBootIosMapper.GetIosVersion("  IBOOT-294\r\n"));
        Assert.Equal("18.0", IBootIosMapper.GetIosVersion("iBoot-11881.0.285.0.3~32"));
        Assert.Null(IBootIosMapper.GetIosVersion("iBoot-294.0"));
        Assert.Null(IBootIosMapper.GetIosVersion(" "));
    }

    [Fact]
    public void IBootIosMapper_FillIosIfMissing_FillsOnlyAbsentVersions()
    {
        var placeholder = new IosDevice { ProductVersion = " n/a ", IBootVersion = "iBoot-1537.9.55~11" };
        var blank = new IosDevice { ProductVersion = "", IBootVersion = "iBoot-294" };
        var real = new IosDevice { ProductVersion = "17.0", IBootVersion = "iBoot-294" };
        var unknown = new IosDevice { ProductVersion = "N/A", IBootVersion = "iBoot-1" };

        IBootIosMapper.FillIosIfMissing(placeholder);
        IBootIosMapper.FillIosIfMissing(blank);
        IBootIosMapper.FillIosIfMissing(real);
        IBootIosMapper.FillIosIfMissing(unknown);

        // A placeholder such as " n/a " is replaced whatever its case and padding, a real version
        // stays, and an unknown iBoot leaves N/A in place.
        Assert.Equal("6.1.3", placeholder.ProductVersion);
        Assert.Equal("2.0", blank.ProductVersion);
        Assert.Equal("17.0", real.ProductVersion);
        Assert.Equal("N/A", unknown.ProductVersion);
    }

    [Fact]
    public void IosDevice_ToString_FallsBackThroughTheNames()
    {
        // The name is chosen from MarketingName, then DeviceName, then ProductType, then Apple
        // device, skipping blank and N/A values. The serial is appended in brackets only when it
        // is a real value.
        Assert.Equal("[Normal] iPhone 8 [F17A]",
            new IosDevice { Mode = IosMode.Normal, MarketingName = "iPhone 8", DeviceName = "Phone", SerialNumber = "F17A" }.ToString());
        Assert.Equal("[Recovery] Phone",
            new IosDevice { Mode = IosMode.Recovery, MarketingName = "n/a", DeviceName = "Phone", SerialNumber = "N/A" }.ToString());
        Assert.Equal("[Dfu] iPhone10,3",
            new IosDevice { Mode = IosMode.Dfu, MarketingName = " ", DeviceName = "N/A", ProductType = "iPhone10,3", SerialNumber = " " }.ToString());
        Assert.Equal("[Normal] Apple device [F17B]",
            new IosDevice { Mode = IosMode.Normal, ProductType = "N/A", SerialNumber = "F17B" }.ToString());
    }

    [Fact]
    public void RecoveryNative_ModeToIosMode_FoldsTheUsbModes()
    {
        // 0x1280 and 0x1283 both fold to Recovery, and an unmapped value such as 0 gives Unknown.
        Assert.Equal(IosMode.Recovery, RecoveryNative.ModeToIosMode(0x1280));
        Assert.Equal(IosMode.Recovery, RecoveryNative.ModeToIosMode(0x1283));
        Assert.Equal(IosMode.Dfu, RecoveryNative.ModeToIosMode(0x1227));
        Assert.Equal(IosMode.Wtf, RecoveryNative.ModeToIosMode(0x1222));
        Assert.Equal(IosMode.PortDfu, RecoveryNative.ModeToIosMode(0xF00C));
        Assert.Equal(IosMode.Unknown, RecoveryNative.ModeToIosMode(0));
    }

    [Fact]
    public void RecoveryNative_ErrorName_NamesKnownCodes()
    {
        // Known codes get names, including -255. Any other code falls back to Error followed by
        // the number.
        Assert.Equal("Success", RecoveryNative.ErrorName(0));
        Assert.Equal("No device", RecoveryNative.ErrorName(-1));
        Assert.Equal("Timeout", RecoveryNative.ErrorName(-11));
        Assert.Equal("Unknown error", RecoveryNative.ErrorName(-255));
        Assert.Equal("Error -12", RecoveryNative.ErrorName(-12));
    }
}
