/*
 * Finds the render and capture endpoints that belong to the children of a given device node.
 * GetAudioDevice enumerates present devices of the media setup class through SetupAPI, keeps those
 * whose parent devnode equals the requested instance, and reads each child's instance ID.
 * GetAudioDeviceGuid passes that ID to GetAudioDeviceEndpointGuid once per data flow. That method
 * walks the active Core Audio endpoints and picks the first whose container property text contains
 * the ID. Children with both endpoints are returned as an array holding their GUIDs and endpoint
 * name.
 */
using System;
using System.Linq;
using System.Collections.Generic;

using System.Runtime.InteropServices;

using CoreAudioApi;

namespace IpPbx.Client.Devices.Audio.Plugins.Gigaset.H41
{
    class USBAudio
    {
        // GUID Class para dispositivos de Audio
        public static readonly Guid MEDIA_CLASS_GUID = new Guid(0x4d36e96c, 0xe325, 0x11ce, 0xbf, 0xc1, 0x08, 0x00, 0x2b, 0xe1, 0x03, 0x18);

        //GUID DEVPROPKEY_GUID
        public static readonly Guid DEVPROPKEY_GUID = new Guid(0xa45c254e, 0xdf1c, 0x4efd, 0x80, 0x20, 0x67, 0xd1, 0x46, 0xa8, 0x50, 0xe0);
        //GUID DEVPROPKEY_CONTAINER_GUID
        public static readonly Guid DEVPROPKEY_CONTAINER_GUID = new Guid(0x8c7ed206, 0x3f8a, 0x4827, 0xb3, 0xab, 0xae, 0x9e, 0x1f, 0xae, 0xfc, 0x6c);

        public static readonly DEVPROPKEY DEVPKEY_Device_ClassGuid = new DEVPROPKEY(DEVPROPKEY_GUID, 10);
        public static readonly DEVPROPKEY DEVPKEY_Device_FriendlyName = new DEVPROPKEY(DEVPROPKEY_GUID, 14);
        public static readonly DEVPROPKEY DEVPKEY_Device_ContainerId = new DEVPROPKEY(DEVPROPKEY_CONTAINER_GUID, 2);

        /// <summary>
        /// Sequential layout keeps the GUID followed by the property ID, which is the field order
        /// of the native DEVPROPKEY.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;
            public DEVPROPKEY(Guid id, uint pid)
            {
                this.fmtid = id;
                this.pid = pid;
            }
        }

        public enum DIGCF
        {
            DIGCF_DEFAULT = 0x00000001,
            DIGCF_PRESENT = 0x00000002,
            DIGCF_ALLCLASSES = 0x00000004,
            DIGCF_PROFILE = 0x00000008,
            DIGCF_DEVICEINTERFACE = 0x00000010,
        }

        /// <summary>
        /// Sequential mirror of the native SP_DEVINFO_DATA. cbSize has to be set before
        /// enumeration, which GetAudioDevice does.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct SP_DEVINFO_DATA
        {
            public uint cbSize;
            public Guid classGuid;
            public uint devInst;
            public IntPtr reserved;
        }

        /// <summary>
        /// Enumerator is declared as uint and passed 0, so no enumerator filter applies.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        internal static extern IntPtr SetupDiGetClassDevs(ref Guid ClassGuid, uint Enumerator, IntPtr HwndParent, USBAudio.DIGCF Flags);

        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiEnumDeviceInfo(IntPtr deviceInfoSet, uint memberIndex, out SP_DEVINFO_DATA deviceInfoData);

        /// <summary>
        /// These Configuration Manager calls return a CR_ code, with 0 meaning success, rather than
        /// a bool.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern int CM_Get_Parent(out int pdnDevInst, int dnDevInst, int ulFlags);

        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern bool SetupDiGetDevicePropertyW(
                            IntPtr deviceInfoSet,
                            [In] ref SP_DEVINFO_DATA DeviceInfoData,       
                            [In] ref DEVPROPKEY propertyKey,               
                            out uint propertyType,                         
                            byte[] PropertyBuffer,                        
                            uint propertyBufferSize,                      
                            out uint requiredSize,                        
                            uint flags                                    
                        );

