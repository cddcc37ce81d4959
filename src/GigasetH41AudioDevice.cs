/*
 * Represents one connected headset to the client's audio device layer, pairing its render and
 * capture endpoints with a HID control port opened by path. Input reports arrive in
 * DelegateDataReceived, which compares byte 0 with the previously seen bits and with the client's
 * own flags, then raises reject, mute and hook events. Client calls to SetHookedOff, SetMuted and
 * SetRinger update the shared control_device_state byte and write it back to the device through
 * control_device. Open and Close reset the remembered input bits when they change the port's
 * state. Dispose writes zero before closing the port.
 */
using System;
using System.Runtime.InteropServices;

using IpPbx.Client.AudioDevices.SDK;

using HidLibraryDll;
using CoreAudioApi;

namespace IpPbx.Client.Devices.Audio.Plugins.Gigaset.H41
{
    [ComVisible(true),
    Guid("97645DB0-5B06-48CA-9F4E-DF22D5AF3960"),
    ClassInterface(ClassInterfaceType.None),
    ComSourceInterfaces(typeof(_IAudioDeviceEvents))]

    public class GigasetH41AudioDevice : AudioDevice
    {
       /// <summary>
       /// Render and capture endpoints for this headset. The constructor and the channel lookups
       /// below check each for null before use.
       /// </summary>
       IAudioVolumeControl renderControl;
       IAudioVolumeControl captureControl;

       string name = string.Empty;
       string deviceName = string.Empty;
       /// <summary>
       /// HID device path that OpenDevice receives. It is exposed as ControlPath, which the
       /// collection compares with enumerated paths to tell whether a headset is already listed.
       /// </summary>
       string control_path = string.Empty;

       /// <summary>
       /// First byte of the last state report handled (report ID 2, byte 2 equal to 0x02). It is
       /// XORed with each new report to find which control bits changed. Open and Close reset it to
       /// 0, so after reopening any set bit counts as a change.
       /// </summary>
       uint control_input_state = 0;
       /// <summary>
       /// Flags from DEVICE_STATE_BIT_FILED, as last set by the client through SetHookedOff,
       /// SetMuted and SetRinger. They are written to the device as byte 0 of each output report.
       /// They are also compared with incoming hook and mute bits, so a mismatch raises an event
       /// even when the device's bits did not change.
       /// </summary>
       uint control_device_state = 0;

       
       private Hid control_interface = new Hid();

       public GigasetH41AudioDevice(string name, string deviceName, IAudioVolumeControl render, IAudioVolumeControl capture, string control_path)
       {
           // A null or empty name falls back to the fixed display name; deviceName is kept as
           // given.
           this.name = (string.IsNullOrEmpty(name) == true ? "Gigaset ION" : name);
           this.deviceName = deviceName;
           this.renderControl = render;
           this.captureControl = capture;
           this.control_path = control_path;

           if (render != null)
           { 
               Trace(string.Format("render GUID:{0}", render.GUIDAsString)); 
           }

           if (capture != null) 
           {
               Trace(string.Format("capture GUID:{0}", capture.GUIDAsString)); 
           }

           Trace(control_path);
           Trace(FriendlyName);

           if (render != null)
           { 
               Trace(render.IsActive == 0 ? "render Active" : "render not Active"); 
           }

           if (capture != null)
           { 
               Trace(capture.IsActive == 0 ? "captureControl Active" : "captureControl not Active"); 
           }

           // The handler is attached once, here. Open and TryOpenControlPort only open the port,
           // so reopening does not attach it twice.
           control_interface.DataReceived += new Hid.DelegateDataReceived(DelegateDataReceived);
       }

       /// <summary>
       /// Opens the HID port if it is closed. Unlike Open, it leaves control_input_state alone and
       /// does not resend control_device_state. The collection calls it for devices it already
       /// holds when it rescans.
       /// </summary>
       public void TryOpenControlPort()
       {
           if (false == control_interface.IsOpen())
           {
               var ret = control_interface.OpenDevice(control_path);
               Trace(string.Format("Open {0} {1}", FriendlyName, ret == Hid.HID_RETURN.SUCCESS ? "Success" : "Failed"));
           }
       }

