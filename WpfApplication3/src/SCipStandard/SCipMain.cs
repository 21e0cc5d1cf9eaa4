using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using SCipDrivers;
using FTD2XX_NET;
using System.Collections;

using System.Net;
using System.Net.Sockets;


namespace SCipStandard
{
    /// <summary>
    /// Command front end for one controller. Each call builds a fresh SCipPacketBuilder, so no
    /// packet state carries over between commands. The serial port is shared and owned by the
    /// caller; this class never opens or closes it.
    /// </summary>
    public class SCipMain
    {
        #region Member Variables
        SerialPort workingPort;                                                     //Used for serial and xbee comm
        SCipTransportLayers SCipLayerUsed;                                          //Used to track which layer of comm SCip is using (Serial, Xbee or network)
        bool _isNetworkConnected;                                                   //Used to track whether or not the network is connect. This is an inner variable (SCip controlled) rather than a comm class controller variable
        System.Net.IPEndPoint _workingEndPoint;                                     //The IPEndPoint has the IP and Port number inside of it
        NetworkStream _workingStream;                                               //This is the Stream we are going to send/recieve data on 
        TcpClient _workingClient;                                                   //This is the client/socket class for .NET

        #endregion 

        /// <summary>
        /// Used to set the transport layer we intend to use for comm
        /// </summary>
        public SCipTransportLayers scipLayerUsed
        {
            //Getters and setters
            get { return SCipLayerUsed; }
            set { SCipLayerUsed = value; }
        }


        /// <summary>
        /// Used to determine if the network is connected or not
        /// </summary>
        public bool isNetworkConnected 
        { 
            get 
            {
                return _isNetworkConnected;
            } 
        }

        /// <summary>
        /// SCip Constructor
        /// </summary>
        /// <param name="passingPort">This is the serial port class which is passed in. NEVER open and close this in the comm classes or you'll mess up the baud</param>
        public SCipMain(SerialPort passingPort)
        {
            workingPort = passingPort;                 //Define whether we are using Xbee or Serial Comm      
            SCipLayerUsed = SCipTransportLayers.NOT_ASSIGNED;
        }

        /// <summary>
        /// Used to determine which layer of comm is set in the SCip class and create the lower level comm interface
        /// </summary>
        /// <returns>Comm class with transport layer defined</returns>
        private SCipPacketBuilder getCommClass()
        {
            // Only NETWORK picks the TCP builder. Every other layer value, including NOT_ASSIGNED,
            // falls through to the port-based builder.
            if (SCipLayerUsed == SCipTransportLayers.NETWORK)                                 //Then we are using the LAN not Xbee or Serial
                return new SCipPacketBuilder(_workingEndPoint, _workingClient, _workingStream);
            else
                return new SCipPacketBuilder(workingPort);                                    //Either Xbee or USB
        }

        #region NetworkizedSCipCommands
        /// <summary>
        /// Creates the TCP/IP connection for further communication
        /// </summary>
        /// <param name="passing">The IP address and port number</param>
        public void setNetworkComm(IPEndPoint passing)
        {
            // A new TcpClient is made on every call. Calling this twice without clearNetworkComm
            // closes the earlier client once the new one is connected.
            TcpClient previousClient = _workingClient;
            _workingClient = new TcpClient();                               //Get a new Client to start communication
            _workingEndPoint = passing;                                     //Store the End Point. Crafted from IP and Port #
            // Connect blocks until the connection is made and throws if it fails. The layer and
            // the connected flag are set only after this line and GetStream, so a failed connect
            // closes the new client and leaves the previous transport selection unchanged.
            try { _workingClient.Connect(passing); }                        //Connect to the endpoint
            catch { _workingClient.Close(); throw; }
            _workingStream = _workingClient.GetStream();                    //Create a new stream so we can send and recieve data
            if (previousClient != null) previousClient.Close();
            SCipLayerUsed = SCipTransportLayers.NETWORK;                    //Determines whether we use the LAN for the next comm stuff
            _isNetworkConnected = true;                                     //Were in network mode so we're okay to have an open network comm
        }

