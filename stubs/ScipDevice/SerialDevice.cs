// Part of the stand-in for the SCip controller (see Program.cs): a controller wired to the serial
// line, or an XBee radio whose nodes are controllers.
using System;
using System.Collections.Generic;
using System.Text;

namespace ScipDevice
{
    /// <summary>
    /// A controller on a serial line: the host opens PortName
    /// </summary>
    public class SerialDevice : IDisposable
    {
        public readonly Controller Controller;
        readonly PseudoTerminal line;

        public string PortName { get { return line.PortName; } }

        public SerialDevice(Controller controller)
        {
            Controller = controller;
            line = new PseudoTerminal(data =>
            {
                foreach (byte[] reply in Controller.Receive(data)) line.Write(reply);
            });
        }

        public void Dispose()
        {
            line.Dispose();
        }
    }

    /// <summary>
    /// An XBee 802.15.4 radio in API mode 1 on a serial line, in reach of the listed nodes, each a
    /// controller. Frames: 7E, length high, length low, frame data, checksum (FF - sum & FF).
    /// </summary>
    public class XbeeRadio : IDisposable
    {
        public class Node
        {
            public ulong Address;
            public ushort MY;
            public string NodeIdentifier;
            public Controller Controller;
        }

        public readonly List<Node> Nodes = new List<Node>();
        readonly PseudoTerminal line;
        readonly List<byte> pending = new List<byte>();

        public string PortName { get { return line.PortName; } }

        public XbeeRadio()
        {
            Nodes.Add(new Node { Address = 0x0013A20040A1B201, MY = 1, NodeIdentifier = "TANK1", Controller = new Controller(3, 7) });
            Nodes.Add(new Node { Address = 0x0013A20040A1B202, MY = 2, NodeIdentifier = "TANK2", Controller = new Controller(4, 8) });
            line = new PseudoTerminal(Received);
        }

        void Received(byte[] data)
        {
            pending.AddRange(data);
            while (true)
            {
                int start = pending.IndexOf(0x7E);
                if (start < 0) { pending.Clear(); return; }
                pending.RemoveRange(0, start);
                if (pending.Count < 3) return;
                int length = (pending[1] << 8) | pending[2];
                if (pending.Count < length + 4) return;
                byte[] frame = pending.GetRange(3, length).ToArray();
                byte sum = pending[length + 3];
                foreach (byte b in frame) sum += b;
                pending.RemoveRange(0, length + 4);
                if (sum == 0xFF && length > 1) Handle(frame);
            }
        }

        void Handle(byte[] frame)
        {
            byte id = frame[1];
            if (frame[0] == 0x08 && frame.Length == 4 && frame[2] == 'N' && frame[3] == 'D')
            {
                foreach (Node node in Nodes)
                {
                    List<byte> answer = new List<byte> { 0x88, id, (byte)'N', (byte)'D', 0, (byte)(node.MY >> 8), (byte)node.MY };
                    for (int i = 0; i < 8; i++) answer.Add((byte)(node.Address >> (56 - 8 * i)));
                    answer.Add(40);                                     //DB: signal strength of the last hop
                    answer.AddRange(Encoding.ASCII.GetBytes(node.NodeIdentifier));
                    answer.Add(0);
                    Send(answer.ToArray());
                }
                Send(new byte[] { 0x88, id, (byte)'N', (byte)'D', 0 });
            }
            else if (frame[0] == 0x00 && frame.Length >= 11)
            {
                ulong address = 0;
                for (int i = 2; i < 10; i++) address = (address << 8) | frame[i];
                Node node = Nodes.Find(n => n.Address == address);
                if (node == null)
                {
                    // A destination that matches no listed node gets status 1 here, even the
                    // 64-bit broadcast address, which a real XBee would deliver to every node in
                    // reach.
                    Send(new byte[] { 0x89, id, 1 });                   //No ack from the destination
                    return;
                }
                // This status frame is sent whatever the frame ID; a real XBee sends no transmit
                // status when the frame ID is 0.
                Send(new byte[] { 0x89, id, 0 });
                foreach (byte[] reply in node.Controller.Receive(frame[11..]))
                {
                    List<byte> rx = new List<byte> { 0x80 };
                    rx.AddRange(frame[2..10]);
                    rx.Add(40);                                         //RSSI
                    rx.Add(0);                                          //Options
                    rx.AddRange(reply);
                    Send(rx.ToArray());
                }
            }
        }

        void Send(byte[] frameData)
        {
            byte[] frame = new byte[frameData.Length + 4];
            byte sum = 0;
            frame[0] = 0x7E;
            frame[1] = (byte)(frameData.Length >> 8);
            frame[2] = (byte)frameData.Length;
            frameData.CopyTo(frame, 3);
            foreach (byte b in frameData) sum += b;
            frame[frame.Length - 1] = (byte)(0xFF - sum);
            line.Write(frame);
        }

        public void Dispose()
        {
            line.Dispose();
        }
    }
}
