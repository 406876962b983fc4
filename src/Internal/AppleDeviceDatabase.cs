/*
 * Looks up a readable display name for a product type string in libirecovery's built-in device
 * table. It returns null instead of throwing when the input is blank or "N/A", the native lookup
 * fails, or the entry has no usable name.
 */
using System;
using System.Runtime.InteropServices;
using IosDeviceKit.Native;

namespace IosDeviceKit.Internal;

internal static class AppleDeviceDatabase
{
    internal static string? GetMarketingName(string productType)
    {
        // "N/A" is the placeholder PlistParser.Get returns for missing values, so it counts as no
        // input.
        if (string.IsNullOrWhiteSpace(productType) ||
            string.Equals(productType, "N/A", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        try
        {
            if (RecoveryNative.irecv_devices_get_device_by_product_type(productType, out var pointer) != 0 ||
                pointer == IntPtr.Zero)
            {
                return null;
            }

            // Copies the native entry into a managed struct so DisplayName can be read at its
            // field offset.
            var device = Marshal.PtrToStructure<RecoveryNative.DatabaseDevice>(pointer);
            if (device.DisplayName == IntPtr.Zero)
            {
                return null;
            }

            var displayName = Marshal.PtrToStringAnsi(device.DisplayName);
            return string.IsNullOrWhiteSpace(displayName) ? null : displayName;
        }
        catch
        {
            return null;
        }
    }
}
