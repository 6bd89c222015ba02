using System;
using System.IO;
using System.Text;

/// <summary>
/// GZip decompressor (RFC 1952): reads the member header (file name, time, comment), inflates the
/// Deflate data a byte at a time so that none of the trailer is taken, and checks the CRC-32 and
/// length of the trailer.
/// </summary>
internal class GzipInflater : DeflaterWithHeader
{
	private readonly Crc32 crc = new Crc32();
	private long length;
	private bool headerRead;
	private bool started;
	private bool dataEnded;

	public GzipInflater() : base(false, null)
	{
		Input.MaxRead = 1;
	}

	public string FileName { get; private set; }

	public DateTime? ModifiedTime { get; private set; }

	public string Comment { get; private set; }

	/// <summary>
	/// True until data of the member has been read, and again once the member has ended.
	/// </summary>
	public bool IsAtHeader
	{
		get { return !started || state == CompressorState.FinishPending; }
	}

	public override int Process(byte[] buffer, int offset, int count)
	{
		if (state != CompressorState.Error2)
			throw new InvalidOperationException("Process method can be called only when State is CompressorState.MoreOutput.");
		if (!headerRead && !TryReadHeader())
		{
			// The header is not complete yet.
			state = CompressorState.NewInput;
			return 0;
		}
		started = true;
		if (!dataEnded)
		{
			int n = base.Process(buffer, offset, count);
			crc.Update(buffer, offset, n);
			length += n;
			if (state != CompressorState.FinishPending)
				return n;
			dataEnded = true;
			state = CompressorState.Error2;
			if (n > 0)
				return n;
		}

		if (Input.Available < 8)
		{
			state = CompressorState.NewInput;
			return 0;
		}
		uint sum = (uint)(Input[0] | (Input[1] << 8) | (Input[2] << 16) | (Input[3] << 24));
		uint size = (uint)(Input[4] | (Input[5] << 8) | (Input[6] << 16) | (Input[7] << 24));
		Input.Skip(8);
		if (sum != (uint)crc.Checksum || size != (uint)length)
			throw new InvalidDataException("CRC check failed.");
		state = CompressorState.FinishPending;
		return 0;
	}

	/// <summary>
	/// Reads the member header from the stream, using the buffer for the bytes read. Returns false
	/// if the stream has ended before a header.
	/// </summary>
	public bool ReadHeader(Stream stream, byte[] buffer)
	{
		if (state == CompressorState.FinishPending)
		{
			// The next member.
			Restart();
			crc.Reset();
			length = 0;
			headerRead = false;
			started = false;
			dataEnded = false;
			if (Input.Available > 0)
				state = CompressorState.Error2;
		}
		while (!TryReadHeader())
		{
			int n = stream.Read(buffer, 0, buffer.Length);
			if (n <= 0)
			{
				if (Input.Available == 0)
					return false;
				throw new InvalidDataException("Data does not end properly.");
			}
			Input.Append(buffer, 0, n);
			state = CompressorState.Error2;
		}
		return true;
	}

	private bool TryReadHeader()
	{
		if (headerRead)
			return true;
		InputQueue input = Input;
		if (input.Available < 10)
			return false;
		if (input[0] != 0x1f || input[1] != 0x8b || input[2] != 8)
			throw new InvalidDataException("Invalid GZip header.");
		int flags = input[3];
		int pos = 10;
		if ((flags & 4) != 0)
		{
			if (input.Available < pos + 2)
				return false;
			pos += 2 + (input[pos] | (input[pos + 1] << 8));
		}
		string name = null;
		if ((flags & 8) != 0 && !ReadString(ref pos, out name))
			return false;
		string comment = null;
		if ((flags & 16) != 0 && !ReadString(ref pos, out comment))
			return false;
		if ((flags & 2) != 0)
			pos += 2;
		if (input.Available < pos)
			return false;

		uint time = (uint)(input[4] | (input[5] << 8) | (input[6] << 16) | (input[7] << 24));
		Input.Skip(pos);
		FileName = name;
		Comment = comment;
		ModifiedTime = time == 0 ? (DateTime?)null : DateTimeOffset.FromUnixTimeSeconds(time).UtcDateTime;
		headerRead = true;
		return true;
	}

	private bool ReadString(ref int pos, out string value)
	{
		InputQueue input = Input;
		int start = pos;
		while (pos < input.Available && input[pos] != 0)
			pos++;
		value = null;
		if (pos >= input.Available)
			return false;
		byte[] bytes = new byte[pos - start];
		for (int i = 0; i < bytes.Length; i++)
			bytes[i] = input[start + i];
		value = Encoding.Latin1.GetString(bytes);
		pos++;
		return true;
	}
}
