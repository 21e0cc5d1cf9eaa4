// The SCip library from a caller's side:
//   encrypt IN.mot OUT.emot           encrypts a firmware file
//   PORT [wifi NAME WORD]             commands to a controller; PORT is a serial path or host:port
//   PORT xbee                         commands to each controller an XBee radio finds
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Net;
using SCipStandard;
using XbeeStandard;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: ScipExample encrypt IN.mot OUT.emot | PORT [wifi NAME WORD] | PORT xbee");
            return 2;
        }
        if (args[0] == "encrypt")
        {
            Console.WriteLine("Encrypt: " + new core.Secure().EncryptData(args[1], args[2]));
            return 0;
        }

        IPEndPoint endPoint;
        bool network = IPEndPoint.TryParse(args[0], out endPoint) && endPoint.Port != 0;
        // SCipMain takes a SerialPort even on the network link, so one is built there under a
        // placeholder name and never opened.
        SerialPort port = new SerialPort(network ? "unused" : args[0], 9600) { ReadTimeout = 1000 };
        SCipMain scip = new SCipMain(port);
        // Each link is set up here and released at the end in the same branch: setNetworkComm
        // pairs with clearNetworkComm, Open with Close.
        if (network)
            scip.setNetworkComm(endPoint);
        else
            port.Open();

        if (args.Length > 1 && args[1] == "xbee")
        {
            List<XbeeNode> nodes = new List<XbeeNode>();
            Console.WriteLine("Discover: " + scip.DiscoverControllers(ref nodes));
            foreach (XbeeNode node in nodes)
            {
                byte[] info;
                Console.WriteLine("{0} {1:X16} handshake: {2}", node.NodeIdentifier, node.Address, scip.Handshake(node));
                Console.WriteLine("{0} info: {1} {2}", node.NodeIdentifier, scip.GetInfo(out info, node), Show(info));
            }
        }
        else
        {
            byte[] info;
            ArrayList parameters;
            int[] graph, limits;
            Console.WriteLine("Handshake: " + scip.Handshake());
            Console.WriteLine("Info (firmware, SCip, device type): {0} {1}", scip.GetInfo(out info), Show(info));
            Console.WriteLine("Parameters: " + scip.ReadAllParameters(out parameters));
            // The list index doubles as the parameter number, so entry i is named by the
            // Parameters enum value i.
            for (int i = 0; parameters != null && i < parameters.Count; i++)
            {
                byte[] value = (byte[])parameters[i];                      //High byte first
                // Bytes 0x03 0x20 give (3 << 8) | 32 = 800.
                Console.WriteLine("  {0}: {1}", (ConnectedDevice.Parameters)i, (value[0] << 8) | value[1]);
            }
            // Only the first eight graph values and the first four limit values are shown; a null
            // array stays null through ?[..] and Show prints it as an empty string.
            Console.WriteLine("Graph data: {0} {1}", scip.GetGraphData(out graph), Show(graph?[..8]));
            Console.WriteLine("Limit settings (reading, head, tail, full): {0} {1}", scip.GetLimitSettings(out limits), Show(limits?[..4]));
            // The Wi-Fi name and word are sent only when both follow "wifi" on the command line.
            if (args.Length > 3 && args[1] == "wifi")
                Console.WriteLine("Wi-Fi sent: " + scip.setSSIDandPassword(args[2], args[3]));
        }

        if (network)
            scip.clearNetworkComm();
        else
            port.Close();
        return 0;
    }

    static string Show<T>(T[] values)
    {
        return values == null ? "" : string.Join(" ", values);
    }
}
