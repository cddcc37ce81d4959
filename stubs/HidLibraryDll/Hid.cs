// Replacement for the HidLibraryDll HID library, over the stand-in headsets of stubs/Machine.cs
// (these machines have no HID device): only the members that the plug-in calls.
using Stubs;

namespace HidLibraryDll
{
    /// <summary>
    /// A HID report: its ID and the bytes after it.
    /// </summary>
    public class report
    {
        public byte reportID;
        public byte[] reportBuff;

        public report(byte reportID, byte[] reportBuff)
        {
            this.reportID = reportID;
            this.reportBuff = reportBuff;
        }
    }

    /// <summary>
    /// A channel to one HID device, opened by its interface path.
    /// </summary>
    public class Hid
    {
        public enum HID_RETURN { SUCCESS, DEVICE_NOT_FOUND }

        public delegate void DelegateDataReceived(object sender, report e);

        /// <summary>
        /// Raised for each input report that the device sends while the channel is open.
        /// </summary>
        public event DelegateDataReceived DataReceived;

        Headset device;

        public HID_RETURN OpenDevice(string path)
        {
            device = Machine.Plugged.Find(h => h.HidPath == path);
            if (device == null)
            {
                return HID_RETURN.DEVICE_NOT_FOUND;
            }
            device.Channel = this;
            return HID_RETURN.SUCCESS;
        }

        public bool IsOpen() { return device != null; }

        public void CloseDevice()
        {
            if (device != null)
            {
                device.Channel = null;
                device = null;
            }
        }

        /// <summary>
        /// The opened device's report lengths, the report ID byte included.
        /// </summary>
        public int InputReportLength { get { return device == null ? 0 : device.InputReportLength; } }
        public int OutputReportLength { get { return device == null ? 0 : device.OutputReportLength; } }

        /// <summary>
        /// Sends an output report to the device.
        /// </summary>
        public void Write(report r) { device.OutputReports.Add(r); }

        internal void Receive(report r)
        {
            DataReceived?.Invoke(this, r);
        }
    }
}
