// Stand-in for the SCip controller, a device that is not rebuilt here. It answers the SCip
// application commands on a serial line (a pseudo-terminal), through an XBee radio, or through its
// network module on TCP, as shared/DESIGN.md lays them out.
//   app         a controller on a serial line; prints the path to open
//   xbee        an XBee radio with two controller nodes; prints the path to open
//   tcp PORT    the network module on 127.0.0.1:PORT (0: any free port); prints the port
//   boot [rev]  a controller in boot mode on a serial line, boot revision rev (default 1.2.0);
//               prints the path to open and a line for each flash write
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
                case "boot":
                    SerialDevice boot = new SerialDevice(new BootController(args.Length > 1 ? args[1] : "1.2.0", 0x01, 0x12, "TANK MONITOR"));
                    Console.WriteLine(boot.PortName);
                    device = boot;
                    break;
                default:
                    Console.Error.WriteLine("usage: ScipDevice app | xbee | tcp PORT | boot [rev]");
                    return 2;
            }
            using (device)
                Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
