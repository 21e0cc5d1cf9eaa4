using System;
using System.Collections.Generic;
using System.Linq;
using System.IO.Ports;
using SCipDrivers;

namespace SCipStandard
{
    /// <summary>
    /// Commands for the device's bootloader. These use the 0x2x command range and the boot response
    /// reader, so the device must already be in bootloader mode. They always go over the serial
    /// port.
    /// </summary>
    public class SCipBootClass
    {
        #region Member Variables
        SerialPort workingPort;
        #endregion

        #region SCipBootClass Functions

        /// <summary>
        /// The numeric values are the indices sent on the wire and must stay in step with the
        /// switch in SCipMain.SetBaudRate.
        /// </summary>
        public enum BAUD_RATES : int
        {
            BAUD_9600 = 0,
            BAUD_19200 = 1,
            BAUD_38400 = 2,
            BAUD_57600 = 3,
            BAUD_115000 = 4,
        }


        public SCipBootClass(SerialPort passPort)
        {
            workingPort = passPort;
        }

        /// <summary>
        /// Initializes the boot process for SCip devices
        /// </summary>
        /// <returns>The accepted Command</returns>
        public Responce Handshake()
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_HANDSHAKE);
            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetBootResponce(commToSend, out data))      //Returns the command and device ack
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
        /// Sets up the address field in the Boot device in memory.
        /// </summary>
        /// <param name="addressLow">Byte address</param>
        /// <param name="addressMid">Word address</param>
        /// <param name="addressHigh">Word address</param>
        /// <returns>The accepted Command</returns>
        public Responce SetAddress(byte addressLow, byte addressMid, byte addressHigh)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_SET_ADDRESS_PTR);
            comm.Add(addressHigh);
            comm.Add(addressMid);
            comm.Add(addressLow);

            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetBootResponce(commToSend, out data))      //Returns the command and device ack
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
        /// Requests Device Info from the IBL. This is not SCip device info and other SCip commands will not work since the device is in IBL.
        /// SCip commands are broken into Zones and this should never start with a 3. 
        /// </summary>
        /// <param name="dataPacket">Out byte array. [0] contains the device ID</param>
        /// <returns></returns>
        public Responce GetInfo(out byte[] dataPacket)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_PRODUCT_INFO);
            byte[] commToSend = comm.buildPacket();


            if (comm.SendCommandAndGetBootResponce(commToSend, out dataPacket))      //Returns the command and device ack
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
        /// Returns the PIC firmware version.
        /// </summary>
        /// <param name="dataPacket">Out byte array. [0] contains the firmware version running on the PIC</param>
        /// <returns></returns>
        public Responce GetRev(out byte[] dataPacket)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_REV);
            byte[] commToSend = comm.buildPacket();


            if (comm.SendCommandAndGetBootResponce(commToSend, out dataPacket))      //Returns the command and device ack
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
        /// Gets information about the current address stored inside of IBL
        /// </summary>
        /// <param name="address">The address that the IBL is currently set to</param>
        /// <returns>Collected responce</returns>
        public Responce ReadAddress(ref int address)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_GET_ADDRESS_PTR);
            byte[] commToSend = comm.buildPacket();


            byte[] data;
            if (comm.SendCommandAndGetBootResponce(commToSend, out data))      //Returns the command and device ack
            {
                address = data[0];
                address = address | (data[1] << 8);
                address = address | (data[2] << 16);
                return Responce.ACK;
            }
            else
            {
                return Responce.NAK; //Everyone else isn't what we need
            }
        }

        /// <summary>
        /// Sets how fast SCip communicates after host device is connected.
        /// </summary>
        /// <param name="rate">Baud Rate</param>
        /// <returns>The accepted Command</returns>
        public Responce SetBaudRate(BAUD_RATES rate)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_SET_BAUD);
            comm.Add(rate);
            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetBootResponce(commToSend, out data))      //Returns the command and device ack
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
        /// Erases the specified block.  
        /// </summary>
        /// <param name="block">Specified block</param>
        /// <returns>The accepted Command</returns>
        public Responce EraseFlashBlock(byte block)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_ERASE_BLOCK);
            comm.Add(block);
            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetBootResponce(commToSend, out data))      //Returns the command and device ack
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
        /// Returns the status of a specified block. 
        /// </summary>
        /// <param name="block">Specified block</param>
        /// <returns>The accepted Command</returns>
        public Responce BlankCheckBlock(byte block)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_BLANK_CHECK_BLOCK);
            comm.Add(block);
            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetBootResponce(commToSend, out data))      //Returns the command and device ack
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
        /// Fills the IBL temp buffer. 
        /// </summary>
        /// <param name="data">Array of data to fill the write buffer</param>
        /// <param name="totalCount">The amount of bytes the device should report as written</param>
        /// <returns>The accepted Command</returns>
        public Responce FillBuffer(List<byte>data, int totalCount)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_FILL_BUFFER);
            int numBytesWritten;
            foreach (byte dataByte in data)
            {
                comm.Add(dataByte);
            }
            
            byte[] commToSend = comm.buildPacket();

            byte[] returnData; //The return data is the bytes written in little endian
            if (comm.SendCommandAndGetBootResponce(commToSend, out returnData))      //Returns the command and device ack
            {
                
                    // Low byte first. For example, a reply of 0x40, 0x00 means 64 bytes, so
                    // totalCount must be 64 for ACK. The reply must hold at least two bytes.
                    numBytesWritten = (returnData[1] << 8);
                    numBytesWritten |= returnData[0];
                if(numBytesWritten == totalCount)
                {
                    return Responce.ACK;
                }
                else
                { 
                    return Responce.NAK;
                }                                
            }
            else
                return Responce.ERROR; // Packet corrupt
        }

        /// <summary>
        /// Sets the temporary pointer in IBL so the buffer gets filled from the beginning
        /// </summary>
        /// <returns>The accepted Command</returns>
        public Responce ResetBufferPtrs()
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_RESET_BUFFER);
            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetBootResponce(commToSend, out data))      //Returns the command and device ack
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
        /// Writes the command data word into the flash.
        /// </summary>
        /// <param name="bytesWritten">Out the amount of bytes written as the number if techincally correct. It needs to be way more but the return says it's lower</param>
        /// <returns>The accepted Command</returns>
        public Responce WriteBuffer(ref int bytesWritten)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_WRITE_BUFFER);
            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetBootResponce(commToSend, out data))      //Returns the command and device ack
            {
                // A one-byte reply is taken as an error before data[1] is read, which also avoids
                // indexing past the end.
                if (data.Length == 1)
                    return Responce.ERROR;  //We didn't get enough data so something isn't right
                else if (data[1] == 0)
                {
                    bytesWritten = data[0];
                    return Responce.ACK;
                }
                else
                {
                    return Responce.NAK; //Everyone else isn't what we need
                }
            }
            else
                return Responce.ERROR; // Packet corrupt
        }

        /// <summary>
        /// Writes the uppercase buffer into the code space. DO NOT USE UNLESS NEEDED.
        /// </summary>
        /// <param name="bytesWritten">Out the amount of bytes written as the number if techincally correct. It needs to be way more but the return says it's lower</param>
        /// <returns>The accepted Command</returns>
        public Responce WriteBigBuffer(ref int bytesWritten)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_WRITE_BUFFER);
            byte[] commToSend = comm.buildPacket();
            int check;

            byte[] data;
            if (comm.SendCommandAndGetBootResponce(commToSend, out data))      //Returns the command and device ack
            {
                if(data.Length == 1)
                    return Responce.ERROR;  //We didn't get enough data so something isn't right
                check = data[1] << 8;
                check |= data[0];
                if (check != 0)
                {
                    bytesWritten = check;
                    return Responce.ACK;
                }
                else
                {
                    return Responce.NAK;
                }
            }
            else
                return Responce.ERROR; // Packet corrupt
        }

        /// <summary>
        /// Returns the block checksum which the host software  can use for ascertaining whether the data written to flash is correct.
        /// </summary>
        /// <param name="block">Block to test</param>
        /// <param name="blockCheck">One's Complement</param>
        /// <param name="blockCrc">Two's Complement</param>
        /// <returns>The accepted Command</returns>
        public Responce GetBlockChecksum( byte block, ref int blockCheck, ref int blockCrc)
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_GET_BLOCK_CRC16);
            comm.Add(block);
            byte[] commToSend = comm.buildPacket();

            byte[] returnData; //The return data is the checksum and crc in little endian
            if (comm.SendCommandAndGetBootResponce(commToSend, out returnData))      //Returns the command and device ack
            {
                blockCheck = returnData[0] | returnData[1] << 8;
                blockCrc = returnData[2] | returnData[3] << 8; 
                return Responce.ACK;
            }
            else
                return Responce.ERROR; // Packet corrupt
        }

        /// <summary>
        /// Resets the PIC and sets it to load standard firmware
        /// </summary>
        /// <returns>Command Status</returns>
        public Responce ResetDevice()
        {
            SCipPacketBuilder comm = new SCipPacketBuilder(workingPort);
            comm.AddCommand(SCipPacketBuilder.BootCommands.BOOT_RESET);
            byte[] commToSend = comm.buildPacket();

            byte[] data;
            if (comm.SendCommandAndGetBootResponce(commToSend, out data))      //Returns the command and device ack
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
    }
}
