/*
 * Runs SCipMain commands against a Controller behind a pseudo-terminal serial line. xUnit creates
 * a new instance for each test, so each test gets its own device and port, released in Dispose.
 */
using System;
using System.Collections;
using System.IO.Ports;
using SCipStandard;
using ScipDevice;
using Xunit;

namespace Tests
{
    public class SerialTests : IDisposable
    {
        readonly SerialDevice device = new SerialDevice(new Controller(5, 9));
        readonly SerialPort port;
        readonly SCipMain main;

        public SerialTests()
        {
            port = new SerialPort(device.PortName, 9600) { ReadTimeout = 1000 };
            port.Open();
            main = new SCipMain(port);
        }

        public void Dispose()
        {
            port.Close();
            device.Dispose();
        }

        [Fact]
        public void CommandsOnASerialLine()
        {
            Assert.Equal(Responce.ACK, main.Handshake());

            byte[] info;
            Assert.Equal(Responce.ACK, main.GetInfo(out info));
            // Controller(5, 9) reports 5, 1, 9.
            Assert.Equal(new byte[] { 5, 1, 9 }, info);

            byte[] value;
            Assert.Equal(Responce.ACK, main.SetParameter(ConnectedDevice.Parameters.TAIL_LIMIT, 0x1234));
            Assert.Equal(Responce.ACK, main.GetParameter(ConnectedDevice.Parameters.TAIL_LIMIT, out value));
            Assert.Equal(new byte[] { 0x12, 0x34 }, value);
            Assert.Equal(Responce.ACK, main.SetParameterViaIndex((byte)ConnectedDevice.Parameters.BASELINE, 0x0102));
            Assert.Equal(Responce.ACK, main.GetParameterViaIndex((byte)ConnectedDevice.Parameters.BASELINE, out value));
            Assert.Equal(new byte[] { 0x01, 0x02 }, value);

            ArrayList bank;
            Assert.Equal(Responce.ACK, main.ReadAllParameters(out bank));
            Assert.Equal(ConnectedDevice.parameterCount, bank.Count);
            // bank[1] holds TAIL_LIMIT's value, so TAIL_LIMIT sits at index 1 of the bank.
            Assert.Equal(new byte[] { 0x12, 0x34 }, bank[1]);

            int[] graph;
            Assert.Equal(Responce.ACK, main.GetGraphData(out graph));
            Assert.Equal(8, graph.Length);
            Assert.Equal(0x0102, graph[0]);
            // Eight points start at BASELINE and rise 16 per index: 0x0102 + 112 = 0x0172.
            Assert.Equal(0x0102 + 16 * 7, graph[7]);

            int[] limits;
            Assert.Equal(Responce.ACK, main.GetLimitSettings(out limits));
            // The order is BASELINE, 800, TAIL_LIMIT, 950, where 800 and 950 are limits this test
            // never sets.
            Assert.Equal(new[] { 0x0102, 800, 0x1234, 950 }, limits[0..4]);

            Assert.Equal(Responce.ACK, main.SetBaudRate(57600));
            // 57600 is stored as code 3.
            Assert.Equal(3, device.Controller.BaudCode);
            Assert.Equal(Responce.ERROR, main.SetBaudRate(14400));
            // 14400 is refused, and no unread reply bytes are left to upset the handshake that
            // follows.
            Assert.Equal(0, port.BytesToRead);
            Assert.Equal(Responce.ACK, main.Handshake());
        }
    }
}
