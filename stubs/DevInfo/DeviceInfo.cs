// Replacement for the DevInfo.DeviceInfo serial-port lister, a Windows library that no registry
// serves. It lists the ports that SerialPort.GetPortNames() gives; the friendly names stand in the
// same order as the port names. Compiled into WpfApplication3.
using System.IO.Ports;

namespace DevInfo
{
    public static class DeviceInfo
    {
        /// <summary>
        /// The serial port names, e.g. COM3
        /// </summary>
        public static string[] ParsePorts()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// A name for each port to show the user, in the order of ParsePorts
        /// </summary>
        public static string[] ParseFriendlyPorts()
        {
            string[] ports = ParsePorts();
            for (int i = 0; i < ports.Length; i++)
                ports[i] = "Serial Port (" + ports[i] + ")";
            return ports;
        }
    }
}
