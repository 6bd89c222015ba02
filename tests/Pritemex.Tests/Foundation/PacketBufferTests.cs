using System;
using System.IO;
using Xunit;

namespace Pritemex.Tests.Foundation
{
    // The SSH and SFTP packets are framed through BigEndianWriter (RFC 4251 data types); the
    // TLS records are read through BigEndianReader over a Segment of the received bytes.
    public class PacketBufferTests
    {
        [Fact]
        public void IntegersAreWrittenInNetworkByteOrderAndReadBack()
        {
            var writer = new BigEndianWriter();
            writer.WriteByte(0xAB);
            writer.WriteUInt16(0x0102);
            writer.WriteUInt32(0x03040506);
            writer.WriteUInt64(0x0708090A0B0C0D0EUL);
            writer.WriteBool(true);

            Assert.Equal(
                new byte[] { 0xAB, 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0A, 0x0B, 0x0C, 0x0D, 0x0E, 0x01 },
                writer.ToArray());

            var reader = new BigEndianWriter(writer.ToArray());
            Assert.Equal(0xAB, reader.ReadByte());
            Assert.Equal(0x0102, reader.ReadUInt16());
            Assert.Equal(0x03040506u, reader.ReadUInt32());
            Assert.Equal(0x0708090A0B0C0D0EUL, reader.ReadUInt64());
            Assert.True(reader.ReadBool());
            Assert.Equal(reader.Length, reader.Position);
        }

        [Fact]
        public void WindowsKeyBlobFieldsAreLittleEndian()
        {
            // The CNG/CAPI key blobs (DSA, RSA) put their header words low byte first.
            var writer = new BigEndianWriter();
            writer.WriteDWord(0x32425044);
            writer.WriteWord(0x0102);

            Assert.Equal(new byte[] { 0x44, 0x50, 0x42, 0x32, 0x02, 0x01 }, writer.ToArray());
            Assert.Equal(0x32425044, new BigEndianWriter(writer.ToArray()).ReadDWord());
        }

        [Fact]
        public void StringsAndNameListsCarryA32BitLength()
        {
            var writer = new BigEndianWriter();
            writer.WriteString("ssh-rsa");
            writer.WriteStringList(new[] { "aes128-ctr", "aes256-ctr" });
            writer.WriteStringList(new string[0]);

            byte[] data = writer.ToArray();
            Assert.Equal(new byte[] { 0, 0, 0, 7, (byte)'s', (byte)'s', (byte)'h', (byte)'-' }, new Segment<byte>(data, 0, 8).ToArray());

            var reader = new BigEndianWriter(data);
            Assert.Equal("ssh-rsa", reader.ReadString());
            Assert.Equal(new[] { "aes128-ctr", "aes256-ctr" }, reader.ReadStringList());
            Assert.Empty(reader.ReadStringList());
        }

        [Theory]
        [InlineData(new byte[] { 0x80 }, new byte[] { 0, 0, 0, 2, 0x00, 0x80 })]
        [InlineData(new byte[] { 0x00, 0x00, 0x7F }, new byte[] { 0, 0, 0, 1, 0x7F })]
        [InlineData(new byte[] { 0x00, 0x9A }, new byte[] { 0, 0, 0, 2, 0x00, 0x9A })]
        [InlineData(new byte[] { 0x00 }, new byte[] { 0, 0, 0, 0 })]
        public void MpintIsMinimalAndNeverNegative(byte[] magnitude, byte[] expected)
        {
            // RFC 4251 section 5: no needless leading zero, and a zero byte in front of a set high bit.
            var writer = new BigEndianWriter();
            writer.WriteMpint(magnitude);

            Assert.Equal(expected, writer.ToArray());
        }

        [Fact]
        public void KeyExchangePacketFramesMpintStringAndFlag()
        {
            // The packet class of the first commit writes through the writer's short names: its
            // type byte, the exchange value as mpint, the second value as string, then the flag.
            var packet = new GexInitExtendedPacket(new byte[] { 0x80 }, new byte[] { 1, 2 }, null);
            var writer = new BigEndianWriter();
            writer.WritePacket(packet);

            Assert.Equal(
                new byte[] { 32, 0, 0, 0, 2, 0x00, 0x80, 0, 0, 0, 2, 1, 2, 0 },
                writer.ToArray());
        }

        [Fact]
        public void ReadingPastTheDataFails()
        {
            // A length field larger than what is left must not be trusted.
            var reader = new BigEndianWriter(new byte[] { 0, 0, 0, 200, 1, 2 });
            Assert.Throws<EndOfStreamException>(() => reader.ReadString());

            var shortPacket = new BigEndianWriter(new byte[] { 1, 2, 3 });
            Assert.Throws<EndOfStreamException>(() => shortPacket.ReadUInt32());
            Assert.Equal(0, shortPacket.Position);
        }

        [Fact]
        public void PooledPacketComesBackEmpty()
        {
            // SftpSubsystem rents its reply packets and disposes them after the send.
            var pool = new BufferPool(64, 2);
            BigEndianWriter packet = pool.Rent();
            packet.Length = 0;
            packet.WriteInt32(5);
            packet.Dispose();

            BigEndianWriter again = pool.Rent();
            Assert.Same(packet, again);
            Assert.Equal(0, again.Length);
            Assert.Equal(0, again.Position);
        }

        [Fact]
        public void SegmentSlicesAreRelativeAndBounded()
        {
            var segment = new Segment<byte>(new byte[] { 0, 1, 2, 3, 4, 5 }, 1, 4);

            Segment<byte> slice = segment.Slice(1, 2);
            Assert.Equal(new byte[] { 2, 3 }, slice.ToArray());
            Assert.Equal(2, slice.Offset);
            Assert.Equal(new byte[] { 4 }, segment.Slice(3).ToArray());
            Assert.Throws<ArgumentOutOfRangeException>(() => segment.Slice(3, 2));
            Assert.Throws<ArgumentOutOfRangeException>(() => segment[4]);
            Assert.True(default(Segment<byte>).IsEmpty);
        }

        [Fact]
        public void ReaderOverASegmentSeesOnlyThatSegment()
        {
            // A TLS alert body is the two bytes after the 5-byte record header.
            byte[] record = { 21, 3, 3, 0, 2, 2, 40 };
            var reader = new BigEndianReader(new Segment<byte>(record, 5, 2));

            Assert.Equal(2, reader.DataLength);
            Assert.Equal(2, reader.ReadByte());
            Assert.Equal(40, reader.ReadByte());
            Assert.Throws<EndOfStreamException>(() => reader.ReadByte());
        }
    }
}
