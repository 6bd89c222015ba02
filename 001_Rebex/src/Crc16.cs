/// <summary>
/// Computes a 16-bit CRC, most significant bit first, from a 256-entry table built once per
/// process. The running value starts at zero and can be read or set to resume a computation.
/// </summary>
internal class Crc16
{
	private static ushort[] table;

	private ushort crc;

	public ushort Crc
	{
		get
		{
			return crc;
		}
		set
		{
			crc = value;
		}
	}

	static Crc16()
	{
		ushort[] array = new ushort[256];
		table = array;
		for (int i = 0; i < 256; i++)
		{
			int num = 0;
			int num2 = i << 8;
			for (int j = 0; j < 8; j++)
			{
				if (((num ^ num2) & 32768) != 0)
				{
					num = (num << 1) ^ 4129;
				}
				else
				{
					num <<= 1;
				}
				num2 <<= 1;
			}
			array[i] = (ushort)num;
		}
	}

	public Crc16()
	{
		Reset();
	}

	public void Reset()
	{
		crc = 0;
	}

	public void Update(byte value)
	{
		// The left shift is cut back to 16 bits, and the top byte of crc XOR the input byte picks
		// a table entry in 0..255.
		crc = (ushort)(((int)crc << 8) ^ table[((int)crc >> 8) ^ value]);
	}

	public void UpdateRange(byte[] buffer, int offset, int count)
	{
		for (int num = 0; num < count; num = checked(num + 1))
		{
			crc = (ushort)(((int)crc << 8) ^ table[((int)crc >> 8) ^ buffer[offset++]]);
		}
	}
}
