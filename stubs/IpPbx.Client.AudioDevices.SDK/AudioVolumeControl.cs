// Stand-in for the IpPbx client's plug-in SDK (the host program that loads the plug-in): the
// client's volume controls of the audio endpoints, here those of the headsets plugged into the
// stand-in machine (stubs/Machine.cs).
using System;
using System.Collections.Generic;
using Stubs;

namespace IpPbx.Client.AudioDevices.SDK
{
    public enum AudioDeviceDataFlow { adfRender, adfCapture }

    public interface IAudioVolumeControl
    {
        Guid GUID { get; }
        string GUIDAsString { get; }
        string FriendlyName { get; }
        AudioDeviceDataFlow DataFlow { get; }
        float Volume { get; }
        /// <summary>
        /// 0 when the endpoint is active.
        /// </summary>
        int IsActive { get; }
    }

    public interface IAudioVolumeControlCollection
    {
        void Initialize(string name);
        int Count { get; }
        object GetAudioVolumeControl(uint index);
        void UnInitialize();
    }

    public interface AudioVolumeControlCollection : IAudioVolumeControlCollection
    {
    }

    public class AudioVolumeControlCollectionClass : AudioVolumeControlCollection
    {
        readonly List<IAudioVolumeControl> controls = new List<IAudioVolumeControl>();

        /// <summary>
        /// Takes the render and capture controls of the plugged headsets whose device name is name.
        /// </summary>
        public void Initialize(string name)
        {
            foreach (Headset headset in Machine.Plugged)
            {
                if (headset.Name == name)
                {
                    controls.Add(new VolumeControl(headset.RenderGuid, "Speakers (" + name + ")", AudioDeviceDataFlow.adfRender, headset.RenderVolume));
                    controls.Add(new VolumeControl(headset.CaptureGuid, "Microphone (" + name + ")", AudioDeviceDataFlow.adfCapture, headset.CaptureVolume));
                }
            }
        }

        public int Count { get { return controls.Count; } }

        public object GetAudioVolumeControl(uint index) { return controls[(int)index]; }

        public void UnInitialize() { controls.Clear(); }

        class VolumeControl : IAudioVolumeControl
        {
            public VolumeControl(Guid guid, string friendlyName, AudioDeviceDataFlow dataFlow, float volume)
            {
                GUID = guid;
                FriendlyName = friendlyName;
                DataFlow = dataFlow;
                Volume = volume;
            }

            public Guid GUID { get; }
            public string GUIDAsString { get { return GUID.ToString("B"); } }
            public string FriendlyName { get; }
            public AudioDeviceDataFlow DataFlow { get; }
            public float Volume { get; }
            public int IsActive { get { return 0; } }
        }
    }
}
