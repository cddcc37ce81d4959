// Stand-in for the IpPbx client's plug-in SDK (the host program that loads the plug-in): the
// audio device types, its events and the device base class, with only what the plug-in and the
// example call.
using System;
using System.Runtime.InteropServices;

namespace IpPbx.Client.AudioDevices.SDK
{
    public enum AudioMode { AM_UNKNOWN, AM_RINGING, AM_HANDFREE, AM_HANDSET }

    [Flags]
    public enum AudioModeField { AM_RINGING = 0x01, AM_HANDSET = 0x02 }

    public enum SoundChannel { SC_PRIMARY, SC_SECONDARY, SC_MAXIMUM }

    /// <summary>
    /// The COM source interface: the events a device raises to the client.
    /// </summary>
    [ComVisible(true), InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface _IAudioDeviceEvents
    {
        void OnHook(int hookOff, AudioMode mode);
        void OnMute(int muted);
        void OnRejectCall();
    }

    public delegate void _IAudioDeviceEvents_OnHookEventHandler(int hookOff, AudioMode mode);
    public delegate void _IAudioDeviceEvents_OnMuteEventHandler(int muted);
    public delegate void _IAudioDeviceEvents_OnRejectCallEventHandler();

    /// <summary>
    /// A device as the plug-in's collection lists it.
    /// </summary>
    public interface IAudioDevice
    {
    }

    public abstract class AudioDevice : IAudioDevice, IDisposable
    {
        public event _IAudioDeviceEvents_OnHookEventHandler OnHook;
        public event _IAudioDeviceEvents_OnMuteEventHandler OnMute;
        public event _IAudioDeviceEvents_OnRejectCallEventHandler OnRejectCall;

        public AudioMode CurrentAudioMode { get; set; } = AudioMode.AM_UNKNOWN;

        protected void FireOnHook(int hookOff, AudioMode mode) { OnHook?.Invoke(hookOff, mode); }
        protected void FireOnMute(int muted) { OnMute?.Invoke(muted); }
        protected void FireOnRejectCall() { OnRejectCall?.Invoke(); }

        /// <summary>
        /// Writes a line to the client's trace, which is standard output here.
        /// </summary>
        protected void Trace(string text) { Console.WriteLine(text); }

        public virtual void Open() { }
        public virtual void Close() { }

        public abstract string FriendlyName { get; }
        public abstract ushort GetDefaultVolume(AudioMode am, SoundChannel sc);
        public abstract string GetSoundChannelID(SoundChannel sc);
        public abstract bool IsChannelUsedByDevice(IAudioVolumeControl ctrl);
        public abstract bool IsSoundChannelSupported(AudioMode am, SoundChannel sc);
        public abstract AudioModeField PreferredAudioModes { get; }
        public abstract AudioModeField SupportedAudioModes { get; }
        public abstract void SetHookedOff(bool hookedOff);
        public abstract void SetMuted(bool muted);
        public abstract void SetDisplayCallerInfo(string bstrCallerInfo);
        public abstract void SetRinger(bool ringing, bool isRingingDevice);

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing) { }
    }
}
