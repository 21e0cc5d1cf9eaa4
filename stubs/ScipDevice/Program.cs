// Stand-in for the SCip controller, a device that is not rebuilt here. It answers the SCip
// application commands on a serial line (a pseudo-terminal), through an XBee radio, or through its
// network module on TCP, as shared/DESIGN.md lays them out.
//   app         a controller on a serial line; prints the path to open
//   xbee        an XBee radio with two controller nodes; prints the path to open
//   tcp PORT    the network module on 127.0.0.1:PORT (0: any free port); prints the port
// It runs until stopped.
using System;
using System.Threading;

namespace ScipDevice
{
    class Program
    {
        static int Main(string[] args)
        {
            string mode = args.Length > 0 ? args[0] : "";
            IDisposable device;
            switch (mode)
            {
                case "app":
                    SerialDevice serial = new SerialDevice(new Controller());
                    Console.WriteLine(serial.PortName);
                    device = serial;
                    break;
                case "xbee":
                    XbeeRadio radio = new XbeeRadio();
                    Console.WriteLine(radio.PortName);
                    device = radio;
                    break;
                case "tcp":
                    NetworkModule network = new NetworkModule(new Controller(), args.Length > 1 ? int.Parse(args[1]) : 0);
                    Console.WriteLine(network.Port);
                    device = network;
                    break;
                default:
                    Console.Error.WriteLine("usage: ScipDevice app | xbee | tcp PORT");
                    return 2;
            }
            using (device)
                Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
