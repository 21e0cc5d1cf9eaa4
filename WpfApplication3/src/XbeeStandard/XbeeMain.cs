using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;

namespace XbeeStandard
{
    /// <summary>
    /// XBee 802.15.4 radio in API mode 1 on the serial port: 7E, length high, length low, frame
    /// data, checksum (FF less the low byte of the frame data's sum). Like SCipMain it never opens
    /// or closes the port.
    /// </summary>
    public class XbeeMain
    {
        #region Member Variables
        SerialPort workingPort;
        byte frameId = 0;
        #endregion

        [Flags]
        public enum Responce { OK = 1, ERROR = 2 };

        struct ApiIds
        {
            public const byte TX_REQUEST_64 = 0x00;
            public const byte AT_COMMAND = 0x08;
            public const byte RX_PACKET_64 = 0x80;
            public const byte AT_RESPONCE = 0x88;
            public const byte TX_STATUS = 0x89;
        }

        public XbeeMain(SerialPort passPort)
        {
            workingPort = passPort;
        }

        /// <summary>
        /// Sends the ND command and lists every node that answers until the radio ends the discovery
        /// </summary>
        /// <param name="nodesFound">Cleared, then filled with the nodes found</param>
        /// <returns>OK once the radio ended the discovery, else ERROR</returns>
        public Responce DiscoverNodes(ref List<XbeeNode> nodesFound)
        {
            nodesFound.Clear();
            byte id = NextFrameId();
            if (!SendFrame(new byte[] { ApiIds.AT_COMMAND, id, (byte)'N', (byte)'D' })) return Responce.ERROR;

            byte[] frame;
            while (ReadFrame(out frame))
            {
                // 88 [frame id, 'N', 'D', status, MY(2), SH(4), SL(4), DB, NI..., 00]
                if (frame.Length < 5 || frame[0] != ApiIds.AT_RESPONCE || frame[1] != id || frame[2] != 'N' || frame[3] != 'D') continue;
                if (frame[4] != 0) return Responce.ERROR;
                if (frame.Length == 5) return Responce.OK;                        //No more data ends the discovery
                UInt64 address = 0;
                for (int i = 7; i < 15; i++)
                    address = (address << 8) | frame[i];
                int end = Array.IndexOf(frame, (byte)0, 16);
                if (end < 0) end = frame.Length;
                nodesFound.Add(new XbeeNode(address, Encoding.ASCII.GetString(frame, 16, end - 16)));
            }
            return Responce.ERROR;
        }

        /// <summary>
        /// Sends a packet to a node and waits for the node's reply
        /// </summary>
        /// <param name="sendTo">The node addressed</param>
        /// <param name="packet">RF data to send</param>
        /// <param name="rawPacket">The reply frame's data after its API identifier: source (8), RSSI, options, then the RF data. Null if error</param>
        /// <returns>OK when the node's reply came, else ERROR</returns>
        public Responce SendRFPacketGetResponce(XbeeNode sendTo, byte[] packet, out byte[] rawPacket)
        {
            rawPacket = null;
            byte id = NextFrameId();
            byte[] request = new byte[11 + packet.Length];
            request[0] = ApiIds.TX_REQUEST_64;
            request[1] = id;
            for (int i = 0; i < 8; i++)
                request[2 + i] = (byte)(sendTo.Address >> (56 - 8 * i));
            request[10] = 0;                                                      //Options: ack requested
            Array.Copy(packet, 0, request, 11, packet.Length);
            if (!SendFrame(request)) return Responce.ERROR;

            byte[] frame;
            bool delivered = false;
            while (ReadFrame(out frame))
            {
                if (frame[0] == ApiIds.TX_STATUS && frame.Length > 2 && frame[1] == id)
                {
                    if (frame[2] != 0) return Responce.ERROR;                      //No ack from the node
                    delivered = true;
                }
                else if (delivered && frame[0] == ApiIds.RX_PACKET_64 && frame.Length > 10)
                {
                    rawPacket = new byte[frame.Length - 1];
                    Array.Copy(frame, 1, rawPacket, 0, rawPacket.Length);
                    return Responce.OK;
                }
            }
            return Responce.ERROR;
        }

        private byte NextFrameId()
        {
            // 0 would ask the radio for no status frame, so ids run from 1 to 255
            frameId = (byte)(frameId == 255 ? 1 : frameId + 1);
            return frameId;
        }

        private bool SendFrame(byte[] frameData)
        {
            byte[] frame = new byte[frameData.Length + 4];
            byte sum = 0;
            frame[0] = 0x7E;
            frame[1] = (byte)(frameData.Length >> 8);
            frame[2] = (byte)(frameData.Length & 0xFF);
            for (int i = 0; i < frameData.Length; i++)
            {
                frame[3 + i] = frameData[i];
                sum += frameData[i];
            }
            frame[frame.Length - 1] = (byte)(0xFF - sum);
            try
            {
                workingPort.Write(frame, 0, frame.Length);
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads the next frame with a good checksum. False on a read timeout or a closed port.
        /// </summary>
        private bool ReadFrame(out byte[] frameData)
        {
            frameData = null;
            try
            {
                while (true)
                {
                    while (ReadOne() != 0x7E) { }
                    int length = (ReadOne() << 8) | ReadOne();
                    byte[] data = new byte[length];
                    byte sum = 0;
                    for (int i = 0; i < length; i++)
                    {
                        data[i] = ReadOne();
                        sum += data[i];
                    }
                    if ((byte)(sum + ReadOne()) == 0xFF && length > 0)
                    {
                        frameData = data;
                        return true;
                    }
                }
            }
            catch { return false; }
        }

        private byte ReadOne()
        {
            return Convert.ToByte(workingPort.ReadByte());
        }
    }
}
