// Stand-in for the IpPbx client's plug-in SDK (the host program that loads the plug-in): the base
// class of a plug-in's device list, with only what the plug-in and the example call.
using System;
using System.Collections;

namespace IpPbx.Client.AudioDevices.SDK
{
    public abstract class AudioDeviceCollection : IEnumerable
    {
        /// <summary>
        /// Tells the client that the plug-in's list of devices changed.
        /// </summary>
        public event EventHandler DeviceListChanged;

        protected void Trace(string text) { Console.WriteLine(text); }
        protected void TraceException(Exception ex) { Console.WriteLine(ex); }

        public abstract int Count { get; }
        public abstract IEnumerator GetEnumerator();
        public abstract void Initialize(string bstrRegKey);
        public abstract object Item(object index);
        public abstract string PluginFriendlyName { get; }
        public abstract string PluginVersion { get; }
        public abstract void UnInitialize();

        public virtual void DeviceChangedEvent()
        {
            DeviceListChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
