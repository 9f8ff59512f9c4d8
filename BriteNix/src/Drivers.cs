/*
 * Driver kinds assigned during device lookup; GetDeviceList drops devices left Unknown.
 */
namespace BriteNix
{
    public enum Drivers
    {
        MinotroSerial,
        XL2DMX,
        Unknown
    }
}
