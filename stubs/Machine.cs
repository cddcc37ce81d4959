// Stand-in for the PC and the USB headsets plugged into it (these machines have none). Plugging a
// headset adds the device nodes that Windows would to the stand-in setupapi
// (stubs/setupapi/setupapi.c); the Core Audio wrapper, the client's volume controls and the HID
// library read the plugged headsets from here.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using HidLibraryDll;

namespace Stubs
{
    public class Headset
    {
        public Headset(ushort vendorId, ushort productId, string serial, string name)
        {
            Name = name;
            UsbId = string.Format(@"VID_{0:X4}&PID_{1:X4}", vendorId, productId);
            Serial = serial;
            HidPath = string.Format(@"\\?\hid#vid_{0:x4}&pid_{1:x4}&mi_03#{2}#{{4d1e55b2-f16f-11cf-88cb-001111000030}}", vendorId, productId, serial);
        }

        public string Name { get; }
        public string HidPath { get; }
        public Guid RenderGuid { get; } = Guid.NewGuid();
        public Guid CaptureGuid { get; } = Guid.NewGuid();
        public float RenderVolume { get; set; }
        public float CaptureVolume { get; set; }
        public int InputReportLength { get; set; } = 4;
        public int OutputReportLength { get; set; } = 4;

        /// <summary>
        /// The output reports the headset received, oldest first.
        /// </summary>
        public List<report> OutputReports { get; } = new List<report>();

        internal readonly string UsbId;
        internal readonly string Serial;
        internal string AudioFunctionId;
        internal uint[] Nodes;
        internal Hid Channel;

        /// <summary>
        /// The headset sends an input report to the channel that holds it open, if any.
        /// </summary>
        public void SendInputReport(byte reportID, params byte[] reportBuff)
        {
            if (Channel != null)
            {
                Channel.Receive(new report(reportID, reportBuff));
            }
        }
    }

    public static class Machine
    {
        internal static readonly List<Headset> Plugged = new List<Headset>();

        /// <summary>
        /// Names of the active audio endpoints of no USB device (a virtual sound card): they have no
        /// container id.
        /// </summary>
        public static readonly List<string> VirtualEndpoints = new List<string>();

        [DllImport("setupapi.dll", CharSet = CharSet.Unicode)]
        static extern uint MachineAddNode(uint parent, ref Guid classGuid, string deviceId, ref Guid interfaceClassGuid, string interfacePath);

        [DllImport("setupapi.dll")]
        static extern void MachineRemoveNode(uint devInst);

        /// <summary>
        /// Adds a node of the setup class classGuid; with interfacePath it exposes the HID interface.
        /// </summary>
        static uint AddNode(uint parent, string classGuid, string deviceId, string interfacePath = null)
        {
            Guid setupClass = new Guid(classGuid);
            Guid interfaceClass = new Guid("4d1e55b2-f16f-11cf-88cb-001111000030");
            return MachineAddNode(parent, ref setupClass, deviceId, ref interfaceClass, interfacePath);
        }

        /// <summary>
        /// Adds the composite USB device, its audio function (media class) and HID interface nodes,
        /// and the HID collection that exposes the HID interface at HidPath.
        /// </summary>
        public static void Plug(Headset headset)
        {
            uint usb = AddNode(0, "36fc9e60-c465-11cf-8056-444553540000", @"USB\" + headset.UsbId + @"\" + headset.Serial);
            headset.AudioFunctionId = @"USB\" + headset.UsbId + @"&MI_00\" + headset.Serial;
            uint audio = AddNode(usb, "4d36e96c-e325-11ce-bfc1-08002be10318", headset.AudioFunctionId);
            uint hidInterface = AddNode(usb, "745a17a0-74d3-11d0-b6fe-00a0c90f57da", @"USB\" + headset.UsbId + @"&MI_03\" + headset.Serial);
            uint hid = AddNode(hidInterface, "745a17a0-74d3-11d0-b6fe-00a0c90f57da", @"HID\" + headset.UsbId + @"&MI_03\" + headset.Serial, headset.HidPath);
            headset.Nodes = new[] { hid, hidInterface, audio, usb };
            Plugged.Add(headset);
        }

        public static void Unplug(Headset headset)
        {
            foreach (uint node in headset.Nodes)
            {
                MachineRemoveNode(node);
            }
            Plugged.Remove(headset);
        }
    }
}