       public string ControlPath
       {
           get
           {
               return control_path;
           }
       }

       #region Gigaset Input Raport

       /// <summary>
       /// Bits that control_device writes into byte 0 of output reports.
       /// </summary>
       private enum DEVICE_STATE_BIT_FILED
       {
           HOOK_STATE_E = 0x01,
           MUTE_STATE_E = 0x02,
           RING_STATE_E = 0x04,
           HOLD_STATE_E = 0x10
       }

       /// <summary>
       /// Bits read from byte 0 of input reports.
       /// </summary>
       private enum CONTROL_BIT_FILED
       {
           REJECT_CALL_E = 0x80,
           MUTE_DEVICE_E = 0x08,
           HOOK_SWITCH_E = 0x01
       }

       #endregion

       public void DelegateDataReceived(Object sender, HidLibraryDll.report e)
       {
           // Reports are ignored entirely while the port's input report length is under 4 bytes.
           if(control_interface.InputReportLength < 4 )
               return;

           // Report ID 2 with byte 2 equal to 0x02 is handled as a full state report. Byte 2 equal
           // to 0xFF is handled below as a hook-only report. Every other report is ignored.
           if (0x02 == e.reportID && 0x02 == e.reportBuff[2])
           {
               UInt32 bits;
               UInt32 diff;

               bits = e.reportBuff[0];
               // Changed bits. Example: control_input_state 0x01 and a new byte 0x09 give diff
               // 0x08, so only the mute branch sees a change.
               diff = (bits ^ control_input_state);

               // Reject is raised only on the edge where bit 0x80 turns on; holding it or
               // releasing it raises nothing.
               if ((diff & (uint)CONTROL_BIT_FILED.REJECT_CALL_E) != 0 && ((uint)CONTROL_BIT_FILED.REJECT_CALL_E == (bits & (uint)CONTROL_BIT_FILED.REJECT_CALL_E)))
               { 
                   gui_OnRejectCall();
               }

               // Raised when the mute bit changed, or when the device bit disagrees with the
               // client's MUTE_STATE_E. Example: control_device_state 0x02 (muted) with previous
               // and new bits both 0x00 gives a diff of 0, but the states differ, so
               // gui_OnMute(false) fires. It fires again on each such report until the client
               // calls SetMuted(false).
               if ((diff & (uint)CONTROL_BIT_FILED.MUTE_DEVICE_E) != 0 || ((control_device_state & (uint)DEVICE_STATE_BIT_FILED.MUTE_STATE_E) == 0) != ((bits & (uint)CONTROL_BIT_FILED.MUTE_DEVICE_E) == 0))
               {
                   bool hookMuted = false;

                   if ((uint)CONTROL_BIT_FILED.MUTE_DEVICE_E == (bits & (uint)CONTROL_BIT_FILED.MUTE_DEVICE_E))
                   {
                       hookMuted = true;
                   }

                   gui_OnMute(hookMuted);
               }

               // Same rule for the hook bit against HOOK_STATE_E: an edge, or a mismatch with the
               // client's hook state, raises gui_OnHook with the device's current bit.
               if ((diff & (uint)CONTROL_BIT_FILED.HOOK_SWITCH_E) != 0 || ((control_device_state & (uint)DEVICE_STATE_BIT_FILED.HOOK_STATE_E) == 0) != ((bits & (uint)CONTROL_BIT_FILED.HOOK_SWITCH_E) == 0))
               {
                   bool hookOff = false;

                   if ((uint)CONTROL_BIT_FILED.HOOK_SWITCH_E == (bits & (uint)CONTROL_BIT_FILED.HOOK_SWITCH_E))
                   {
                       hookOff = true;
                   }

                   gui_OnHook(hookOff);
               }

               // Only this report kind updates the stored bits. The 0xFF branch below compares
               // against them but leaves them unchanged.
               this.control_input_state = bits;
           }
           else if (0x02 == e.reportID && 0xFF == e.reportBuff[2])
           {
               UInt32 bits;
               UInt32 diff;

               bits = e.reportBuff[0];
               diff = bits ^ control_input_state;

               // In this branch only a set hook bit acts, and it raises an on-hook event followed
               // by an off-hook event. A cleared bit raises nothing, even when it differs from the
               // client state.
               if ((diff & (uint)CONTROL_BIT_FILED.HOOK_SWITCH_E) != 0 || ((control_device_state & (uint)DEVICE_STATE_BIT_FILED.HOOK_STATE_E) == 0) != ((bits & (uint)CONTROL_BIT_FILED.HOOK_SWITCH_E) == 0))
               {
                   if ((uint)CONTROL_BIT_FILED.HOOK_SWITCH_E == (bits & (uint)CONTROL_BIT_FILED.HOOK_SWITCH_E))
                   {
                       gui_OnHook(false);
                       gui_OnHook(true);
                   }
               }
           }
       }

