// Part of the stand-in for the SCip controller (see Program.cs): its network module. TCP on
// 127.0.0.1; the application commands, each reply in one write, and the Wi-Fi text.
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace ScipDevice
{
    public class NetworkModule : IDisposable
    {
        public readonly Controller Controller;
        readonly TcpListener listener;

        /// <summary>
        /// The port it listens on; given 0, any free one
        /// </summary>
        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public NetworkModule(Controller controller, int port)
        {
            Controller = controller;
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (SocketException) { }                                 //Stopped
            catch (ObjectDisposedException) { }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                byte[] buffer = new byte[1024];
                try
                {
                    int count;
                    while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                        foreach (byte[] reply in Controller.Receive(buffer[..count])) stream.Write(reply, 0, reply.Length);
                }
                catch (System.IO.IOException) { }
            }
        }

        public void Dispose()
        {
            listener.Stop();
        }
    }
}
