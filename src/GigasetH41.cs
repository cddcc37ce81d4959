/*
 * Holds the USB vendor and product IDs that the collection searches for.
 */
namespace IpPbx.Client.Devices.Audio.Plugins.Gigaset.H41
{
    public class GigasetH41
    {
        public const ushort DEVICE_VENDOR_ID = 7813;
        public const ushort DEVICE_PRODUCT_ID = 4381;
    }
}
