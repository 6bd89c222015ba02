/// <summary>
/// Wraps integers and byte segments in small typed values. SequenceNumber and RecordCount each hold
/// one int that converts implicitly back to int. EndpointPair groups one of each, and only its
/// sequence can be reassigned after construction. AuthenticationTag binds a byte segment to a
/// SequenceNumber that must equal the segment's length.
/// </summary>
internal class EndpointPair
{
	public EndpointPair(SequenceNumber sequence, RecordCount count)
	{
		Sequence = sequence;
		Count = count;
	}

	public RecordCount Count { get; private set; }

	public SequenceNumber Sequence { get; set; }
}

internal readonly struct AuthenticationTag : System.IEquatable<AuthenticationTag>
{
	public AuthenticationTag(Segment<byte> value, SequenceNumber sequence)
	{
		// The sequence doubles as the expected tag length: a 16-byte segment passes only with
		// SequenceNumber(16), and any other value throws.
		var icvBodyLength = (int)sequence;
		if (value.Count != icvBodyLength)
			throw new System.ArgumentException(nameof(value));
		// Data is the segment itself, so a tag written into Data lands where the segment lies (the
		// record writer hands the free space after the ciphertext).
		Data         = value;
		Sequence     = sequence;
		IsValid      = true;
	}

	/// <summary>
	/// Derives the sequence from the segment's own Count, so the length check always passes.
	/// </summary>
	public AuthenticationTag(Segment<byte> value) : this(value, new SequenceNumber(value.Count))
	{
	}

	[field: Sensitive]
	public bool                       IsValid  { get; }
	[field: Sensitive]
	public Segment<byte>              Data     { get; }
	[field: Sensitive]
	public SequenceNumber             Sequence { get; }

	public void EnsureValid()
	{
		// Only the constructors set IsValid, so a default-constructed tag reaches this throw.
		if (!IsValid) 
			ThrowHelper.ThrowNotInitialized<AuthenticationTag>();
	}

	public static implicit operator Segment<byte>(AuthenticationTag authTag)
	{
		// Converting an uninitialized tag throws rather than yielding its empty default segment.
		authTag.EnsureValid();
		return authTag.Data;
	}

	public bool Equals(AuthenticationTag other)
	{
		var valueEquality = Data.Equals(other.Data);
		return valueEquality ? Sequence.Equals(other.Sequence) : false;
	}

	public override bool Equals(object obj) => obj is AuthenticationTag && Equals((AuthenticationTag)obj);

	/// <summary>
	/// Parsed as (Data hash * 397) XOR Sequence hash, so both fields that Equals compares feed the
	/// hash.
	/// </summary>
	public override int GetHashCode() => Data.GetHashCode() * 397 ^ Sequence.GetHashCode();
}

internal readonly struct SequenceNumber : System.IEquatable<SequenceNumber>
{
	public SequenceNumber(int value)
	{
		Value = value;
	}

	public int Value { get; }

	public static implicit operator int(SequenceNumber @this) => @this.Value;

	public bool Equals(SequenceNumber other) => Value == other.Value;
	public override bool Equals(object obj) => obj is SequenceNumber && Equals((SequenceNumber)obj);
	public override int GetHashCode() => Value;
}

internal readonly struct RecordCount : System.IEquatable<RecordCount>
{
	public RecordCount(int value)
	{
		Value = value;
	}

	public int Value { get; }

	public static implicit operator int(RecordCount @this) => @this.Value;

	public bool Equals(RecordCount other) => Value == other.Value;
	public override bool Equals(object obj) => obj is RecordCount && Equals((RecordCount)obj);
	public override int GetHashCode() => Value;
}
