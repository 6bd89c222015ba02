/// <summary>
/// Computes a table-driven 16-bit CRC, most significant bit first, starting from 0 with no final
/// inversion; the shared table is built once per process.
/// </summary>
internal class Crc16
{
	private static ushort[] table;

	static Crc16()
	{
		ushort[] entries = new ushort[256];

		for (int index = 0; index < 256; index++)
		{
			int remainder = index << 8, value = 0;
			for (int bit = 0; bit < 8; bit++)
			{
				var carry = ((value ^ remainder) & 32768) != 0;
				value <<= 1;
				remainder <<= 1;
				if (!carry)
				{
					continue;
				}

				value ^= 4129;
			}

			entries[index] = (ushort)value;
		}

		table = entries;
	}

	public Crc16() => Reset();

	public ushort Crc { get; set; }

	public void Update(byte value) => Crc = (ushort)(Crc << 8 ^ table[Crc >> 8 ^ value]);

	public void UpdateRange(byte[] buffer, int offset, int count)
	{
		for (int i = 0; i < count; i++)
		{
			// Offset advances once per byte and is not bounds-checked; a count of 0 or less leaves
			// Crc unchanged.
			Crc = (ushort)(Crc << 8 ^ table[Crc >> 8 ^ buffer[offset++]]);
		}
	}

	public void Reset() => Crc = 0;
}
