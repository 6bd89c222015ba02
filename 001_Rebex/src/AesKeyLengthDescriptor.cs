using System;

/// <summary>
/// Length in bytes that a write key or IV must have.
/// </summary>
internal class AesKeyLengthDescriptor : IEquatable<AesKeyLengthDescriptor>
{
	private readonly int numberOfBytes;

	public AesKeyLengthDescriptor(int numberOfBytes)
	{
		if (numberOfBytes <= 0)
		{
			throw new ArgumentOutOfRangeException(nameof(numberOfBytes));
		}

		this.numberOfBytes = numberOfBytes;
	}

	public int NumberOfBytes => numberOfBytes;

	public bool Equals(AesKeyLengthDescriptor other) => other != null && numberOfBytes == other.numberOfBytes;

	public override bool Equals(object obj) => Equals(obj as AesKeyLengthDescriptor);

	public override int GetHashCode() => numberOfBytes;
}
