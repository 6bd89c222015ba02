using System;
using Rebex.Utils.Functional;

/// <summary>
/// Represents HKDF info label.
/// </summary>
internal struct HkdfLabel : IEquatable<HkdfLabel>
{
	private static readonly Func<string, DataBuffer<byte>> _toBytes;

	static HkdfLabel()
	{
		_toBytes = ToBytes;
		// Labels are encoded once per distinct string and the cached bytes are reused afterwards.
		_toBytes = FuncUtils.Memoize<DataBuffer<byte>, string>(_toBytes);
	}

	/// <summary>
	/// True if the instance was created through a constructor, else false.
	/// </summary>
	public bool IsValid => _initialized;

	/// <summary>
	/// Binary representation of HKDF-Label.
	/// </summary>
	public DataBuffer<byte> ValueBytes => _bytes;

	/// <summary>
	/// Original label, or "&lt;Null&gt;" if there is none.
	/// </summary>
	public string LabelText
	{
		get
		{
			// A default instance has no label; the placeholder keeps Equals and ToString from
			// hitting null.
			var rl = _rawLabel;
			if (rl is null)
			{
				rl = "<Null>";
			}

			return rl;
		}
	}


	/// <summary>
	/// Constructs an instance of <see cref="HkdfLabel"/>.
	/// </summary>
	/// <param name="rawLabel">HKDF Label.</param>
	public HkdfLabel(string rawLabel)
	{
		// Clears all fields before validating, so a throw cannot leave partial state visible.
		this = default;

		if (rawLabel is null)
		{
			throw new ArgumentNullException(nameof(rawLabel));
		}

		_rawLabel = rawLabel;
		// ASCII encoding turns each character into one byte, so the label's byte length equals its
		// character count.
		_bytes = _toBytes(rawLabel);

		_initialized = true;
	}

	/// <summary>
	/// Implicit cast to <see cref="DataBuffer{T}"/>.
	/// </summary>
	/// <param name="label"></param>
	public static implicit operator DataBuffer<byte>(HkdfLabel label)
	{
		label.EnsureValid();
		return label.ValueBytes;
	}

	/// <summary>
	/// Explicitly validates instance of <see cref="HkdfLabel"/>.
	/// </summary>
	public void EnsureValid()
	{
		if (!IsValid)
		{
			ExceptionHelper.ThrowInvalidState<HkdfLabel>();
		}
	}

	#region IEquatable

	/// <summary>
	/// Compares text, so two default instances are equal through their shared placeholder.
	/// </summary>
	public bool Equals(HkdfLabel other) => LabelText.Equals(other.LabelText);

	public override bool Equals(object obj)
	{
		if (! (obj is HkdfLabel))
		{
			return false;
		}

		return Equals((HkdfLabel)obj);
	}

	/// <summary>
	/// Hashes the encoded bytes, which stay consistent with the text comparison because encoding is
	/// deterministic.
	/// </summary>
	public override int GetHashCode() => ValueBytes.GetHashCode();

	#endregion

	private static DataBuffer<byte> ToBytes(string rawLabel) => (DataBuffer<byte>)System.Text.Encoding.ASCII.GetBytes(rawLabel);

	public override string ToString() => StringFormatter.Format("IsValid: {0}, RawLabel: {1}, Value: {2}", new object[] { IsValid, LabelText, ValueBytes });

	[Persisted]
	private string _rawLabel;
	[Persisted]
	private DataBuffer<byte> _bytes;
	[Persisted]
	private bool _initialized;
}
