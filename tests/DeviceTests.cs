using System;
using System.Collections.Generic;
using System.IO;
using IpPbx.Client.AudioDevices.SDK;
using IpPbx.Client.Devices.Audio.Plugins.Gigaset.H41;
using Stubs;
using Xunit;

public class DeviceTests : MachineTest
{
    readonly List<string> events = new List<string>();

    /// <summary>
    /// The first device of the collection after Initialize, its events written into events.
    /// </summary>
    GigasetH41AudioDevice Listed()
    {
        var device = (GigasetH41AudioDevice)Initialized().Item(1);
        device.OnHook += (hookOff, mode) => events.Add($"OnHook({hookOff}, {mode})");
        device.OnMute += muted => events.Add($"OnMute({muted})");
        device.OnRejectCall += () => events.Add("OnRejectCall");
        return device;
    }

    static byte[] Bits(Headset headset)
    {
        return headset.OutputReports.ConvertAll(r => { Assert.Equal(2, r.reportID); Assert.Equal(0x02, r.reportBuff[2]); return r.reportBuff[0]; }).ToArray();
    }

    [Fact]
    public void Open_writes_the_indicators_and_after_Close_nothing_is_written()
    {
        var headset = Plug("0001");
        var device = Listed();

        device.SetRinger(true, true);
        Assert.Empty(headset.OutputReports);

        device.Open();
        Assert.Equal(new byte[] { 0x04 }, Bits(headset));

        device.Close();
        device.SetMuted(true);
        Assert.Single(headset.OutputReports);
    }

    [Fact]
    public void Indicators_are_written_as_output_report_2()
    {
        var headset = Plug("0001");
        var device = Listed();
        device.Open();

        device.SetRinger(true, true);
        device.SetHookedOff(true);
        device.SetMuted(true);
        device.SetRinger(false, true);

        Assert.Equal(new byte[] { 0x00, 0x04, 0x05, 0x07, 0x03 }, Bits(headset));
        Assert.Equal(4, headset.OutputReports[1].reportBuff.Length);
    }

    [Fact]
    public void Buttons_raise_the_client_events()
    {
        var headset = Plug("0001");
        var device = Listed();
        device.Open();

        headset.SendInputReport(0x02, 0x01, 0x00, 0x02);
        device.SetHookedOff(true);
        headset.SendInputReport(0x02, 0x09, 0x00, 0x02);
        device.SetMuted(true);
        headset.SendInputReport(0x02, 0x89, 0x00, 0x02);

        Assert.Equal(new[] { "OnHook(1, AM_UNKNOWN)", "OnMute(1)", "OnRejectCall" }, events);
    }

    [Fact]
    public void Describes_its_audio()
    {
        var headset = Plug("0001");
        headset.RenderVolume = 0.755f;
        headset.CaptureVolume = 0.5f;
        Plug("0002", "Other", 0x0b0e);
        var device = Listed();
        var controls = new AudioVolumeControlCollectionClass();

        Assert.Equal("Gigaset ION (Speakers (Gigaset ION))", device.FriendlyName);
        Assert.Equal(75, device.GetDefaultVolume(AudioMode.AM_HANDSET, SoundChannel.SC_PRIMARY));
        Assert.Equal(50, device.GetDefaultVolume(AudioMode.AM_HANDSET, SoundChannel.SC_SECONDARY));
        Assert.Equal(headset.RenderGuid.ToString("B"), device.GetSoundChannelID(SoundChannel.SC_PRIMARY));
        Assert.Equal(headset.CaptureGuid.ToString("B"), device.GetSoundChannelID(SoundChannel.SC_SECONDARY));
        Assert.Equal("", device.GetSoundChannelID(SoundChannel.SC_MAXIMUM));

        controls.Initialize("Gigaset ION");
        Assert.True(device.IsChannelUsedByDevice((IAudioVolumeControl)controls.GetAudioVolumeControl(0)));
        Assert.True(device.IsChannelUsedByDevice((IAudioVolumeControl)controls.GetAudioVolumeControl(1)));
        controls.UnInitialize();
        controls.Initialize("Other");
        Assert.False(device.IsChannelUsedByDevice((IAudioVolumeControl)controls.GetAudioVolumeControl(0)));
        Assert.False(device.IsChannelUsedByDevice((IAudioVolumeControl)controls.GetAudioVolumeControl(1)));

        foreach (AudioMode mode in Enum.GetValues<AudioMode>())
        {
            Assert.True(device.IsSoundChannelSupported(mode, SoundChannel.SC_SECONDARY));
            Assert.False(device.IsSoundChannelSupported(mode, SoundChannel.SC_MAXIMUM));
        }
        Assert.False(device.IsSoundChannelSupported((AudioMode)99, SoundChannel.SC_PRIMARY));
        Assert.Equal(AudioModeField.AM_HANDSET, device.PreferredAudioModes);
        Assert.Equal(AudioModeField.AM_RINGING | AudioModeField.AM_HANDSET, device.SupportedAudioModes);
    }

    [Fact]
    public void Caller_info_reaches_the_trace()
    {
        Plug("0001");
        var device = Listed();
        var trace = new StringWriter();
        var stdout = Console.Out;
        Console.SetOut(trace);
        try
        {
            device.SetDisplayCallerInfo("+49 89 1234567");
        }
        finally
        {
            Console.SetOut(stdout);
        }
        Assert.Equal("+49 89 1234567" + Environment.NewLine, trace.ToString());
    }

    [Fact]
    public void Dispose_clears_the_indicators_and_closes_the_channel()
    {
        var headset = Plug("0001");
        var device = Listed();
        device.Open();
        device.SetRinger(true, true);

        device.Dispose();
        device.SetMuted(true);
        headset.SendInputReport(0x02, 0x01, 0x00, 0x02);

        Assert.Equal(new byte[] { 0x00, 0x04, 0x00 }, Bits(headset));
        Assert.Empty(events);
    }

    [Fact]
    public void Button_rules()
    {
        var headset = Plug("0001");
        var device = Listed();
        device.Open();

        // Reject fires on the press, not on the release.
        headset.SendInputReport(0x02, 0x80, 0x00, 0x02);
        headset.SendInputReport(0x02, 0x00, 0x00, 0x02);
        Assert.Equal(new[] { "OnRejectCall" }, events);

        // The mute button disagrees with the mute indicator, without an edge.
        events.Clear();
        device.SetMuted(true);
        headset.SendInputReport(0x02, 0x00, 0x00, 0x02);
        Assert.Equal(new[] { "OnMute(0)" }, events);

        // Byte 2 = 0xFF with the hook bit set: on-hook, then off-hook.
        events.Clear();
        device.SetMuted(false);
        headset.SendInputReport(0x02, 0x01, 0x00, 0xFF);
        Assert.Equal(new[] { "OnHook(0, AM_UNKNOWN)", "OnHook(1, AM_UNKNOWN)" }, events);

        // A hook event switches the mode from handset to ringing.
        device.CurrentAudioMode = AudioMode.AM_HANDSET;
        headset.SendInputReport(0x02, 0x01, 0x00, 0x02);
        Assert.Equal(AudioMode.AM_RINGING, device.CurrentAudioMode);
    }

    [Fact]
    public void Short_reports_are_ignored()
    {
        var headset = Plug("0001");
        headset.InputReportLength = 3;
        headset.OutputReportLength = 3;
        var device = Listed();
        device.Open();

        headset.SendInputReport(0x02, 0x89, 0x00, 0x02);
        device.SetRinger(true, true);

        Assert.Empty(events);
        Assert.Empty(headset.OutputReports);
    }
}
