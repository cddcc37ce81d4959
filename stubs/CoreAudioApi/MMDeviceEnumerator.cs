// Replacement for the CoreAudioApi wrapper of Windows Core Audio endpoints: only the members that
// USBAudio calls. The endpoints are those of the stand-in machine (stubs/Machine.cs): its virtual
// ones, then one render and one capture endpoint of each plugged headset, all active.
using System;
using System.Collections.Generic;
using Stubs;

namespace CoreAudioApi
{
    public enum EDataFlow { eRender, eCapture }

    public enum EDeviceState { DEVICE_STATE_ACTIVE = 0x00000001 }

    public struct PropertyKey
    {
        public Guid fmtid;
        public int pid;
    }

    public class PropertyStoreProperty
    {
        public PropertyKey Key { get; set; }
        public object Value { get; set; }
    }

    public class PropertyStore
    {
        readonly List<PropertyStoreProperty> properties = new List<PropertyStoreProperty>();

        internal void Add(string fmtid, int pid, object value)
        {
            properties.Add(new PropertyStoreProperty { Key = new PropertyKey { fmtid = new Guid(fmtid), pid = pid }, Value = value });
        }

        public int Count { get { return properties.Count; } }
        public PropertyStoreProperty this[int index] { get { return properties[index]; } }
    }

    public class MMDevice
    {
        public PropertyStore Properties { get; } = new PropertyStore();
    }

    public class MMDeviceCollection
    {
        internal readonly List<MMDevice> devices = new List<MMDevice>();

        public int Count { get { return devices.Count; } }
        public MMDevice this[int index] { get { return devices[index]; } }
    }

    public class MMDeviceEnumerator
    {
        /// <summary>
        /// Every stand-in endpoint is active, so the state mask keeps them all.
        /// </summary>
        public MMDeviceCollection EnumerateAudioEndPoints(EDataFlow dataFlow, EDeviceState dwStateMask)
        {
            MMDeviceCollection endpoints = new MMDeviceCollection();
            foreach (string name in Machine.VirtualEndpoints)
            {
                MMDevice endpoint = new MMDevice();
                endpoint.Properties.Add("b3f8fa53-0004-438e-9003-51a46e139bfc", 6, name);
                endpoint.Properties.Add("1da5d803-d492-4edd-8c23-e0c0ffee7f0e", 4, Guid.NewGuid().ToString("B"));
                endpoints.devices.Add(endpoint);
            }
            foreach (Headset headset in Machine.Plugged)
            {
                MMDevice endpoint = new MMDevice();
                endpoint.Properties.Add("b3f8fa53-0004-438e-9003-51a46e139bfc", 6, headset.Name);
                endpoint.Properties.Add("b3f8fa53-0004-438e-9003-51a46e139bfc", 2, "{1}." + headset.AudioFunctionId);
                Guid guid = dataFlow == EDataFlow.eRender ? headset.RenderGuid : headset.CaptureGuid;
                endpoint.Properties.Add("1da5d803-d492-4edd-8c23-e0c0ffee7f0e", 4, guid.ToString("B"));
                endpoints.devices.Add(endpoint);
            }
            return endpoints;
        }
    }
}