       /// <summary>
       /// Sends value as one output report: report ID 2, byte 0 holding the low 8 bits of value,
       /// byte 2 set to 0x02, and every other byte zero. The cast keeps only the low byte, which
       /// holds every DEVICE_STATE_BIT_FILED flag. Nothing is sent while the port is closed or its
       /// output report is shorter than 4 bytes.
       /// </summary>
       private void control_device(UInt32 value)
       {
           if (false == control_interface.IsOpen() || control_interface.OutputReportLength < 4)
               return;

           byte[] buf = new byte[control_interface.OutputReportLength];
           report r = new report(0x02,buf);

           buf[0] = (byte)value;
           buf[2] = 0x02;

           control_interface.Write(r);
       }

       public override void Open()
       {
           base.Open();

           if (false == control_interface.IsOpen())
           {
              var ret = control_interface.OpenDevice(control_path);
              Trace(string.Format("Open {0} {1}", FriendlyName, ret == Hid.HID_RETURN.SUCCESS ? "Success" : "Failed"));

              // After a fresh open, the input history is cleared and the client's current hook,
              // mute and ring flags are pushed so the device shows them. If the port was already
              // open, neither step runs.
              control_input_state = 0;
              control_device(control_device_state);
           }
       }

       public override void Close()
       {
           if (control_interface.IsOpen())
           {
               control_interface.CloseDevice();
               Trace(string.Format("Close {0}", FriendlyName));

               // Resets the input history so that, after the next Open, any set bit is treated as
               // a change.
               control_input_state = 0;
               control_device(control_device_state);
           }

           base.Close();
       }

       public override string FriendlyName
       {
           get
           {
               // For example, name "A" and deviceName "B" give "A (B)".
               return string.Format("{0} ({1})", name, deviceName);
           }
       }

       public override ushort GetDefaultVolume(AudioMode am, SoundChannel sc)
        {			
			// Scales the endpoint volume by 100 and truncates to ushort; for example, a Volume of
			// 0.755 gives 75. Any channel other than SC_PRIMARY reads the capture endpoint.
			ushort level = 0;

            if(sc == SoundChannel.SC_PRIMARY)
            {
                level = (ushort)(renderControl.Volume * 100);
            }
            else 
            {
                level = (ushort)(captureControl.Volume * 100);
            }

            return level;
        }

        public override string GetSoundChannelID(SoundChannel sc)
        {
            // SC_PRIMARY maps to the render endpoint, and any other channel below SC_MAXIMUM maps
            // to capture. A channel at or above SC_MAXIMUM, or a null endpoint, yields an empty
            // string.
            if (sc == SoundChannel.SC_PRIMARY)
            {
                if (null != renderControl)
                {
                    return renderControl.GUIDAsString;
                }
            }
            else if (sc < SoundChannel.SC_MAXIMUM)
            {
                if (null != captureControl)
                {
                    return captureControl.GUIDAsString;
                }
            }

            return string.Empty;
        }

