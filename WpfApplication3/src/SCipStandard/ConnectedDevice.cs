using System;
using System.Text;

namespace SCipStandard
{
    /// <summary>
    /// What is known of the controller on the other end: its parameter indexes and, once
    /// ConnectBootDevice has read the bootloader's info reply, its boot revision and processor.
    /// </summary>
    public class ConnectedDevice
    {
        #region Parameters
        /// <summary>
        /// The parameter indexes sent with get parameter (0x0120) and set parameter (0x0121)
        /// </summary>
        public enum Parameters : byte { HEAD_LIMIT, TAIL_LIMIT, FULL_LIMIT, BASELINE };

        /// <summary>
        /// The number of parameters, one for each entry of Parameters
        /// </summary>
        public static readonly byte parameterCount = (byte)Enum.GetValues(typeof(Parameters)).Length;
        #endregion

        #region Boot Info
        public bool bootConnected = false;
        public string bootRev = "";
        public string productBootTypeString = "";
        public byte bootProcMan;
        public byte bootProcType;

        /// <summary>
        /// Reads the bootloader's info reply
        /// </summary>
        /// <param name="data">[0] device id, [1] [2] [3] revision major, minor and build, [4] processor maker, [5] processor type, then the product name in ASCII</param>
        public void ConnectBootDevice(ref byte[] data)
        {
            bootRev = data[1] + "." + data[2] + "." + data[3];
            bootProcMan = data[4];
            bootProcType = data[5];
            productBootTypeString = Encoding.ASCII.GetString(data, 6, data.Length - 6);
            bootConnected = true;
        }
        #endregion
    }
}
