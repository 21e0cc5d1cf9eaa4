// Part of the stand-in for the SCip controller (see Program.cs): the controller in boot mode. Its
// bootloader answers the commands 0x20 to 0x2C on 64 KB of flash in 1024-byte blocks, and the
// application commands with UNK until a reset starts the application.
using System;
using System.Text;

namespace ScipDevice
{
    public class BootController : Controller
    {
        public const int BlockSize = 1024, FlashSize = 64 * 1024;
        /// <summary>
        /// The bootloader itself sits in the top 512 bytes: an erase leaves them and a write into them is refused
        /// </summary>
        public const int BootAreaStart = FlashSize - 512;

        public readonly byte[] Flash = new byte[FlashSize];
        public bool InBoot = true;
        public int Address;

        readonly byte[] info;
        readonly byte[] buffer = new byte[256];
        int bufferCount;

        /// <param name="rev">Boot revision, e.g. "1.2.0"</param>
        public BootController(string rev, byte procMan, byte procType, string productName, byte firmwareVersion = 3)
            : base(firmwareVersion)
        {
            string[] parts = rev.Split('.');
            byte[] name = Encoding.ASCII.GetBytes(productName);
            info = new byte[6 + name.Length];
            info[0] = 1;                                            //Device id
            for (int i = 0; i < 3; i++) info[1 + i] = byte.Parse(parts[i]);
            info[4] = procMan;
            info[5] = procType;
            name.CopyTo(info, 6);
            Array.Fill(Flash, (byte)0xFF, 0, BootAreaStart);        //Blank application area
        }

        protected override byte[] Answer(byte[] payload)
        {
            if (!InBoot) return base.Answer(payload);
            int command = (payload[0] << 8) | payload[1];
            int argCount = payload.Length - 2;
            bool blockInFlash = argCount >= 1 && payload[2] < FlashSize / BlockSize;   //For erase, checksum and blank check
            switch (command)
            {
                case 0x20:
                    return new[] { ACK };
                case 0x21:
                    return BootReply(info);
                case 0x22:
                    return BootReply(FirmwareVersion);
                case 0x23:
                    return SetBaud(payload);
                case 0x24:
                    if (argCount < 3) return new[] { NAK };
                    Address = (payload[2] << 16) | (payload[3] << 8) | payload[4];
                    return new[] { ACK };
                case 0x25:
                    return BootReply((byte)Address, (byte)(Address >> 8), (byte)(Address >> 16));
                case 0x26:
                    InBoot = false;                                 //The application runs
                    return new[] { ACK };
                case 0x27:
                    if (bufferCount + argCount > buffer.Length) return new[] { NAK };
                    Array.Copy(payload, 2, buffer, bufferCount, argCount);
                    bufferCount += argCount;
                    return BootReply((byte)bufferCount, (byte)(bufferCount >> 8));
                case 0x28:
                    if (Address + bufferCount > BootAreaStart) return new[] { NAK };
                    // Programming only clears bits; an erase sets them again
                    for (int i = 0; i < bufferCount; i++) Flash[Address + i] &= buffer[i];
                    Console.WriteLine("flash write: {0} bytes at 0x{1:X6}", bufferCount, Address);
                    return BootReply((byte)bufferCount, (byte)(bufferCount >> 8));
                case 0x29:
                    bufferCount = 0;
                    return new[] { ACK };
                case 0x2A:
                    if (!blockInFlash) return new[] { NAK };
                    int start = payload[2] * BlockSize;
                    Array.Fill(Flash, (byte)0xFF, start, Math.Min(BlockSize, BootAreaStart - start));
                    return new[] { ACK };
                case 0x2B:
                    if (!blockInFlash) return new[] { NAK };
                    ushort s = 0;
                    for (int i = 0; i < BlockSize; i++) s += Flash[payload[2] * BlockSize + i];
                    ushort check = (ushort)~s, crc = (ushort)-s;
                    return BootReply((byte)check, (byte)(check >> 8), (byte)crc, (byte)(crc >> 8));
                case 0x2C:
                    if (!blockInFlash) return new[] { NAK };
                    return new[] { Array.TrueForAll(Flash[(payload[2] * BlockSize)..((payload[2] + 1) * BlockSize)], b => b == 0xFF) ? ACK : NAK };
                default:
                    return new[] { UNK };
            }
        }

        /// <summary>
        /// Boot reply: 3A, size (data count + 2), data, checksum (size + sum of data)
        /// </summary>
        static byte[] BootReply(params byte[] data)
        {
            return Frame(data, data.Length + 2);
        }
    }
}
