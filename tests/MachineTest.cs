/*
 * Base for tests that plug headsets into the process-wide Machine and keep track of them. Dispose
 * unplugs whatever is still plugged and clears the virtual endpoints, so each test starts from an
 * empty machine.
 */
using System;
using System.Collections.Generic;
using IpPbx.Client.Devices.Audio.Plugins.Gigaset.H41;
using Stubs;
using Xunit;

// The stand-in machine is process-wide state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Plugs stand-in headsets into the stand-in machine and unplugs them after the test.
/// </summary>
public abstract class MachineTest : IDisposable
{
    /// <summary>
    /// Headsets plugged and not yet unplugged. Unplug drops its entry, so Dispose does not unplug
    /// it a second time.
    /// </summary>
    readonly List<Headset> plugged = new List<Headset>();

    /// <summary>
    /// The vendor ID can be overridden, while the product ID always stays the Gigaset one.
    /// </summary>
    protected Headset Plug(string serial, string name = "Gigaset ION", ushort vendorId = GigasetH41.DEVICE_VENDOR_ID)
    {
        var headset = new Headset(vendorId, GigasetH41.DEVICE_PRODUCT_ID, serial, name);
        Machine.Plug(headset);
        plugged.Add(headset);
        return headset;
    }

    protected void Unplug(Headset headset)
    {
        Machine.Unplug(headset);
        plugged.Remove(headset);
    }

    public void Dispose()
    {
        foreach (var headset in plugged)
        {
            Machine.Unplug(headset);
        }
        // Virtual endpoints are also left over between tests, so they are cleared here.
        Machine.VirtualEndpoints.Clear();
    }

    protected static GigasetH41AudioDeviceCollection Initialized()
    {
        var collection = new GigasetH41AudioDeviceCollection();
        collection.Initialize("");
        return collection;
    }
}
