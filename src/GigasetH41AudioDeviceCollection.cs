/*
 * Maintains the list of headsets the client sees. Initialize and DeviceChangedEvent both query USB
 * devices by the vendor and product IDs and drop listed devices whose HID path is gone. Then, for
 * each distinct USB name, they match new entries to render and capture volume controls and create
 * a device for each full match. Devices already in the list only get their control port reopened
 * during a rescan. Count, the enumerator and the 1-based Item all read the same list.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Collections;

using System.Runtime.InteropServices;

using HidLibraryDll;
using IpPbx.Client.AudioDevices.SDK;

namespace IpPbx.Client.Devices.Audio.Plugins.Gigaset.H41
{
    [ComVisible(true),
    Guid("7FEB3FB9-2843-4011-BBE9-0C23372B384E"),
    ClassInterface(ClassInterfaceType.None)]

    public class GigasetH41AudioDeviceCollection : AudioDeviceCollection
    {
        /// <summary>
        /// Headsets exposed through Count, Item and the enumerator. Only GigasetH41AudioDevice
        /// instances are added, and the loops below cast each element to that type.
        /// </summary>
        List<IAudioDevice> audioDeviceList = new List<IAudioDevice>();

        /// <summary>
        /// Linear search by HID path that returns the first listed device whose ControlPath equals
        /// the entry's hid_path.
        /// </summary>
        private bool DeviceInListSet(USBDevice.USBDeviceInfo device_info, out GigasetH41AudioDevice device)
        {
            device = null;

            foreach (GigasetH41AudioDevice d in this.audioDeviceList)
            {
                if (d.ControlPath == device_info.hid_path)
                {
                    device = d;
                    return true;
                }
            }

            return false;
        }

        private void ClearRemovedDevice(ref USBDevice.USBDeviceInfo[] UsbDeviceSet)
        {
            bool find;

            // Iterates a copy so that Remove can run inside the loop. A device stays only if some
            // USB entry still reports its HID path.
            foreach (GigasetH41AudioDevice d in this.audioDeviceList.ToList())
            {
                find = false;

                foreach (USBDevice.USBDeviceInfo UsbDeviceInfo in UsbDeviceSet)
                {
                    if (d.ControlPath == UsbDeviceInfo.hid_path)
                    {
                        find = true;
                    }
                }

                if (false == find)
                {
                    Trace(string.Format("Remove Device {0}", d.ControlPath));
                    this.audioDeviceList.Remove(d);
                }
            }
        }

        /// <summary>
        /// Called once per distinct USB name with the full USB set. Entries already listed,
        /// including those added by an earlier call for another name, only get their control port
        /// reopened. The remaining entries are matched against this name's volume controls, so an
        /// entry left unmatched under one name is tried again under the next.
        /// </summary>
        private void InitAudioControlsDeviceByName(string name, ref USBDevice.USBDeviceInfo[] UsbDeviceSet)
        {
            AudioVolumeControlCollection deviceCollection = new AudioVolumeControlCollectionClass();

            try
            {
                deviceCollection.Initialize(name);

                try
                {
                    int count = deviceCollection.Count;

                    IAudioVolumeControl render = null;
                    IAudioVolumeControl capture = null;
                    string deviceName = string.Empty;
    
                    foreach (USBDevice.USBDeviceInfo UsbDeviceInfo in UsbDeviceSet)
                    {
                        GigasetH41AudioDevice AudioDevice;

                        if (true == DeviceInListSet(UsbDeviceInfo, out AudioDevice))
                        {
                            AudioDevice.TryOpenControlPort();
                            continue;
                        }

                        capture = null;
                        deviceName = null;

                        // Scans every control. A render control whose GUID equals the entry's
                        // render GUID supplies the endpoint and the device name. A capture control
                        // matching the entry's capture GUID supplies the capture endpoint.
                        for (uint i = 0; i < count; ++i)
                        {
                            IAudioVolumeControl ctrl = deviceCollection.GetAudioVolumeControl(i) as IAudioVolumeControl;
                            
                            if (null != ctrl)
                            {
                                if (ctrl.DataFlow == AudioDeviceDataFlow.adfRender && ctrl.GUID == UsbDeviceInfo.render)
                                {
                                    render = ctrl;

                                    deviceName = ctrl.FriendlyName;
                                }

                                if (ctrl.DataFlow == AudioDeviceDataFlow.adfCapture && ctrl.GUID == UsbDeviceInfo.capture)
                                {
                                    capture = ctrl;
                                }
                            }
                        }

                        // A device is created only when render, capture and a name were all found.
                        // Otherwise the entry stays unlisted until a later scan.
                        if (null != render && null != capture && null != deviceName)
                        {
                            this.audioDeviceList.Add(new GigasetH41AudioDevice(name, deviceName, render, capture, UsbDeviceInfo.hid_path));
                        }
                    }
                }
                finally
                {
                    // UnInitialize runs in the inner finally, reached only after Initialize
                    // succeeded. The outer finally releases the COM object even when Initialize
                    // throws.
                    deviceCollection.UnInitialize();
                }
            }
            finally
            {
                Marshal.ReleaseComObject(deviceCollection);
                deviceCollection = null;
            }
        }

        #region COM INTERFACE

        public override int Count
        {
            get
            {
                return this.audioDeviceList.Count;
            }
        }

        public override IEnumerator GetEnumerator()
        {
            return this.audioDeviceList.GetEnumerator();
        }

        public override void Initialize(string bstrRegKey)
        {
            try
            {
                // Exceptions are traced and swallowed, so a failure mid-scan keeps whatever the
                // list held at that point. A null result leaves the list untouched here, whereas
                // DeviceChangedEvent clears it.
                USBDevice.USBDeviceInfo[] UsbDeviceSet = USBDevice.GetUSBDevice(GigasetH41.DEVICE_VENDOR_ID, GigasetH41.DEVICE_PRODUCT_ID);
                if (null != UsbDeviceSet)
                {
                    ClearRemovedDevice(ref UsbDeviceSet);

                    List<String> list = new List<string>();
                    foreach (USBDevice.USBDeviceInfo info in UsbDeviceSet)
                    {
                        list.Add(info.name);
                    }
                    // Duplicate names are removed so that each volume control collection is built
                    // once per name.
                    list = list.Distinct().ToList<String>();

                    foreach (String name in list)
                    {
                        InitAudioControlsDeviceByName(name, ref UsbDeviceSet);
                    }
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);

            }
        }

        public override void DeviceChangedEvent()
        {
            Trace("DeviceChangedEvent");
            try
            {
                USBDevice.USBDeviceInfo[] UsbDeviceSet = USBDevice.GetUSBDevice(GigasetH41.DEVICE_VENDOR_ID, GigasetH41.DEVICE_PRODUCT_ID);   
                if (null != UsbDeviceSet)
                {
                    ClearRemovedDevice(ref UsbDeviceSet);

                    List<String> list = new List<string>();
                    foreach (USBDevice.USBDeviceInfo info in UsbDeviceSet)
                    {
                        list.Add(info.name);
                    }
                    list = list.Distinct().ToList<String>();

                    foreach (String name in list)
                    {
                        InitAudioControlsDeviceByName(name, ref UsbDeviceSet);
                    }
                }
                else
                {
                    // No matching USB device was found, so every listed headset is dropped.
                    this.audioDeviceList.Clear();
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }

            // The base handler runs after the list is updated, including when the scan threw.
            base.DeviceChangedEvent();
        }

        public override Object Item(Object index)
        {
            Object device = null;

            try
            {
                // Indexes are 1-based: index 1 returns element 0. An out-of-range index throws,
                // and the catch traces it before null is returned. A non-numeric index also ends
                // in the catch and returns null. An empty list returns null without a trace.
                if (0 < this.audioDeviceList.Count)
                {
                    int i = Convert.ToInt32(index);
                    i--;
                    if (i < 0 || i >= this.audioDeviceList.Count)
                    {
                        Trace(string.Format("Requested i: {0}, Count: {1} -> throwing ArgumentOutOfRangeException.", i, this.audioDeviceList.Count));

                        throw new ArgumentOutOfRangeException();

                    }

                    device = this.audioDeviceList[i];
                }
            }
            catch (Exception ex)
            {
                TraceException(ex);
            }

            return device;
        }

        public override string PluginFriendlyName
        {
            get
            {
                return "GigasetH41 PlugIn";
            }
        }

        public override string PluginVersion
        {
            get
            {
                return "1.0.0.0";
            }
        }

        /// <summary>
        /// Does nothing; the device list and the devices in it are kept as they are.
        /// </summary>
        public override void UnInitialize()
        {

        }

        #endregion

    }
}
