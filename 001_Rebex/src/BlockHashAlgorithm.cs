using System;

/// <summary>
/// Shared streaming core of the SHA-2 hashes: buffers input into blocks of BlockSize bytes and pads
/// the last one with 0x80, zeros and the message length in bits as a big-endian number of
/// LengthFieldSize bytes.
/// </summary>
internal abstract class BlockHashAlgorithm : IHashAlgorithm, IDisposable
{
	private byte[] _buffer;
	private int _bufferLength;
	private long _totalLength;

	public abstract int HashSize { get; }

	protected abstract int BlockSize { get; }

	protected abstract int LengthFieldSize { get; }

	protected abstract void ProcessBlock(byte[] data, int offset);

	/// <summary>Gives the hash from the state once the padded last block is processed.</summary>
	protected abstract byte[] CompleteHash();

	/// <summary>Starts a new digest; subclasses reset their state words after calling this.</summary>
	public virtual void InitializeState()
	{
		if (_buffer == null)
			_buffer = new byte[BlockSize];
		_bufferLength = 0;
		_totalLength = 0;
	}

	public void Reset() => InitializeState();

	public void Update(byte[] buffer, int offset, int count)
	{
		_totalLength += count;
		if (_bufferLength > 0)
		{
			int take = Math.Min(count, BlockSize - _bufferLength);
			Buffer.BlockCopy(buffer, offset, _buffer, _bufferLength, take);
			_bufferLength += take;
			offset += take;
			count -= take;
			if (_bufferLength < BlockSize)
				return;
			ProcessBlock(_buffer, 0);
			_bufferLength = 0;
		}

		while (count >= BlockSize)
		{
			ProcessBlock(buffer, offset);
			offset += BlockSize;
			count -= BlockSize;
		}

		Buffer.BlockCopy(buffer, offset, _buffer, 0, count);
		_bufferLength = count;
	}

	public byte[] ComputeHash()
	{
		long bitLength = _totalLength * 8;
		var padding = new byte[(_bufferLength + 1 + LengthFieldSize <= BlockSize ? BlockSize : 2 * BlockSize) - _bufferLength];
		padding[0] = 0x80;
		for (int i = 0; i < 8; i++)
			padding[padding.Length - 1 - i] = (byte)(bitLength >> (8 * i));
		long total = _totalLength;
		Update(padding, 0, padding.Length);
		_totalLength = total;

		var hash = CompleteHash();
		InitializeState();
		return hash;
	}

	public void Dispose()
	{
	}
}