        /// <summary>
        /// Call this when you want to close the network communication and return to standard comm or xbee comm
        /// DO NOT JUST DISPOSE OF THE STREAM. THIS WILL CORRUPT YOUR MEMORY
        /// </summary>
        public void clearNetworkComm()
        {
            // Close is called without a null check. This method therefore requires a prior
            // successful setNetworkComm, or it throws a NullReferenceException.
            _workingClient.Close();

            if(_workingStream != null)
            {
                _workingStream.Close();                         //This one closes the actual connection
                _workingStream.Dispose();                       //This disposes of the memory and stuff
            }
                    
                                      
            // The fields are nulled, but scipLayerUsed is left as NETWORK. The caller chooses the
            // next layer through the scipLayerUsed setter.
            _workingClient = null;
            _workingEndPoint = null;
            _workingStream = null;
            _isNetworkConnected = false;                        //No longer connected to the network
        }

        /// <summary>
        /// Sends the SSID and password over the network connection
        /// </summary>
        /// <param name="ssid">SSID (Service Set Identification) is the name of the Wi-Fi network to connect to</param>
        /// <param name="pass">The password for the SSID</param>
        /// <returns>True if the packet was sent. False if the network connection is not in use</returns>
        public bool setSSIDandPassword(string ssid, string pass)
        {
            // The credentials are sent only when the NETWORK transport is selected. On any other
            // layer nothing is sent and false is returned.
            if (SCipLayerUsed != SCipTransportLayers.NETWORK)
                return false;                                                                   //If were not using the network connection then we need to just leave

            SCipPacketBuilder comm = getCommClass();
            // Encoding.ASCII turns characters outside 7-bit ASCII into '?'. An SSID or password
            // with such characters reaches the device changed. A '>' inside either value also
            // lands inside the framing markers unescaped.
            string message = "<S=" + ssid +  ">";
            byte[] bytesToSend = Encoding.ASCII.GetBytes(message);
            // SSID and password go as two separate packets, SSID first. No reply is read, so true
            // means only that both sends were issued, not that the device accepted them.
            comm.SendSCipPacket(ref bytesToSend);

            message = "<P=" + pass +  ">";
            bytesToSend = Encoding.ASCII.GetBytes(message);
            comm.SendSCipPacket(ref bytesToSend);
            return true;
        }
        #endregion

        /// <summary>
        /// Discovers new XBee nodes and returns them into a list reference. 
        /// </summary>
        /// <param name="nodesFoundList">Very important this starts off empty because we are going to eventually clear it out then add discovered nodes</param>
        /// <returns>The nodes discovered using the XBEE protocol</returns>
        public Responce DiscoverControllers(ref List<XbeeStandard.XbeeNode> nodesFoundList)
        {
            XbeeStandard.XbeeMain xbee = new XbeeStandard.XbeeMain(workingPort);
            // The XBee response is a flag set. Success needs only the OK bit to be present, and
            // any other bits set alongside it are ignored.
            XbeeStandard.XbeeMain.Responce response = xbee.DiscoverNodes(ref nodesFoundList);
            if ((response & XbeeStandard.XbeeMain.Responce.OK) == XbeeStandard.XbeeMain.Responce.OK)
            {
                return Responce.ACK;
            }
            else
                return Responce.ERROR;
        }

        #region Handshake Functions
        /// <summary>
        /// Sends a SCip Handshake across the comm interface and listens for a responce
        /// </summary>
        /// <returns>ACK if SCip responds correctly, NAK if the device can't do what it's told, or ERROR if there is a CRC mismatch</returns>
        public Responce Handshake()
        {
 

            SCipPacketBuilder comm = getCommClass();
            comm.AddCommand(SCipPacketBuilder.Commands.HANDSHAKE);
            byte[] commToSend = comm.buildPacket();

            byte[] data;
            // A false return from the send means no valid reply came back, which is reported as
            // ERROR. A valid reply with any first byte other than ACK is reported as NAK.
            if (comm.SendCommandAndGetResponce(commToSend, out data))      //Returns the command and device ack
            {
                if (data[0] == SCipPacketBuilder.Replys.ACK)                                      //Wanted responce. That means the unit is talking back
                {
                    return Responce.ACK;
                }
                return Responce.NAK; //Everyone else isn't what we need
            }
            else
                return Responce.ERROR; // Packet corrupt
        }

