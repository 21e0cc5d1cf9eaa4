/*
 * Checks SCipPacketBuilder framing in both directions. Each checksum here is the low byte of the
 * length byte plus the data: 0x05 + 0x01 + 0x20 + 0x03 = 0x29, and 0x05 + 0x12 + 0x34 = 0x4B.
 */
using SCipDrivers;
using Xunit;

namespace Tests
{
    public class PacketBuilderTests
    {
        [Fact]
        public void BuildPacketFramesTheEntries()
        {
            SCipPacketBuilder comm = new SCipPacketBuilder();
            comm.AddCommand(0x120);
            comm.Add(3);
            Assert.Equal(new byte[] { 0x3A, 0x05, 0x01, 0x20, 0x03, 0x29 }, comm.buildPacket());
        }

        [Fact]
        public void ProcessScipPacket()
        {
            SCipPacketBuilder comm = new SCipPacketBuilder();
            byte[] data;
            // The leading 0x00 and the trailing 0xFF around the packet are skipped.
            Assert.True(comm.ProcessScipPacket(out data, new byte[] { 0x00, 0x3A, 0x05, 0x12, 0x34, 0x4B, 0xFF }));
            Assert.Equal(new byte[] { 0x12, 0x34 }, data);
            Assert.True(comm.ProcessScipPacket(out data, new byte[] { 0x15 }));
            Assert.Equal(new byte[] { 0x15 }, data);
            // The checksum is one too high, so nothing is returned.
            Assert.False(comm.ProcessScipPacket(out data, new byte[] { 0x3A, 0x05, 0x12, 0x34, 0x4C }));
            Assert.Null(data);
            // The packet is cut off before its checksum.
            Assert.False(comm.ProcessScipPacket(out data, new byte[] { 0x3A, 0x05, 0x12 }));
            Assert.Null(data);
        }
    }
}
