using System.Collections;
using System.IO.Ports;
using System.Net;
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
            using (NetworkModule module = new NetworkModule(new Controller(6, 2), 0))
            {
                SCipMain main = new SCipMain(new SerialPort());
                Assert.False(main.setSSIDandPassword("Plant", "secret"));

                main.setNetworkComm(new IPEndPoint(IPAddress.Loopback, module.Port));
                Assert.True(main.isNetworkConnected);
                Assert.Equal(Responce.ACK, main.Handshake());
                byte[] info;
                Assert.Equal(Responce.ACK, main.GetInfo(out info));
                Assert.Equal(new byte[] { 6, 1, 2 }, info);
                byte[] value;
                Assert.Equal(Responce.ACK, main.SetParameter(ConnectedDevice.Parameters.FULL_LIMIT, 1000));
                Assert.Equal(Responce.ACK, main.GetParameterViaIndex((byte)ConnectedDevice.Parameters.FULL_LIMIT, out value));
                Assert.Equal(new byte[] { 0x03, 0xE8 }, value);
                ArrayList bank;
                Assert.Equal(Responce.ACK, main.ReadAllParameters(out bank));
                Assert.Equal(ConnectedDevice.parameterCount, bank.Count);
                int[] graph, limits;
                Assert.Equal(Responce.ACK, main.GetGraphData(out graph));
                Assert.Equal(300 + 16, graph[1]);
                Assert.Equal(Responce.ACK, main.GetLimitSettings(out limits));
                Assert.Equal(1000, limits[3]);

                Assert.True(main.setSSIDandPassword("Plant", "secret"));
                Assert.Equal(Responce.ACK, main.Handshake());          //Its reply comes after the text was read
                Assert.Equal("Plant", module.Controller.Ssid);
                Assert.Equal("secret", module.Controller.Password);

                main.clearNetworkComm();
                Assert.False(main.isNetworkConnected);
            }
        }
    }
}
