/*
 * Runs SCipMain over TCP rather than its unopened serial port: setNetworkComm points it at an
 * endpoint and clearNetworkComm ends that. The first test talks to a NetworkModule that wraps a
 * Controller. The second plays the peer itself with a TcpListener, so it controls how the reply
 * bytes arrive.
 */
using System.Collections;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using SCipStandard;
using ScipDevice;
using Xunit;

namespace Tests
{
    public class NetworkTests
    {
        [Fact]
        public void CommandsOverTheNetwork()
        {
            // Port 0 lets the system choose a free port, which is read back from module.Port.
            using (NetworkModule module = new NetworkModule(new Controller(6, 2), 0))
            {
                SCipMain main = new SCipMain(new SerialPort());
                // This is refused while no network connection is set.
                Assert.False(main.setSSIDandPassword("Plant", "secret"));

                main.setNetworkComm(new IPEndPoint(IPAddress.Loopback, module.Port));
                Assert.True(main.isNetworkConnected);
                Assert.Equal(Responce.ACK, main.Handshake());
                byte[] info;
                Assert.Equal(Responce.ACK, main.GetInfo(out info));
                // Controller(6, 2) reports 6, 1, 2, the same pattern SerialTests shows with 5 and
                // 9.
                Assert.Equal(new byte[] { 6, 1, 2 }, info);
                byte[] value;
                Assert.Equal(Responce.ACK, main.SetParameter(ConnectedDevice.Parameters.FULL_LIMIT, 1000));
                Assert.Equal(Responce.ACK, main.GetParameterViaIndex((byte)ConnectedDevice.Parameters.FULL_LIMIT, out value));
                // 1000 comes back high byte first, as 0x03E8.
                Assert.Equal(new byte[] { 0x03, 0xE8 }, value);
                ArrayList bank;
                Assert.Equal(Responce.ACK, main.ReadAllParameters(out bank));
                Assert.Equal(ConnectedDevice.parameterCount, bank.Count);
                int[] graph, limits;
                Assert.Equal(Responce.ACK, main.GetGraphData(out graph));
                // Graph points rise by 16 per index, as SerialTests shows, so point 1 is 16 above
                // a baseline of 300.
                Assert.Equal(300 + 16, graph[1]);
                Assert.Equal(Responce.ACK, main.GetLimitSettings(out limits));
                // Index 3 of the limits holds FULL_LIMIT, which was set to 1000 above.
                Assert.Equal(1000, limits[3]);

                Assert.True(main.setSSIDandPassword("Plant", "secret"));
                Assert.Equal(Responce.ACK, main.Handshake());          //Its reply comes after the text was read
                Assert.Equal("Plant", module.Controller.Ssid);
                Assert.Equal("secret", module.Controller.Password);

                main.clearNetworkComm();
                Assert.False(main.isNetworkConnected);
            }
        }

        [Fact]
        public void RepliesSplitAcrossReadsOrFollowedByMoreBytes()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            SCipMain main = new SCipMain(new SerialPort());
            try
            {
                main.setNetworkComm((IPEndPoint)listener.LocalEndpoint);
                using (TcpClient peer = listener.AcceptTcpClient())
                {
                    NetworkStream stream = peer.GetStream();
                    stream.ReadTimeout = 2000;
                    // A framed info reply (0x3A, length, data 6 1 2, checksum 0x06 + 6 + 1 + 2 =
                    // 0x0F), followed by one extra byte, 0x06.
                    byte[] reply = { 0x3A, 0x06, 6, 1, 2, 0x0F, 0x06 }, info = null;

                    // LongRunning gives GetInfo its own thread, because it blocks until the reply
                    // that this test writes below.
                    Task<Responce> split = Task.Factory.StartNew(() => main.GetInfo(out info), TaskCreationOptions.LongRunning);
                    // Consumes the 5-byte request before answering.
                    stream.ReadExactly(new byte[5]);
                    stream.Write(reply, 0, 2);
                    Thread.Sleep(100);                                  //The gap that splits the reply
                    // Bytes 2 to 5 complete the packet; in this case the trailing extra byte is
                    // never sent.
                    stream.Write(reply, 2, 4);
                    Assert.Equal(Responce.ACK, split.Result);
                    Assert.Equal(new byte[] { 6, 1, 2 }, info);

                    Task<Responce> joined = Task.Factory.StartNew(() => main.GetInfo(out info), TaskCreationOptions.LongRunning);
                    stream.ReadExactly(new byte[5]);
                    // The whole reply, extra byte included, goes out in one write, and GetInfo
                    // must still return just the packet's data.
                    stream.Write(reply, 0, reply.Length);
                    Assert.Equal(Responce.ACK, joined.Result);
                    Assert.Equal(new byte[] { 6, 1, 2 }, info);
                }
            }
            finally
            {
                main.clearNetworkComm();
                listener.Stop();
            }
        }
    }
}
