/*
 * Three device kinds with fixed integer values: desktop 0, tablet 1, phone 2.
 */
namespace Selbevan.Client
{
    public enum DeviceClass
    {
        Desktop = 0,
        Tablet = 1,
        Phone = 2,
    }
}