        /// <summary>
        /// Sends a SCip Handshake across the comm interface and listens for a responce from a specific XBee device
        /// </summary>
        /// <returns>ACK if SCip responds correctly, NAK if the device can't do what it's told, or ERROR if there is a CRC mismatch</returns>
        public Responce Handshake(XbeeStandard.XbeeNode sendTo)
        {


            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort, SCipTransportLayers.XBEE);
            comm.AddCommand(SCipPacketBuilder.Commands.HANDSHAKE);
            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetResponce(ref commToSend, out data, sendTo))      //Returns the command and device ack
            {
                if (data[0] == SCipPacketBuilder.Replys.ACK)                                      //Wanted responce. That means the unit is talking back
                {
                    return Responce.ACK;
                }
                return Responce.NAK; //Everyone else isn't what we need
            }
            else
                return Responce.ERROR; // Packet corrupt
        }
        #endregion

        #region Device Functions
        /// <summary>
        /// Returns the device info for PIC Flashing FW Version, SCip Version, and Device Type
        /// </summary>
        /// <param name="dataPacket">Byte array that holds the version number. [0] = Version</param>
        /// <returns></returns>
        public Responce GetInfo(out byte[] dataPacket)
        {
            SCipPacketBuilder comm = getCommClass();
            comm.AddCommand(SCipPacketBuilder.Commands.PRODUCT_INFO);
            byte[] commToSend = comm.buildPacket();

            
                if (comm.SendCommandAndGetResponce(commToSend, out dataPacket))      //Returns the command and device ack
                {
                    // Any first byte except NAK or UNK counts as a valid info reply, and the whole
                    // reply is handed back in dataPacket. On every failure path dataPacket is null
                    // and NAK is returned; this overload never returns ERROR.
                    if (dataPacket[0] != SCipPacketBuilder.Replys.NAK && dataPacket[0] != SCipPacketBuilder.Replys.UNK)                                      //Wanted responce. That means the unit is talking back
                    {
                        return Responce.ACK;
                    }
                
                }

                    // Reached both when the send fails and when the reply starts with NAK or UNK. The
                    // out value is forced to null in both cases, so callers must null-check before
                    // reading [0].
                    dataPacket = null;
                    return Responce.NAK; //Everyone else isn't what we need
         
        }

        /// <summary>
        /// Returns the device info for PIC Flashing FW Version, SCip Version, and Device Type for a specific device on the network
        /// </summary>
        /// <param name="dataPacket">Byte array that holds the version number. [0] = Version</param>
        /// <returns></returns>
        public Responce GetInfo(out byte[] dataPacket, XbeeStandard.XbeeNode sendTo)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort, SCipTransportLayers.XBEE);
            comm.AddCommand(SCipPacketBuilder.Commands.PRODUCT_INFO);
            byte[] commToSend = comm.buildPacket();


            if (comm.SendCommandAndGetResponce(ref commToSend, out dataPacket, sendTo))      //Returns the command and device ack
            {
                if (dataPacket[0] != SCipPacketBuilder.Replys.NAK && dataPacket[0] != SCipPacketBuilder.Replys.UNK)                                      //Wanted responce. That means the unit is talking back
                {
                    return Responce.ACK;
                }

            }

            dataPacket = null;
            return Responce.NAK; //Everyone else isn't what we need

        }
        #endregion

        /// <summary>
        /// Gets the data back in a byte array rather than the class. NOTE:: THIS MIGHT BE RETIRED
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="dataPacket"></param>
        /// <returns></returns>
        public Responce GetParameter(ConnectedDevice.Parameters parameter, out byte[] dataPacket)
        {
            SCipPacketBuilder comm = getCommClass();
            comm.AddCommand(SCipPacketBuilder.Commands.GET_PARAMETER);
            comm.Add(Convert.ToByte(parameter));
            byte[] commToSend = comm.buildPacket();


            // The reply bytes are not inspected here. Any valid packet counts as ACK, and its raw
            // bytes are returned for the caller to decode.
            if (comm.SendCommandAndGetResponce(commToSend, out dataPacket))      //Returns the command and device ack
            {
                return Responce.ACK;
            }
            else
            {
                dataPacket = null;
                return Responce.NAK; //Everyone else isn't what we need
            }

        }

        /// <summary>
        /// Gets a Device parameter using the index as a reference rather than the enum
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public Responce GetParameterViaIndex(byte parameter, out byte[] values)
        {
            SCipPacketBuilder comm = getCommClass();
            comm.AddCommand(SCipPacketBuilder.Commands.GET_PARAMETER);
            comm.Add(parameter);
            byte[] commToSend = comm.buildPacket();


            if (comm.SendCommandAndGetResponce(commToSend, out values))      //Returns the command and device ack
            {
                return Responce.ACK;
            }
            else
            {
                values = null;
                return Responce.NAK; //Everyone else isn't what we need
            }
        }

        /// <summary>
        /// Gets a Device parameter using the index as a reference rather than the enum
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        public Responce GetParameterViaIndex(byte parameter, out byte[] values, XbeeStandard.XbeeNode sendTo)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort, SCipTransportLayers.XBEE);
            comm.AddCommand(SCipPacketBuilder.Commands.GET_PARAMETER);
            comm.Add(parameter);
            byte[] commToSend = comm.buildPacket();


            if (comm.SendCommandAndGetResponce(ref commToSend, out values, sendTo))      //Returns the command and device ack
            {
                return Responce.ACK;
            }
            else
            {
                values = null;
                return Responce.NAK; //Everyone else isn't what we need
            }
        }

        /// <summary>
        /// Sets a parameter inside of the Device
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public Responce SetParameter(ConnectedDevice.Parameters parameter, int value)
        {
            SCipPacketBuilder comm = getCommClass();
            comm.AddCommand(SCipPacketBuilder.Commands.SET_PARAMETER);
            comm.Add(Convert.ToByte(parameter));
            // Big-endian here, while the graph and limit replies below are decoded little-endian.
            // The byte order differs by direction, so keep each one as it is.
            comm.Add(value >> 8);
            comm.Add(value & 0xff);

            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetResponce(commToSend, out data))      //Returns the command and device ack
            {
                if (data[0] == SCipPacketBuilder.Replys.ACK)                                      //Wanted responce. That means the unit is talking back
                {
                    return Responce.ACK;
                }
                return Responce.NAK; //Everyone else isn't what we need
            } 
            else
                return Responce.ERROR; // Packet corrupt
        }

        /// <summary>
        /// Sets a parameter inside of the Device using the index as a reference rather than the enum
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public Responce SetParameterViaIndex(byte parameter, int value)
        {
            // The cast keeps only the low 16 bits. For example, 70000 becomes 4464 (70000 -
            // 65536), and -1 becomes 0xFFFF, sent as 0xFF, 0xFF. Negative settings therefore
            // travel as two's complement.
            short valueInShort = (short)value;

            SCipPacketBuilder comm = getCommClass();
            comm.AddCommand(SCipPacketBuilder.Commands.SET_PARAMETER);
            comm.Add(parameter);
            comm.Add(((valueInShort >> 8) & 0xff));
            comm.Add((valueInShort & 0xff));

            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetResponce(commToSend, out data))      //Returns the command and device ack
            {
                if (data[0] == SCipPacketBuilder.Replys.ACK)                                      //Wanted responce. That means the unit is talking back
                {
                    return Responce.ACK;
                }
                return Responce.NAK; //Everyone else isn't what we need
            }
            else
                return Responce.ERROR; // Packet corrupt
        }

        /// <summary>
        /// Sets a parameter inside of the Device using the index as a reference rather than the enum
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public Responce SetParameterViaIndex(byte parameter, int value, XbeeStandard.XbeeNode sendTo)
        {
            short valueInShort = (short)value;

            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort, SCipTransportLayers.XBEE);
            comm.AddCommand(SCipPacketBuilder.Commands.SET_PARAMETER);
            comm.Add(parameter);
            comm.Add(((valueInShort >> 8) & 0xff));
            comm.Add((valueInShort & 0xff));

            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetResponce(ref commToSend, out data, sendTo))      //Returns the command and device ack
            {
                if (data[0] != SCipPacketBuilder.Replys.NAK && data[0] != SCipPacketBuilder.Replys.UNK)      //we don't want NAK or Error. Only ACK
                {
                    return Responce.ACK;
                }
                return Responce.NAK; 
            }
            else
                return Responce.ERROR; // Packet corrupt
        }

        /// <summary>
        /// Parameter count returns a bit much so we need to do it in two steps
        /// </summary>
        /// <param name="bank">Array List with all the byte arrays of returned parameters. Null if error/nak</param>
        /// <returns>Command status</returns>
        public Responce ReadAllParameters(out ArrayList bank)
        {
            Responce thisCall;
            byte[] thisCommData;
            ArrayList byteBank = new ArrayList();
            // The counter is a byte. parameterCount must stay at 255 or below, or i wraps from 255
            // back to 0 and the loop never ends.
            for (byte i = 0; i < ConnectedDevice.parameterCount; i++)
            {
                thisCall = GetParameterViaIndex(i, out thisCommData);
                if (thisCall == Responce.ACK) //We add it to our bank so we can process it
                { 
                    byteBank.Add(thisCommData);
                }
                else // If we didn't then we need to return gracefully
                {
                    bank = null;
                    // A failed single read is reported as NAK, whatever the underlying call
                    // returned.
                    return Responce.NAK;
                }
            }

            // With the early return above, every index has added one entry by this point, so the
            // count matches whenever the loop finishes.
            if(byteBank.Count == ConnectedDevice.parameterCount)
            {
                //Yeah! Fun times ahead
                bank = byteBank;
                return Responce.ACK;
            }
            else
            {
                bank = null;
                return Responce.ERROR;
            }
        }

        /// <summary>
        /// Parameter count returns a bit much so we need to do it in two steps
        /// </summary>
        /// <param name="bank">Array List with all the byte arrays of returned parameters. Null if error/nak</param>
        /// <returns>Command status</returns>
        public Responce ReadAllParameters(out ArrayList bank, XbeeStandard.XbeeNode sendTo)
        {
            Responce thisCall;
            byte[] thisCommData;
            ArrayList byteBank = new ArrayList();
            for (byte i = 0; i < ConnectedDevice.parameterCount; i++)
            {
                thisCall = GetParameterViaIndex(i, out thisCommData, sendTo);
                if (thisCall == Responce.ACK) //We add it to our bank so we can process it
                {
                    byteBank.Add(thisCommData);
                }
                else // If we didn't then we need to return gracefully
                {
                    bank = null;
                    return Responce.NAK;
                }
            }

            if (byteBank.Count == ConnectedDevice.parameterCount)
            {
                //Yeah! Fun times ahead
                bank = byteBank;
                return Responce.ACK;
            }
            else
            {
                bank = null;
                return Responce.ERROR;
            }
        }

        /// <summary>
        /// Requests the graph data from the device and converts it to integers
        /// </summary>
        /// <param name="passingIntArray">The collected graph values. Null if error/nak</param>
        /// <returns>The status</returns>
        public Responce GetGraphData(out int[] passingIntArray)
        {
            SCipPacketBuilder comm = getCommClass();
            comm.AddCommand(SCipPacketBuilder.Commands.GET_DATA);
            byte[] commToSend = comm.buildPacket();
            
                byte[] data;            
                // If either the send or the receive fails, control drops to the ERROR return with
                // a null array. A reply of the wrong length gives NAK instead.
                if (comm.SendSCipPacket(ref commToSend))      //Returns the command and device ack
                {
                    if (comm.GetSCipPacket(out data))
                    {
                        //Return OK
                        if (data.Length == 16)
                        {
                            passingIntArray = new int[data.Length / 2];

                            // Each reading is two bytes, low byte first. For example, data[0]=0x34
                            // and data[1]=0x12 give 0x1234 = 4660. Only data[1] is shifted, and
                            // since byte values are 0 to 255 each result is in the range 0 to
                            // 65535.
                            passingIntArray[0] = ((data[1] << 8) | (data[0] & 0xff));
                            passingIntArray[1] = ((data[3] << 8) | (data[2] & 0xff));
                            passingIntArray[2] = ((data[5] << 8) | (data[4] & 0xff));
                            passingIntArray[3] = ((data[7] << 8) | (data[6] & 0xff));
                            passingIntArray[4] = ((data[9] << 8) | (data[8] & 0xff));
                            passingIntArray[5] = ((data[11] << 8) | (data[10] & 0xff));
                            passingIntArray[6] = ((data[13] << 8) | (data[12] & 0xff));
                            passingIntArray[7] = ((data[15] << 8) | (data[14] & 0xff));
                            return Responce.ACK;
                        }
                        else
                        {
                            passingIntArray = null;
                            return Responce.NAK;                         //Everyone else isn't what we need
                        }
                    }
                }
                    passingIntArray = null;  
                return Responce.ERROR; // Packet corrupt
        }

        /// <summary>
        /// Call this to collect the Apex limit settings and baseline settings
        /// </summary>
        /// <param name="passingIntArray">Returns 4 integers in order: reading, head, tail, full limit</param>
        /// <returns>Command status</returns>
        public Responce GetLimitSettings(out int[] passingIntArray)
        {
            SCipPacketBuilder comm = getCommClass();
            comm.AddCommand(SCipPacketBuilder.Commands.GET_LIMIT_SETTINGS);
            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendSCipPacket(ref commToSend))      //Returns the command and device ack
            {
                if (comm.GetSCipPacket(out data))
                {
                    //Return OK
                    if (data.Length == 8)
                    {
                        // The decoded values sit in indexes 0 to 3, in the order given in the
                        // summary.
                        passingIntArray = new int[data.Length / 2];

                        passingIntArray[0] = ((data[1] << 8) | (data[0] & 0xff));
                        passingIntArray[1] = ((data[3] << 8) | (data[2] & 0xff));
                        passingIntArray[2] = ((data[5] << 8) | (data[4] & 0xff));
                        passingIntArray[3] = ((data[7] << 8) | (data[6] & 0xff));
                        return Responce.ACK;
                    }
                }
            }
            // Any failure, including a reply that is not 8 bytes long, gives ERROR and a null
            // array. This method never returns NAK.
            passingIntArray = null;
            return Responce.ERROR; // Packet corrupt   
        }

        /// <summary>
        /// Used to set the baud rate for standard operation. IF Xbee this will leave you unable to discover the node again
        /// </summary>
        /// <param name="rate">Valid values are 9600, 19200, 38400, 57600, 115000</param>
        /// <returns>Command status. If bad baud was supplied returns error</returns>
        public Responce SetBaudRate(int rate)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.Commands.SET_BAUD);

            //Check our baud rate
            switch (rate)
            {
                case 9600:
                    rate = SCipPacketBuilder.BAUD_RATES.BAUD_9600;
                    break;
                case 19200:
                    rate = SCipPacketBuilder.BAUD_RATES.BAUD_19200;
                    break;
                case 38400:
                    rate = SCipPacketBuilder.BAUD_RATES.BAUD_38400;
                    break;
                case 57600:
                    rate = SCipPacketBuilder.BAUD_RATES.BAUD_57600;
                    break;
                case 115000:
                    rate = SCipPacketBuilder.BAUD_RATES.BAUD_115000;
                    break;
                default:
                    // Returns before anything is sent, so an unlisted rate leaves the device
                    // untouched.
                    return Responce.ERROR;
            }

            comm.Add(rate);
            byte[] commToSend = comm.buildPacket();


            byte[] data;
            // Both a failed exchange and a reply other than ACK give NAK here; ERROR is reserved for
            // an unlisted rate.
            if (comm.SendCommandAndGetResponce(commToSend, out data))      //Returns the command and device ack
            {
                if (data[0] == SCipPacketBuilder.Replys.ACK)                                      //Wanted responce. That means the unit is talking back
                {
                   
                    return Responce.ACK;
                }

                
            }
            return Responce.NAK;
        }


        /// <summary>
        /// Sends command 0x6666 with one error code to an XBee node. A reply of ACK means the
        /// device accepted it.
        /// </summary>
        public Responce ThrowFakeError(byte error, XbeeStandard.XbeeNode sendTo)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort, SCipTransportLayers.XBEE);
            comm.AddCommand(SCipPacketBuilder.Commands.THROW_FAKE_ERROR);
            comm.Add(error);
            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetResponce(ref commToSend, out data, sendTo))      //Returns the command and device ack
            {
                if (data[0] == SCipPacketBuilder.Replys.ACK)                                      //Wanted responce. That means the unit is talking back
                {
                    return Responce.ACK;
                }
                return Responce.NAK; //Everyone else isn't what we need
            }
            else
                return Responce.ERROR; // Packet corrupt
        }

        /// <summary>
        /// Counterpart of ThrowFakeError using command 0x4444, with the same single error-code byte
        /// and the same reply handling.
        /// </summary>
        public Responce ClearFakeError(byte error, XbeeStandard.XbeeNode sendTo)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort, SCipTransportLayers.XBEE);
            comm.AddCommand(SCipPacketBuilder.Commands.CLEAR_FAKE_ERROR);
            comm.Add(error);
            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetResponce(ref commToSend, out data, sendTo))      //Returns the command and device ack
            {
                if (data[0] == SCipPacketBuilder.Replys.ACK)                                      //Wanted responce. That means the unit is talking back
                {
                    return Responce.ACK;
                }
                return Responce.NAK; //Everyone else isn't what we need
            }
            else
                return Responce.ERROR; // Packet corrupt
        }
    }
}
