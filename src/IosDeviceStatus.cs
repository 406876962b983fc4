/*
 * States a device can be reported in.
 */
namespace IosDeviceKit;

public enum IosDeviceStatus
{
    Connected,
    WaitingForTrust,
    Locked,
    Trusted,
    Disconnected,
    Error
}
