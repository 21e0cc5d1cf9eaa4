using System;
using FTD2XX_NET;

namespace DeviceLocator {
    class FTDIFinder {
        private uint deviceCount = 0;

        public enum STATUS { DEVICE_FOUND, NO_DEVICE_FOUND, ERROR };

        public FTDIFinder() {
        }

        /// <summary>
        /// Returns the COM port of the first listed device whose description has the prefix; later
        /// matches are ignored. A failed device count gives NO_DEVICE_FOUND, and a failed device
        /// list or a first match that cannot be opened gives ERROR.
        /// </summary>
        public STATUS FindDevice(out string portName) {
            FTDI _ftdi = new FTDI();
            FTDI.FT_STATUS ftStatus = FTDI.FT_STATUS.FT_OK;

            // Lets get the valid devices
            ftStatus = _ftdi.GetNumberOfDevices(ref deviceCount);
            portName = "";
            if ((ftStatus != FTDI.FT_STATUS.FT_OK) || (deviceCount == 0)) { return STATUS.NO_DEVICE_FOUND; }
            else {
                FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[deviceCount];
                ftStatus = _ftdi.GetDeviceList(ftdiDeviceList);
                if (ftStatus == FTDI.FT_STATUS.FT_OK) {
                    for (int i = 0; i < deviceCount; i++) {
                        bool isValidDevice = ftdiDeviceList[i].Description.StartsWith("Speed Tech");
                        if (isValidDevice) {
                            if (_ftdi.OpenBySerialNumber(ftdiDeviceList[i].SerialNumber) != FTDI.FT_STATUS.FT_OK) { return STATUS.ERROR; }
                            _ftdi.GetCOMPort(out portName);
                            // The device is closed again, and only the port name leaves this
                            // method.
                            _ftdi.Close();
                            return STATUS.DEVICE_FOUND;
                        }
                    }
                    return STATUS.NO_DEVICE_FOUND;
                }else {
                    return STATUS.ERROR; 
                }
            }
        }
    }
}
