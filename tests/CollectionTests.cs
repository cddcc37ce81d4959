using System.Linq;
using IpPbx.Client.AudioDevices.SDK;
using IpPbx.Client.Devices.Audio.Plugins.Gigaset.H41;
using Stubs;
using Xunit;

public class CollectionTests : MachineTest
{
    [Fact]
    public void Initialize_lists_one_device_per_plugged_H41()
    {
        var first = Plug("0001");
        var second = Plug("0002");
        Plug("0003", vendorId: 0x0b0e);
        // An endpoint without a container id does not stop the scan.
        Machine.VirtualEndpoints.Add("Virtual Cable");

        var collection = Initialized();

        Assert.Equal("GigasetH41 PlugIn", collection.PluginFriendlyName);
        Assert.Equal("1.0.0.0", collection.PluginVersion);
        Assert.Equal(2, collection.Count);
        var devices = new[] { (GigasetH41AudioDevice)collection.Item(1), (GigasetH41AudioDevice)collection.Item(2) };
        Assert.Equal(devices, collection.Cast<GigasetH41AudioDevice>());
        Assert.All(devices, d => Assert.Equal("Gigaset ION (Speakers (Gigaset ION))", d.FriendlyName));
        Assert.Equal(
            new[] { first, second }.Select(h => h.RenderGuid.ToString("B") + h.CaptureGuid.ToString("B")).OrderBy(s => s),
            devices.Select(d => d.GetSoundChannelID(SoundChannel.SC_PRIMARY) + d.GetSoundChannelID(SoundChannel.SC_SECONDARY)).OrderBy(s => s));
    }

    [Fact]
    public void DeviceChangedEvent_follows_plugging()
    {
        var first = Plug("0001");
        var collection = Initialized();
        int notifications = 0, hooks = 0;
        collection.DeviceListChanged += (sender, e) => notifications++;
        ((GigasetH41AudioDevice)collection.Item(1)).OnHook += (hookOff, mode) => hooks++;

        var second = Plug("0002");
        collection.DeviceChangedEvent();
        Assert.Equal(2, collection.Count);
        Assert.Equal(1, notifications);
        // The listed device's control port was reopened.
        first.SendInputReport(0x02, 0x01, 0x00, 0x02);
        Assert.Equal(1, hooks);

        Unplug(first);
        collection.DeviceChangedEvent();
        Assert.Equal(1, collection.Count);
        Assert.Equal(second.HidPath, ((GigasetH41AudioDevice)collection.Item(1)).ControlPath);

        Unplug(second);
        collection.DeviceChangedEvent();
        Assert.Equal(0, collection.Count);
        Assert.Equal(3, notifications);
    }

    [Fact]
    public void Item_is_one_based_and_null_out_of_range()
    {
        Plug("0001");
        var collection = Initialized();

        Assert.NotNull(collection.Item(1));
        Assert.Null(collection.Item(0));
        Assert.Null(collection.Item(2));
    }

    [Fact]
    public void Initialize_with_nothing_plugged_keeps_the_list_and_DeviceChangedEvent_clears_it()
    {
        var headset = Plug("0001");
        var collection = Initialized();
        Unplug(headset);

        collection.Initialize("");
        Assert.Equal(1, collection.Count);

        collection.DeviceChangedEvent();
        Assert.Equal(0, collection.Count);
    }
}
