// Does the IpPbx client's part with one stand-in H41 headset plugged into the stand-in machine.
using System;
using IpPbx.Client.Devices.Audio.Plugins.Gigaset.H41;
using Stubs;

var headset = new Headset(GigasetH41.DEVICE_VENDOR_ID, GigasetH41.DEVICE_PRODUCT_ID, "0001", "Gigaset ION");
Machine.Plug(headset);

var plugin = new GigasetH41AudioDeviceCollection();
plugin.DeviceListChanged += (sender, e) => Console.WriteLine("client: device list changed");
Console.WriteLine($"client: {plugin.PluginFriendlyName} {plugin.PluginVersion}");
plugin.Initialize("");
Console.WriteLine($"client: Count {plugin.Count}");
foreach (GigasetH41AudioDevice d in plugin)
{
    Console.WriteLine($"client: device {d.FriendlyName}");
}

var device = (GigasetH41AudioDevice)plugin.Item(1);
device.OnHook += (hookOff, mode) => Console.WriteLine($"client: OnHook({hookOff}, {mode})");
device.OnMute += muted => Console.WriteLine($"client: OnMute({muted})");
device.OnRejectCall += () => Console.WriteLine("client: OnRejectCall");
device.Open();
device.SetRinger(true, true);
headset.SendInputReport(0x02, 0x01, 0x00, 0x02);
device.SetHookedOff(true);
headset.SendInputReport(0x02, 0x09, 0x00, 0x02);
device.SetMuted(true);
headset.SendInputReport(0x02, 0x89, 0x00, 0x02);
device.SetDisplayCallerInfo("+49 89 1234567");
foreach (var r in headset.OutputReports)
{
    Console.WriteLine($"headset: output report {r.reportID}: {BitConverter.ToString(r.reportBuff)}");
}
device.Close();

Machine.Unplug(headset);
plugin.DeviceChangedEvent();
Console.WriteLine($"client: Count {plugin.Count}");
plugin.UnInitialize();
