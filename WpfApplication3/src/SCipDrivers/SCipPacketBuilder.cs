/*
 * Frames, sends and parses SCip packets over a serial port, an Xbee radio link on that port, or a
 * TCP network stream. Callers fill the builder with payload values, often through AddCommand,
 * since the builder is itself the list. buildPacket then wraps those values as a start byte, a
 * size byte, the payload and an 8-bit additive checksum seeded with the size. TransportLayer picks
 * the medium for SendSCipPacket and GetSCipPacket: NETWORK uses the stream given to the third
 * constructor, and any other value uses the serial port. The readers skip bytes until the start
 * byte and return a lone ACK, NAK or UNK byte as a one-byte reply. Otherwise they return only the
 * payload once its checksum matches, and give false with a null output on a read failure or a
 * mismatch.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Linq;
using System.IO.Ports;
using System.Windows;
using System.Net;
using System.Net.Sockets;
using SCipStandard;
using XbeeStandard;

namespace SCipDrivers {
    /// <summary>
    /// Elements added to this list are the payload. Each must convert to a byte in 0–255 when
    /// buildPacket runs, or Convert.ToByte throws OverflowException.
    /// </summary>
    class SCipPacketBuilder : ArrayList {
        /// <summary>
        /// Used for every read and write when the transport is not NETWORK, and handed to XbeeMain
        /// for radio sends.
        /// </summary>
        SerialPort workingPort;
        TcpClient _workingTCPClient;
        IPEndPoint _workingEndpoint;
        /// <summary>
        /// Only SendSCipPacket and GetSCipPacket consult this; the boot reader and the Xbee
        /// overload use the serial port whatever its value.
        /// </summary>
        private SCipStandard.SCipTransportLayers _transportLayer;

        public SCipStandard.SCipTransportLayers TransportLayer
        {
            get { return _transportLayer; }
            set { _transportLayer = value; }
        }

        /// <summary>
        /// Written to and read from only when the transport is NETWORK.
        /// </summary>
        NetworkStream networkStream;

        /// <summary>
        /// The transport layer stays at its enum default, and any value other than NETWORK routes
        /// I/O through this port.
        /// </summary>
        public SCipPacketBuilder(SerialPort passPort) {
            workingPort = passPort;
        }

        public SCipPacketBuilder(SerialPort passPort, SCipTransportLayers layerToUse)
        {
            workingPort = passPort;
            _transportLayer = layerToUse;
        }

        /// <summary>
        /// Fixes the transport to NETWORK, so sends and GetSCipPacket go through passStream rather
        /// than a serial port.
        /// </summary>
        public SCipPacketBuilder(System.Net.IPEndPoint endPoint, TcpClient passClient, NetworkStream passStream)
        {
            _workingTCPClient = passClient;
            _workingEndpoint = endPoint;
            networkStream = passStream;
            _transportLayer = SCipTransportLayers.NETWORK;
        }

        /// <summary>
        /// Port and stream stay unset, so such an instance can only build packets and run
        /// ProcessScipPacket, which touch neither.
        /// </summary>
        public SCipPacketBuilder() {
        }

        /// <summary>
        /// The size byte is the payload count plus 2 and also seeds the checksum. Example: payload
        /// [1, 7] gives size 4, checksum 4+1+7 = 12, and packet [0x3A, 4, 1, 7, 12]. More than 253
        /// entries overflows Convert.ToByte. The list is read but not cleared, so a reused builder
        /// resends its earlier entries.
        /// </summary>
        internal byte[] buildPacket() {
            int numberOfElement = this.Count;
            byte scipSize = Convert.ToByte(numberOfElement + 2);
            byte tempByte;
            ArrayList generatedPacket = new ArrayList();
            ChecksumCalc packetChecksum = new ChecksumCalc(scipSize);

            generatedPacket.Add(Commands.SCIP_START);
            generatedPacket.Add(scipSize);
            //Fill the array with the current object entries
            //get checksum for the packet
            for (int i = 0; i < numberOfElement; i++) {
                tempByte = Convert.ToByte(this[i]);
                generatedPacket.Add(tempByte);
                packetChecksum.AddToChecksum(tempByte);
            }
            //Add Checksum into the packet
            generatedPacket.Add(packetChecksum.checksum);
            return ConvertArrayList(generatedPacket);
        }

        /// <summary>
        /// CopyTo into a byte[] needs every element to be a boxed byte, which is why buildPacket
        /// converts each entry before adding it; a boxed int here would throw InvalidCastException.
        /// </summary>
        private byte[] ConvertArrayList(ArrayList packToConvert) {
            byte[] returnPacket = new byte[packToConvert.Count];
            packToConvert.CopyTo(returnPacket);
            return returnPacket;
        }

        /// <summary>
        /// Adds the high byte and then the low byte as two entries, so HANDSHAKE, 263 = 0x0107,
        /// adds 1 and 7. A value above 0xFFFF leaves a high part over 255, which fails later in
        /// buildPacket.
        /// </summary>
        internal void AddCommand(int commandToAdd) {
            Add(commandToAdd >> 8);
            Add(commandToAdd & 0xFF);
        }

        /// <summary>
        /// Any exception from the write, such as a closed port or stream, becomes false. The array
        /// is passed by ref but never changed.
        /// </summary>
        internal bool SendSCipPacket(ref byte[] packToSend) {
            try {
                if (_transportLayer != SCipTransportLayers.NETWORK)
                {
                    workingPort.Write(packToSend, 0, packToSend.Length);
                }
                else {
                    networkStream.Write(packToSend, 0, packToSend.Length);
                    networkStream.Flush();
                }
                return true; 
            }
            catch { return false; }
        }

        internal bool GetSCipPacket(out byte[] rxPacket) {
            if (_transportLayer != SCipTransportLayers.NETWORK) {
                //Les get the packet from the radio port
                ArrayList workingPacket = new ArrayList();
                byte rxByte, packetLength;
                do {
                    try {
                        // ReadByte returns -1 at the end of the stream; Convert.ToByte(-1) then
                        // throws OverflowException, which this catch turns into false just like a
                        // timeout.
                        rxByte = Convert.ToByte(workingPort.ReadByte());
                    }
                    catch {
                        rxPacket = null;
                        return false;
                    }
                    // The reply check runs before the start check, so one of these codes met while
                    // hunting for the start byte ends the read as a one-byte reply.
                    if ((rxByte == Replys.ACK) ||
                       (rxByte == Replys.NAK) ||
                       (rxByte == Replys.UNK)) { rxPacket = new byte[1]; rxPacket[0] = rxByte; return true; }
                } while (rxByte != Commands.SCIP_START);
                //Get the SCip Start then the size of the packet
                try {
                    packetLength = Convert.ToByte(workingPort.ReadByte());
                }
                catch {
                    rxPacket = null;
                    return false;
                }
                ChecksumCalc packetChecksum = new ChecksumCalc(packetLength);
                // The size counts start, size, payload and checksum, so size minus 3 payload bytes
                // follow. Example: 0x3A, 5, 0x10, 0x20, 0x35 passes, because 5+0x10+0x20 = 0x35. A
                // size below 3 reads no payload at all.
                for (int i = 0; i < (packetLength - 3); i++) {
                    try {
                        rxByte = Convert.ToByte(workingPort.ReadByte());
                        workingPacket.Add(rxByte);
                        packetChecksum.AddToChecksum(rxByte);
                    }
                    catch {
                        rxPacket = null;
                        return false;
                    }
                }
                try {
                    rxByte = Convert.ToByte(workingPort.ReadByte());
                }
                catch {
                    rxPacket = null;
                    return false;
                }
                // Only the payload is returned, without the start, size or checksum bytes; on a
                // mismatch the bytes read are dropped.
                if (rxByte == packetChecksum.checksum) {
                    rxPacket = new byte[workingPacket.Count];
                    workingPacket.CopyTo(rxPacket);
                    return true;
                }
                else {
                    rxPacket = null;
                    return false;
                }
            }
            else {
                // A reply that starts with SCIP_START is read on until the count its size byte
                // gives has come, each read within 2 seconds; bytes after its checksum are dropped.
                byte[] tempBuffer = new byte[256];
                // Each Read waits at most 2000 ms. A timeout throws IOException, which the catch
                // below turns into false.
                networkStream.ReadTimeout = 2000;
                int bytesRead, more;
                try
                {
                    bytesRead = networkStream.Read(tempBuffer, 0, tempBuffer.Length);
                    // Until byte 1 has arrived it still holds the zero the new buffer started
                    // with, so the bound is 3 and reading goes on.
                    while ((tempBuffer[0] == SCipPacketBuilder.Commands.SCIP_START) && (bytesRead < Math.Max((int)tempBuffer[1], 3)) &&
                        ((more = networkStream.Read(tempBuffer, bytesRead, tempBuffer.Length - bytesRead)) > 0))
                        bytesRead += more;
                }
                catch {
                    rxPacket = null;
                    return false;
                }
                // A reply code counts only when it came alone in one read. If more bytes came with
                // it, the first byte is not the start byte and the method returns false.
                if (bytesRead == 1) {
                    if ((tempBuffer[0] == SCipPacketBuilder.Replys.ACK) ||
                        (tempBuffer[0] == SCipPacketBuilder.Replys.NAK) ||
                        (tempBuffer[0] == SCipPacketBuilder.Replys.UNK))
                    {
                        rxPacket = new byte[1];
                        rxPacket[0] = tempBuffer[0];
                        return true;
                    }
                }
                else
                {
                    if (tempBuffer[0] == SCipPacketBuilder.Commands.SCIP_START)
                    {
                        // As on the serial path, size minus 3 payload bytes from index 2 (none for a
                        // size below 3), then the checksum; a stream that closed before it ends in false.
                        int payloadLength = Math.Max(tempBuffer[1] - 3, 0);
                        ChecksumCalc packetChecksum = new ChecksumCalc(tempBuffer[1]);
                        for (int i = 0; i < (tempBuffer[1] - 3); i++)
                        {
                            packetChecksum.AddToChecksum(tempBuffer[i + 2]);
                        }
                        // Example: size 5 puts the payload at indexes 2 and 3 and the checksum at
                        // index 4, so at least 5 bytes must have been read.
                        if ((bytesRead > payloadLength + 2) && (tempBuffer[payloadLength + 2] == packetChecksum.checksum)) {
                            rxPacket = new byte[payloadLength];
                            Array.Copy(tempBuffer, 2, rxPacket, 0, payloadLength);
                            return true;
                        }
                    }
                }
                rxPacket = null;
                return false;
            }
        }

        /// <summary>
        /// Applies the same framing as the serial reader to an array. Reading past its end, or a
        /// null array, throws, and the catch turns that into false. Bytes after the checksum are
        /// ignored.
        /// </summary>
        internal bool ProcessScipPacket(out byte[] dataFromPacket, byte[] rawScipPacket) {
            
            ArrayList workingPacket = new ArrayList();
            byte rxByte, packetLength;
            int counter = 0;
            //we have a raw packet so lets unpack it throwing away not needed info
            do {
                try {
                    rxByte = rawScipPacket[counter++];
                }
                catch { 
                    dataFromPacket = null;
                    return false;
                }
                if ((rxByte == Replys.ACK) ||
                   (rxByte == Replys.NAK) ||
                   (rxByte == Replys.UNK)) { dataFromPacket = new byte[1]; dataFromPacket[0] = rxByte; return true; }
            } while (rxByte != Commands.SCIP_START);
            //Get the SCip Start then the size of the packet
            try {
                packetLength = rawScipPacket[counter++];
            }
            catch{
                dataFromPacket = null;
                return false;
            }
            ChecksumCalc packetChecksum = new ChecksumCalc(packetLength);
            for (int i = 0; i < (packetLength - 3); i++) {
                try {
                    rxByte = rawScipPacket[counter++];
                    workingPacket.Add(rxByte);
                    packetChecksum.AddToChecksum(rxByte);
                }
                catch {
                    dataFromPacket = null;
                    return false;
                }
            }
            try {
                rxByte = rawScipPacket[counter++];
            }
            catch { 
                dataFromPacket = null; 
                return false; 
            }
            if (rxByte == packetChecksum.checksum) {
                dataFromPacket = new byte[workingPacket.Count];
                workingPacket.CopyTo(dataFromPacket);
                return true;
            }
            else {
                dataFromPacket = null;
                return false;
            }
        }

        /// <summary>
        /// Differs from the serial reader only in taking size minus 2 payload bytes, which matches
        /// buildPacket's size of count plus 2: size 4 gives 2 payload bytes and then the checksum.
        /// It always reads the serial port.
        /// </summary>
        internal bool GetSCipBootPacket(out byte[] rxPacket) {
            //Les get the packet from the radio port
            ArrayList workingPacket = new ArrayList();
            byte rxByte, packetLength;
            do {
                try { rxByte = Convert.ToByte(workingPort.ReadByte()); }
                catch { rxPacket = null; return false; }
                if ((rxByte == Replys.ACK) ||
                   (rxByte == Replys.NAK) ||
                   (rxByte == Replys.UNK)) { rxPacket = new byte[1]; rxPacket[0] = rxByte; return true; } 
            } while (rxByte != Commands.SCIP_START);
            //Get the SCip Start then the size of the packet
            try { packetLength = Convert.ToByte(workingPort.ReadByte()); } 
            catch { rxPacket = null; return false; }
            ChecksumCalc packetChecksum = new ChecksumCalc(packetLength);
            for (int i = 0; i < (packetLength - 2 ); i++) {
                try {
                    rxByte = Convert.ToByte(workingPort.ReadByte());
                    workingPacket.Add(rxByte);
                    packetChecksum.AddToChecksum(rxByte);
                }
                catch {
                    rxPacket = null;
                    return false;
                }
            }
            try { rxByte = Convert.ToByte(workingPort.ReadByte());}
            catch { rxPacket = null; return false; }
            if (rxByte == packetChecksum.checksum) {
                rxPacket = new byte[workingPacket.Count];
                workingPacket.CopyTo(rxPacket);
                return true;
            }
            else {
                rxPacket = null;
                return false;
            }
        }

        /// <summary>
        /// Sends, then reads through the medium chosen by TransportLayer; a failed send skips the
        /// read.
        /// </summary>
        internal bool SendCommandAndGetResponce(byte[] packetToSend, out byte[] packetReceived) {
            if (SendSCipPacket(ref packetToSend)) {
                if (GetSCipPacket(out packetReceived)) {
                    return true;
                }
            }
            packetReceived = null;
            return false;
        }
        /// <summary>
        /// Success needs the OK flag inside the returned status, tested bitwise, and a reply that
        /// ProcessScipPacket accepts once its first 10 bytes are dropped.
        /// </summary>
        internal bool SendCommandAndGetResponce(ref byte[] packToSend, out byte[]packetReceived, XbeeStandard.XbeeNode _sendTo) { 
            XbeeMain workingFrame = new XbeeMain(workingPort);
            byte[] rawPacket, scipPacket;
            XbeeMain.Responce status = workingFrame.SendRFPacketGetResponce(_sendTo, packToSend, out rawPacket);
            if ((status & XbeeMain.Responce.OK) == XbeeMain.Responce.OK) {
                //The packet was sent so lets extact the info returned.
                //cut the xBee bits off
                scipPacket = new byte[rawPacket.Length - 10];
                Array.ConstrainedCopy(rawPacket, 10, scipPacket, 0, scipPacket.Length);
                if (ProcessScipPacket(out packetReceived, scipPacket)) {
                    return true;
                }
            }
            packetReceived = null;
            return false;
        }

        /// <summary>
        /// The send follows TransportLayer, but the reply is always read from the serial port with
        /// the boot framing.
        /// </summary>
        internal bool SendCommandAndGetBootResponce(byte[] packetToSend, out byte[] packetReceived) {
            if (SendSCipPacket(ref packetToSend)) {
                if (GetSCipBootPacket(out packetReceived)) {
                    return true;
                }
            }
            packetReceived = null;
            return false;
        }

        /// <summary>
        /// One code from 0 to 4 per rate; these are codes, not the rates themselves.
        /// </summary>
        public struct BAUD_RATES
        {
            public const byte BAUD_9600 = 0;
            public const byte BAUD_19200 = 1;
            public const byte BAUD_38400 = 2;
            public const byte BAUD_57600 = 3;
            public const byte BAUD_115000 = 4;
        }

        /// <summary>
        /// Values run from 32 to 44, so AddCommand sends each as a zero high byte followed by 32 to
        /// 44.
        /// </summary>
        public struct BootCommands
        {
            public const int BOOT_HANDSHAKE = (2 * 16) + 0;
            public const int BOOT_PRODUCT_INFO = (2 * 16) + 1;
            public const int BOOT_REV = (2 * 16) + 2;
            public const int BOOT_SET_BAUD = (2 * 16) + 3;
            public const int BOOT_SET_ADDRESS_PTR = (2 * 16) + 4;
            public const int BOOT_GET_ADDRESS_PTR = (2 * 16) + 5;
            public const int BOOT_RESET = (2 * 16) + 6;
            public const int BOOT_FILL_BUFFER = (2 * 16) + 7;
            public const int BOOT_WRITE_BUFFER = (2 * 16) + 8;
            public const int BOOT_RESET_BUFFER = (2 * 16) + 9;
            public const int BOOT_ERASE_BLOCK = (2 * 16) + 10;
            public const int BOOT_GET_BLOCK_CRC16 = (2 * 16) + 11;
            public const int BOOT_BLANK_CHECK_BLOCK = (2 * 16) + 12;
        }

        /// <summary>
        /// SCIP_START is the framing byte. The rest are two-byte codes whose multiple of 256 is the
        /// high byte, so GET_PARAMETER = 288 goes out as 1, 32 and RESET_PRODUCT as 2, 255.
        /// </summary>
        public struct Commands
        {
            public const byte SCIP_START = 0x3A;
            public const int HANDSHAKE = (1 * 256) + 7;
            public const int SET_BAUD = (1 * 256) + 3;
            public const int PROTOCOL_INFO = 0 * 256 + 0;
            public const int PRODUCT_INFO = (1 * 256) + 2;
            public const int GET_PARAMETER = (1 * 256) + 32;
            public const int SET_PARAMETER = (1 * 256) + 33;
            public const int RESET_PRODUCT = (2 * 256) + 255;
            public const int GET_DATA = (1 * 256) + 48;
            public const int GET_LIMIT_SETTINGS = (1 * 256) + 49;

            public const int THROW_FAKE_ERROR = (102 * 256) + 102;
            public const int CLEAR_FAKE_ERROR = (68 * 256) + 68;
        }

        /// <summary>
        /// One-byte replies that the readers return alone, as a one-element array, instead of a
        /// framed packet.
        /// </summary>
        public struct Replys
        {
            internal const byte ACK = 0x06;
            internal const byte NAK = 0x15;
            internal const byte UNK = 0x09;
        }

    }

    /// <summary>
    /// The packet code always seeds this with the size byte, so both ends must agree on that seed.
    /// </summary>
    class ChecksumCalc {

        private byte Checksum;

        public byte checksum {
            get { return Checksum; }
        }

        /// <summary>
        /// Starts from zero; the packet methods use the seeded constructor instead.
        /// </summary>
        public ChecksumCalc() {
            Checksum = 0;
        }
                    
        internal ChecksumCalc(byte startValue) {
            Checksum = startValue;
        }

        /// <summary>
        /// Byte addition wraps past 255 in the default unchecked context, so a total of 250 plus 10
        /// leaves 4.
        /// </summary>
        internal void AddToChecksum(byte dataToAdd) {
            Checksum += dataToAdd;
            Checksum = (byte)(Checksum & 0xFF);
        }
    }
}
