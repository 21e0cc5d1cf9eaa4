// Stand-in for FTDI's D2XX .NET wrapper (FTD2XX_NET), which no registry serves and whose driver
// can't be had here. It lists the devices named in the FTD2XX_DEVICES environment variable:
// entries separated by ';', each "description|serial number|port". No variable means no devices.
using System;
using System.Collections.Generic;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_INVALID_PARAMETER };

        /// <summary>
        /// The library's own node also has Flags, Type, ID, LocId and ftHandle fields; this stub
        /// carries only these two.
        /// </summary>
        public class FT_DEVICE_INFO_NODE
        {
            public string Description;
            public string SerialNumber;
        }

        string openPort;

        static List<string[]> ListedDevices()
        {
            List<string[]> devices = new List<string[]>();
            string listed = Environment.GetEnvironmentVariable("FTD2XX_DEVICES") ?? "";
            foreach (string entry in listed.Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                string[] fields = entry.Split('|');
                if (fields.Length == 3) devices.Add(fields);
            }
            return devices;
        }

        public FT_STATUS GetNumberOfDevices(ref uint devcount)
        {
            devcount = (uint)ListedDevices().Count;
            return FT_STATUS.FT_OK;
        }

        /// <summary>
        /// The list comes from the FTD2XX_DEVICES variable, not from attached hardware, so an unset
        /// variable gives no devices.
        /// </summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] devicelist)
        {
            List<string[]> devices = ListedDevices();
            if (devicelist.Length < devices.Count) return FT_STATUS.FT_INVALID_PARAMETER;
            for (int i = 0; i < devices.Count; i++)
                devicelist[i] = new FT_DEVICE_INFO_NODE { Description = devices[i][0], SerialNumber = devices[i][1] };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenBySerialNumber(string serialnumber)
        {
            foreach (string[] device in ListedDevices())
            {
                if (device[1] == serialnumber)
                {
                    openPort = device[2];
                    return FT_STATUS.FT_OK;
                }
            }
            return FT_STATUS.FT_DEVICE_NOT_FOUND;
        }

        public FT_STATUS GetCOMPort(out string ComPortName)
        {
            ComPortName = openPort ?? "";
            return openPort == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            openPort = null;
            return FT_STATUS.FT_OK;
        }
    }
}
