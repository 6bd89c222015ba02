using System.IO;
using System.Linq;
using Xunit;

namespace Pritemex.Tests.Foundation
{
	/// <summary>
	/// BufferStream moving its data into a ChunkedMemoryStream past 64 KiB and back.
	/// </summary>
	public class ChunkedStreamTests
	{
		[Fact]
		public void BufferStreamKeepsItsBytesAcrossChunksAndBothSwitches()
		{
			byte[] data = Enumerable.Range(0, 200000).Select(i => (byte)(i * 7 + i / 256)).ToArray();
			var stream = new BufferStream();
			stream.Write(data, 0, 1000);
			stream.Write(data, 1000, data.Length - 1000);

			Assert.Equal(4 * 65536, stream.Capacity);
			Assert.Equal(data, stream.ToArray());
			Assert.Equal(data[131073], stream.GetByte(131073));
			stream.Position = 65530;
			byte[] across = new byte[20];
			Assert.Equal(20, stream.Read(across, 0, 20));
			Assert.Equal(data.Skip(65530).Take(20), across);

			stream.SetLength(1000);
			var copy = new MemoryStream();
			stream.WriteTo(copy);
			Assert.Equal(data.Take(1000), copy.ToArray());
			Assert.True(stream.Capacity < 65536);
		}

		[Fact]
		public void SmallWriteAtTheStartOfALargeBufferStreamKeepsTheRest()
		{
			byte[] data = Enumerable.Range(0, 100000).Select(i => (byte)i).ToArray();
			var stream = new BufferStream();
			stream.Write(data, 0, data.Length);

			stream.Position = 0;
			stream.Write(new byte[] { 9, 9, 9 }, 0, 3);

			Assert.Equal(data.Length, stream.Length);
			Assert.Equal(data.Skip(3), stream.ToArray().Skip(3));
		}

		[Fact]
		public void WriteAfterTruncatingAChunkedStreamAppends()
		{
			var stream = new ChunkedMemoryStream();
			stream.Write(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10 }, 0, 10);

			stream.SetLength(5);
			stream.Write(new byte[] { 42 }, 0, 1);

			Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 42 }, stream.ToArray());
		}
	}
}
