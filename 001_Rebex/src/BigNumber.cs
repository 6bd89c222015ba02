using System.Numerics;

/// <summary>
/// A non-negative big integer read from and written as unsigned big-endian bytes.
/// </summary>
internal sealed class BigNumber
{
	private readonly BigInteger value;

	private BigNumber(BigInteger value)
	{
		this.value = value;
	}

	public static BigNumber FromBytes(byte[] data)
	{
		return new BigNumber(new BigInteger(data, isUnsigned: true, isBigEndian: true));
	}

	public static BigNumber operator -(BigNumber left, int right)
	{
		return new BigNumber(left.value - right);
	}

	public BigNumber Mod(BigNumber modulus)
	{
		return new BigNumber(BigInteger.Remainder(value, modulus.value));
	}

	/// <summary>
	/// Returns the big-endian bytes: two's complement when signed, else the unsigned magnitude.
	/// </summary>
	public byte[] ToByteArray(bool signed)
	{
		return value.ToByteArray(isUnsigned: !signed, isBigEndian: true);
	}
}