        public override bool IsChannelUsedByDevice(IAudioVolumeControl ctrl)
        {
            // A render GUID match returns true at once. Otherwise the result is the capture
            // comparison, and it is false without a comparison only when capture is null.
            if (null != renderControl && ctrl.GUID.Equals(renderControl.GUID))
            {
                return true;
            }
            else if (null != captureControl)
            {
                return ctrl.GUID.Equals(captureControl.GUID);
            }

            return false;
        }

        public override bool IsSoundChannelSupported(AudioMode am, SoundChannel sc)
        {
            // AM_UNKNOWN, AM_RINGING, AM_HANDFREE and AM_HANDSET each accept any channel below
            // SC_MAXIMUM; every other mode returns false.
            switch (am)
            {
                default:
                    {
                        return false;
                    }
                case (AudioMode.AM_UNKNOWN):
                    {
                        return sc < SoundChannel.SC_MAXIMUM;
                    }
                case (AudioMode.AM_RINGING):
                    {
                        return sc < SoundChannel.SC_MAXIMUM;
                    }
                case (AudioMode.AM_HANDFREE):
                    {
                        return sc < SoundChannel.SC_MAXIMUM;
                    }
                case (AudioMode.AM_HANDSET):
                    {
                        return sc < SoundChannel.SC_MAXIMUM;
                    }
            }

        }

        public override AudioModeField PreferredAudioModes
        {
            get 
            { 
                return AudioModeField.AM_HANDSET; 
            }
        }

        public override AudioModeField SupportedAudioModes
        {
            get
            {
                return ( AudioModeField.AM_RINGING | AudioModeField.AM_HANDSET );
            }
        }

        protected override void Dispose(bool disposing)
        {
            // Clears every indicator flag on the device before the port closes, while the
            // control_device_state field itself is left as it was. control_device skips the write
            // if the port is already closed.
            control_device(0);

            control_interface.CloseDevice();

            base.Dispose(disposing);
        }

        public override void SetHookedOff(bool hookedOff)
        {
            // Each setter changes one flag and sends the whole byte, so the other flags persist.
            // Example: with state 0x02 (muted), SetHookedOff(true) sends 0x03.
            if (hookedOff)
            {
                control_device_state |= (uint)DEVICE_STATE_BIT_FILED.HOOK_STATE_E;
            }
            else
            {
                control_device_state &= ~((uint)DEVICE_STATE_BIT_FILED.HOOK_STATE_E);
            }

            control_device(control_device_state);
        }

        public override void SetMuted(bool muted)
        {
            if (muted)
            {
                control_device_state |= (uint)DEVICE_STATE_BIT_FILED.MUTE_STATE_E;
            }
            else 
            {
                control_device_state &= ~((uint)DEVICE_STATE_BIT_FILED.MUTE_STATE_E);
            }

            control_device(control_device_state);
        }

        public override void SetDisplayCallerInfo(string bstrCallerInfo)
        {
            // Caller info is only written to the trace; nothing is sent to the device.
            Trace(bstrCallerInfo);
        }

        public override void SetRinger(bool ringing, bool isRingingDevice)
        {
            if ( ringing )
            {
                control_device_state |= (uint)DEVICE_STATE_BIT_FILED.RING_STATE_E;
            }
            else 
            {
                control_device_state &= ~((uint)DEVICE_STATE_BIT_FILED.RING_STATE_E);
            }

            control_device(control_device_state);
        }

        private void gui_OnRejectCall()
        {
            this.FireOnRejectCall();
        }

        private void gui_OnMute(bool muted)
        {
            this.FireOnMute(muted ? 1 : 0);
        }

        private void gui_OnHook(bool hookOff)
        {
            // Any mode other than ringing or unknown is switched to ringing before the hook event
            // is raised. The event itself always carries AM_UNKNOWN.
            if(this.CurrentAudioMode != AudioMode.AM_RINGING && this.CurrentAudioMode != AudioMode.AM_UNKNOWN )
            {
                this.CurrentAudioMode = AudioMode.AM_RINGING;
            }

            this.FireOnHook(hookOff ? 1 : 0, AudioMode.AM_UNKNOWN);
        }
    }
}
