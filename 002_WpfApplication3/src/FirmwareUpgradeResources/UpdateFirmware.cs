using System.IO.Ports;
using System.Runtime.InteropServices;

namespace FirmwareUpgradeResources
{
    #region unionDef
    /// <summary>
    /// Word overlays both bytes: on a little-endian machine Byte2 is its low byte and Byte1 its
    /// high byte, so Word 0x1234 gives Byte2 0x12? No: Byte2 0x34 and Byte1 0x12.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    internal struct byteArray
    {
        [FieldOffset(0)]
        public ushort Word;
        [FieldOffset(0)]
        public byte Byte2;
        [FieldOffset(1)]
        public byte Byte1;
    }
    #endregion
}

namespace SCipStandard
{
    #region SCIP
    public enum SCipTransportLayers { NOT_ASSIGNED, SERIAL, XBEE, NETWORK };
    /// <summary>
    /// Values are the single control bytes used on the serial line for each reply.
    /// </summary>
    public enum Responce { ACK = '\x06', ERROR = '\x15', NAK = '\x09' };
    #endregion

}
