// Part of the stand-in for the SCip controller (see Program.cs): the controller itself. It reads
// SCip frames from the host's byte stream and answers them as the application does; the network
// module's Wi-Fi text ("<S=name>", "<P=word>") is read from the same stream.
using System;
using System.Collections.Generic;
using System.Text;

namespace ScipDevice
{
    /// <summary>
    /// One controller's state and its answers. Receive takes the host's bytes as they come and
    /// gives back the replies, each to be written in one write.
    /// </summary>
    public class Controller
    {
        public const byte ACK = 0x06, NAK = 0x15, UNK = 0x09, START = 0x3A;
        public const int ParameterCount = 4;                    //head limit, tail limit, full limit, baseline
        const byte ScipVersion = 1;

        public readonly byte FirmwareVersion, DeviceType;
        public readonly ushort[] Parameters = { 800, 200, 950, 300 };
        public readonly List<byte> FakeErrors = new List<byte>();
        public byte BaudCode;
        public string Ssid, Password;

        readonly List<byte> pending = new List<byte>();

        public Controller(byte firmwareVersion = 3, byte deviceType = 7)
        {
            FirmwareVersion = firmwareVersion;
            DeviceType = deviceType;
        }

        /// <summary>
        /// Takes bytes from the host and answers each whole frame in them; a partial frame waits for
        /// the next bytes.
        /// </summary>
        public List<byte[]> Receive(byte[] data)
        {
            List<byte[]> replies = new List<byte[]>();
            lock (pending)
            {
                pending.AddRange(data);
                while (pending.Count > 0)
                {
                    if (pending[0] == '<')
                    {
                        int end = pending.IndexOf((byte)'>');
                        if (end < 0) break;
                        Text(Encoding.ASCII.GetString(pending.GetRange(1, end - 1).ToArray()));
                        pending.RemoveRange(0, end + 1);
                    }
                    else if (pending[0] == START)
                    {
                        if (pending.Count < 2 || pending.Count < pending[1] + 1) break;
                        int size = pending[1];                      //payload count + 2
                        byte[] payload = pending.GetRange(2, Math.Max(size - 2, 0)).ToArray();
                        byte sum = (byte)size;
                        foreach (byte b in payload) sum += b;
                        bool good = size >= 4 && pending[size] == sum;
                        pending.RemoveRange(0, Math.Max(size + 1, 2));
                        replies.Add(good ? Answer(payload) : new[] { NAK });
                    }
                    else
                        pending.RemoveAt(0);                        //Noise between frames
                }
            }
            return replies;
        }

        void Text(string text)
        {
            if (text.StartsWith("S="))
            {
                Ssid = text.Substring(2);
                Console.WriteLine("Wi-Fi name: " + Ssid);
            }
            else if (text.StartsWith("P="))
            {
                Password = text.Substring(2);
                Console.WriteLine("Wi-Fi password: " + Password);
            }
        }

        /// <summary>
        /// Answers one frame's payload: command high byte, command low byte, arguments
        /// </summary>
        protected virtual byte[] Answer(byte[] payload)
        {
            int command = (payload[0] << 8) | payload[1];
            int argCount = payload.Length - 2;
            switch (command)
            {
                case 0x0107:
                    return new[] { ACK };
                case 0x0102:
                    return Reply(FirmwareVersion, ScipVersion, DeviceType);
                case 0x0103:
                    return SetBaud(payload);
                case 0x0120:
                    if (argCount < 1 || payload[2] >= ParameterCount) return new[] { NAK };
                    return Reply((byte)(Parameters[payload[2]] >> 8), (byte)Parameters[payload[2]]);
                case 0x0121:
                    if (argCount < 3 || payload[2] >= ParameterCount) return new[] { NAK };
                    Parameters[payload[2]] = (ushort)((payload[3] << 8) | payload[4]);
                    return new[] { ACK };
                case 0x0130:
                    return Reply(LowFirst(Reading(0), Reading(1), Reading(2), Reading(3), Reading(4), Reading(5), Reading(6), Reading(7)));
                case 0x0131:
                    return Reply(LowFirst(Reading(0), Parameters[0], Parameters[1], Parameters[2]));
                case 0x6666:
                    if (argCount < 1) return new[] { NAK };
                    FakeErrors.Add(payload[2]);
                    return new[] { ACK };
                case 0x4444:
                    if (argCount < 1) return new[] { NAK };
                    FakeErrors.Remove(payload[2]);
                    return new[] { ACK };
                default:
                    return new[] { UNK };
            }
        }

        /// <summary>
        /// Set baud, in the application and in the bootloader: code 0 to 4
        /// </summary>
        protected byte[] SetBaud(byte[] payload)
        {
            if (payload.Length < 3 || payload[2] > 4) return new[] { NAK };
            BaudCode = payload[2];
            return new[] { ACK };
        }

        /// <summary>
        /// The sensor's readings climb from the baseline parameter
        /// </summary>
        ushort Reading(int i)
        {
            return (ushort)(Parameters[3] + 16 * i);
        }

        static byte[] LowFirst(params ushort[] values)
        {
            byte[] bytes = new byte[values.Length * 2];
            for (int i = 0; i < values.Length; i++)
            {
                bytes[2 * i] = (byte)values[i];
                bytes[2 * i + 1] = (byte)(values[i] >> 8);
            }
            return bytes;
        }

        /// <summary>
        /// Application reply: 3A, size (data count + 3), data, checksum (size + sum of data)
        /// </summary>
        protected static byte[] Reply(params byte[] data)
        {
            return Frame(data, data.Length + 3);
        }

        protected static byte[] Frame(byte[] data, int size)
        {
            byte[] frame = new byte[data.Length + 3];
            byte sum = (byte)size;
            frame[0] = START;
            frame[1] = (byte)size;
            for (int i = 0; i < data.Length; i++)
            {
                frame[2 + i] = data[i];
                sum += data[i];
            }
            frame[frame.Length - 1] = sum;
            return frame;
        }
    }
}
