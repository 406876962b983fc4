/*
 * Device modes, with Unknown for unrecognized native codes.
 */
namespace IosDeviceKit;

public enum IosMode
{
    Normal,
    Recovery,
    Dfu,
    Wtf,
    PortDfu,
    Unknown
}
