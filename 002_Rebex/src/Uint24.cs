using System;
using System.Runtime.InteropServices;

/// <summary>
/// Represents a field which contains 24-bit unsigned integer values.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct Uint24 : IEquatable<Uint24>
{
	/// <summary>
	/// Initializes a new instance of the <see cref="Uint24"/> struct.
	/// </summary>
	public Uint24(byte low, byte mid, byte high)
	{
		this.low = low;
		this.mid = mid;
		this.high = high;
	}


	/// <summary>
	/// Converts <see cref="Uint24"/> to unsigned integer value (32bit).
	/// </summary>
	public static implicit operator int(Uint24 uint24Value)
	{
		// Bytes are combined little-endian, so the result is always in 0..16777215; for example
		// 0x01, 0x02, 0x03 gives 0x030201.
		return uint24Value.low | (uint24Value.mid << 8) | (uint24Value.high << 16);
	}

	/// <summary>
	/// Converts unsigned integer value (32bit) to <see cref="Uint24"/>.
	/// </summary>
	public static explicit operator Uint24(int val)
	{
		// Only the low 24 bits are kept, so 0x1234567 becomes 0x234567 and negative inputs wrap.
		return new Uint24((byte)val, (byte)(val >> 8), (byte)(val >> 16));
	}

	/// <summary>
	/// Converts unsigned integer value (16bit) to <see cref="Uint24"/>.
	/// </summary>
	public static implicit operator Uint24(ushort val)
	{
		// A 16-bit value always fits, so the high byte is zero and no data is lost.
		return new Uint24((byte)val, (byte)(val >> 8), (byte)0);
	}

	/// <summary>
	/// Gets the lower byte of the group.
	/// </summary>
	public byte LowByte => low;

	/// <summary>
	/// Gets the middle byte of the group.
	/// </summary>
	public byte MiddleByte => mid;

	/// <summary>
	/// Gets the high byte of the group.
	/// </summary>
	public byte HighByte => high;

	/// <inheritdoc />
	public bool Equals(Uint24 other)
	{
		return (low == other.low) && (mid == other.mid) && (high == other.high);
	}

	/// <inheritdoc />
	public override bool Equals(object obj)
	{
		if (obj == null)
			return false;
		if (!(obj is Uint24))
			return false;

		return Equals((Uint24)obj);
	}

	/// <inheritdoc />
	public override int GetHashCode()
	{
		// Mixes the three bytes with a multiplier so that values with the same bytes in different
		// positions hash differently.
		return ((low.GetHashCode() * 397) ^ mid.GetHashCode()) * 397 ^ high.GetHashCode();
	}

	/// <inheritdoc />
	public override string ToString()
	{
		return StringFormatter.Format("Uint24: {0}", new object[] { (int)this });
	}

	/// <summary>
	/// Pack = 1 with sequential layout keeps the struct at exactly three bytes in low, mid, high
	/// order.
	/// </summary>
	[Sensitive] private byte low;
	[Sensitive] private byte mid;
	[Sensitive] private byte high;
}