        [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern bool SetupDiDestroyDeviceInfoList(IntPtr deviceInfoSet);

        [DllImport("setupapi.dll", SetLastError = true)]
        public static extern int CM_Get_Device_ID_Size(out int pulLen, uint dnDevInst, int flags = 0);

        [DllImport("setupapi.dll", EntryPoint = "CM_Get_Device_ID", CharSet = CharSet.Unicode)]
        public static extern int CM_Get_Device_ID(uint dnDevInst, char[] buffer, int bufferLen, int flags);

        /// <summary>
        /// Enumerates active endpoints of one data flow and returns the endpoint GUID and friendly
        /// name of the first endpoint whose container property matches pnp_device. It returns false
        /// with Guid.Empty and a null name when none matches.
        /// </summary>
        private static bool GetAudioDeviceEndpointGuid(ref string pnp_device, EDataFlow flow, out Guid guid, out string device_name)
        {
            guid = Guid.Empty;
            device_name = null;

            MMDeviceEnumerator devEnum = new MMDeviceEnumerator();
            MMDeviceCollection sources = devEnum.EnumerateAudioEndPoints(flow, EDeviceState.DEVICE_STATE_ACTIVE);

            for (int i = 0; i < sources.Count; i++)
            {
                var propStore = sources[i].Properties;

                PropertyKey PKEY_Device_FriendlyName;
                PKEY_Device_FriendlyName.fmtid = new Guid("{b3f8fa53-0004-438e-9003-51a46e139bfc}");
                PKEY_Device_FriendlyName.pid = 6;

                PropertyKey PKEY_Device_ContainerId;
                PKEY_Device_ContainerId.fmtid = new Guid("{b3f8fa53-0004-438e-9003-51a46e139bfc}");
                PKEY_Device_ContainerId.pid = 2;

                PropertyKey PKEY_AudioEndpoint_GUID;
                PKEY_AudioEndpoint_GUID.fmtid = new Guid("{1da5d803-d492-4edd-8c23-e0c0ffee7f0e}");
                PKEY_AudioEndpoint_GUID.pid = 4;

                string _friendlyName = null;
                string _deviceId = null;
                string _Guid = null;

                // Every property is scanned; if a key appears twice, the later value wins.
                for (int j = 0; j < propStore.Count; j++)
                {
                    var prop = propStore[j];
                    var key = prop.Key;

                    if (key.fmtid == PKEY_Device_FriendlyName.fmtid && key.pid == PKEY_Device_FriendlyName.pid)
                    {
                        _friendlyName = prop.Value.ToString();
                    }
                    else if (key.fmtid == PKEY_Device_ContainerId.fmtid && key.pid == PKEY_Device_ContainerId.pid)
                    {
                        _deviceId = prop.Value.ToString();
                    }
                    else if (key.fmtid == PKEY_AudioEndpoint_GUID.fmtid && key.pid == PKEY_AudioEndpoint_GUID.pid)
                    {
                        _Guid = prop.Value.ToString();
                    }
                }

                // Case-insensitive substring test: the endpoint matches when its container
                // property text contains the device instance ID, so "XABCY" matches "abc". The
                // first matching endpoint in enumeration order wins.
                if(null != _deviceId && _deviceId.ToUpper().Contains(pnp_device.ToUpper()))
                {
                    guid = new Guid(_Guid);
                    device_name = _friendlyName;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Looks up render first, then capture, using the same ID for both, and both must match.
        /// device_name ends up as the capture endpoint's name because the second call overwrites
        /// it. On a capture miss, device_name is null while render keeps its GUID.
        /// </summary>
        private static bool GetAudioDeviceGuid(ref string pnp_device, out Guid render, out Guid capture, out string device_name)
        {
            render = Guid.Empty;
            capture = Guid.Empty;
            device_name = null;

            if (!GetAudioDeviceEndpointGuid(ref pnp_device, EDataFlow.eRender, out render, out device_name)) 
                return false;

            if (!GetAudioDeviceEndpointGuid(ref pnp_device, EDataFlow.eCapture, out capture, out device_name))
                return false;

            return true;
        }

        /// <summary>
        /// Because this is a struct, List.Add stores a copy, so reusing device_info for the next
        /// child leaves entries already in the list unchanged.
        /// </summary>
        public struct USBAudioDeviceNodeInfo
        {
            public Guid Render;
            public Guid Capture;
            public string device_name;
        }

        public static USBAudioDeviceNodeInfo[] GetAudioDevice(int ParentInst)
        {
            List<USBAudioDeviceNodeInfo> device_list = new List<USBAudioDeviceNodeInfo>();
            USBAudioDeviceNodeInfo device_info = new USBAudioDeviceNodeInfo();
            IntPtr hDevInfo;
            SP_DEVINFO_DATA devInfo = new SP_DEVINFO_DATA();
            devInfo.cbSize = (uint)Marshal.SizeOf(devInfo);
            var mediaclass = MEDIA_CLASS_GUID;
            // DIGCF_PRESENT limits the set to devices that are currently present.
            hDevInfo = SetupDiGetClassDevs(ref mediaclass, 0, IntPtr.Zero, DIGCF.DIGCF_PRESENT);

            try
            {
                // Stops at the first index that SetupDiEnumDeviceInfo rejects, normally one past
                // the last device.
                for (uint i = 0; USBAudio.SetupDiEnumDeviceInfo(hDevInfo, i, out devInfo); i++)
                {
                    int CR_SUCCESS = 0x00;
                    int CM_LOCATE_DEVNODE_NORMAL = 0x00;

                    int ParentDevInst = 0;
                    int ret;

                    ret = USBAudio.CM_Get_Parent(out ParentDevInst, (int)devInfo.devInst, CM_LOCATE_DEVNODE_NORMAL);
                    if (CR_SUCCESS != ret) {  continue; }

                    // Only children of the requested parent devnode are kept; a failed parent
                    // lookup also skips the device.
                    if(ParentDevInst != ParentInst) { continue; }

                    int pulLen;
                    // The ID length sizes the char buffer exactly, and the string is built from
                    // the whole buffer, so its length equals pulLen.
                    ret = USBAudio.CM_Get_Device_ID_Size(out pulLen, devInfo.devInst);
                    if (CR_SUCCESS != ret) { continue; }

                    char[] buffer = new char[pulLen];
                    ret = USBAudio.CM_Get_Device_ID(devInfo.devInst, buffer, pulLen, 0);
                    if (CR_SUCCESS != ret) {  continue; }

                    string pnp_device = new string(buffer);

                    // A child is added only when both a render endpoint and a capture endpoint
                    // match its ID.
                    if (GetAudioDeviceGuid(ref pnp_device, out device_info.Render, out device_info.Capture, out device_info.device_name))
                        device_list.Add(device_info);
                }
            }
            finally
            {
                // Frees the set from SetupDiGetClassDevs after the loop, whether or not anything
                // matched, and when the loop throws.
                USBAudio.SetupDiDestroyDeviceInfoList(hDevInfo);
            }

            // Returns null instead of an empty array when no child matched.
            if (device_list.Count == 0)
                return null;
            return device_list.ToArray();
        }
    }
}
