using System;
using System.IO;
using System.Text;

/// <summary>
/// GZip compressor (RFC 1952): a member header with optional file name, time and comment,
/// Deflate data, and the CRC-32 and length trailer.
/// </summary>
internal class DeflateEncoder : IDeflateWorker
{
	private readonly Crc32 crc = new Crc32();
	private long length;
	private bool headerWritten;

	public DeflateEncoder(int level) : base(false, level, 49152, 9, null)
	{
	}

	public string FileName { get; set; }

	public DateTime? ModifiedTime { get; set; }

	public string Comment { get; set; }

	public override void Reset()
	{
		base.Reset();
		crc.Reset();
		length = 0;
		headerWritten = false;
	}

	/// <summary>
	/// Writes the member header to the given stream; otherwise it goes ahead of the first output.
	/// </summary>
	public void WriteHeader(Stream stream)
	{
		byte[] header = BuildHeader();
		stream.Write(header, 0, header.Length);
		headerWritten = true;
	}

	protected override void OnInput(byte[] buffer, int offset, int count)
	{
		if (!headerWritten)
			WriteHeader(Output);
		crc.Update(buffer, offset, count);
		length += count;
	}

	protected override void OnFinish()
	{
		uint sum = (uint)crc.Checksum;
		uint size = (uint)length;
		byte[] trailer = { (byte)sum, (byte)(sum >> 8), (byte)(sum >> 16), (byte)(sum >> 24), (byte)size, (byte)(size >> 8), (byte)(size >> 16), (byte)(size >> 24) };
		Output.Write(trailer, 0, trailer.Length);
	}

	private byte[] BuildHeader()
	{
		var header = new MemoryStream();
		Encoding latin1 = Encoding.Latin1;
		byte flags = 0;
		if (FileName != null)
			flags |= 8;
		if (Comment != null)
			flags |= 16;
		uint time = ModifiedTime.HasValue ? (uint)Math.Max(0, new DateTimeOffset(ModifiedTime.Value.ToUniversalTime()).ToUnixTimeSeconds()) : 0;
		header.Write(new byte[] { 0x1f, 0x8b, 8, flags, (byte)time, (byte)(time >> 8), (byte)(time >> 16), (byte)(time >> 24), 0, 255 }, 0, 10);
		if (FileName != null)
		{
			byte[] name = latin1.GetBytes(FileName);
			header.Write(name, 0, name.Length);
			header.WriteByte(0);
		}
		if (Comment != null)
		{
			byte[] comment = latin1.GetBytes(Comment);
			header.Write(comment, 0, comment.Length);
			header.WriteByte(0);
		}
		return header.ToArray();
	}
}
