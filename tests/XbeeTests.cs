/*
 * Sends SCipMain commands through an XbeeRadio whose two nodes are controllers, choosing the
 * target node with an XbeeNode argument. The second test uses an address the radio does not know.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using SCipStandard;
using ScipDevice;
using XbeeStandard;
using Xunit;

namespace Tests
{
    public class XbeeTests : IDisposable
    {
        readonly XbeeRadio radio = new XbeeRadio();
        readonly SerialPort port;
        readonly SCipMain main;

        public XbeeTests()
        {
            port = new SerialPort(radio.PortName, 9600) { ReadTimeout = 1000 };
            port.Open();
            main = new SCipMain(port);
        }

        public void Dispose()
        {
            port.Close();
            radio.Dispose();
        }

        [Fact]
        public void CommandsToDiscoveredNodes()
        {
            // The list is pre-filled so the test can show that discovery replaces its contents and
            // the old entry is gone.
            List<XbeeNode> nodes = new List<XbeeNode> { new XbeeNode(1, "old") };
            Assert.Equal(Responce.ACK, main.DiscoverControllers(ref nodes));
            Assert.Equal(new[] { "TANK1", "TANK2" }, nodes.ConvertAll(n => n.NodeIdentifier));
            Assert.Equal(radio.Nodes[1].Address, nodes[1].Address);

            XbeeNode second = nodes[1];
            Assert.Equal(Responce.ACK, main.Handshake(second));
            byte[] info;
            Assert.Equal(Responce.ACK, main.GetInfo(out info, second));
            // Node TANK2 holds Controller(4, 8), which reports 4, 1, 8.
            Assert.Equal(new byte[] { 4, 1, 8 }, info);
            Assert.Equal(Responce.ACK, main.SetParameterViaIndex(0, 0x0A0B, second));
            byte[] value;
            Assert.Equal(Responce.ACK, main.GetParameterViaIndex(0, out value, second));
            Assert.Equal(new byte[] { 0x0A, 0x0B }, value);
            // Parameter 0 of the first node is still 800, so the set reached only the addressed
            // node.
            Assert.Equal(800, radio.Nodes[0].Controller.Parameters[0]);
            ArrayList bank;
            Assert.Equal(Responce.ACK, main.ReadAllParameters(out bank, second));
            Assert.Equal(ConnectedDevice.parameterCount, bank.Count);
            Assert.Equal(Responce.ACK, main.ThrowFakeError(0x21, second));
            // ThrowFakeError records the code on that node, and ClearFakeError removes it again.
            Assert.Equal(new byte[] { 0x21 }, radio.Nodes[1].Controller.FakeErrors);
            Assert.Equal(Responce.ACK, main.ClearFakeError(0x21, second));
            Assert.Empty(radio.Nodes[1].Controller.FakeErrors);
        }

        [Fact]
        public void ANodeThatDoesNotAnswer()
        {
            XbeeNode gone = new XbeeNode(0x0013A200DEADBEEF, "GONE");
            byte[] data;
            ArrayList bank;
            // The radio answers a transmit to an unknown address with status 1; calls that send a
            // value end in ERROR, while reads end in NAK with null data.
            Assert.Equal(Responce.ERROR, main.Handshake(gone));
            Assert.Equal(Responce.NAK, main.GetInfo(out data, gone));
            Assert.Null(data);
            Assert.Equal(Responce.NAK, main.GetParameterViaIndex(0, out data, gone));
            Assert.Equal(Responce.ERROR, main.SetParameterViaIndex(0, 1, gone));
            Assert.Equal(Responce.NAK, main.ReadAllParameters(out bank, gone));
            Assert.Equal(Responce.ERROR, main.ThrowFakeError(1, gone));
            Assert.Equal(Responce.ERROR, main.ClearFakeError(1, gone));
        }
    }
}
