/*
 * Two value types pair raw key bytes with what describes them: EcKeyMaterial with a KeyDescriptor,
 * and DhKeyMaterial with DhParameters. The constructor rejects bytes whose length differs from the
 * descriptor's KeySize and then sets the valid flag. A default instance therefore stays
 * uninitialized, and its implicit conversion to DataBuffer<byte> throws through EnsureInitialized,
 * while Bytes returns the buffer without checking. Equality and hashing use the bytes and the
 * descriptor but not the flag.
 */
using System;

internal struct EcKeyMaterial
	: IEquatable<EcKeyMaterial>
{
	[Persisted]
	DataBuffer<byte> _data;
	[Persisted]
	readonly KeyDescriptor _method;
	[Persisted]
	bool _valid;

	public EcKeyMaterial(DataBuffer<byte> p_key, KeyDescriptor p_method)
	{
		if (p_key.Count != p_method.KeySize)
			throw new ArgumentException("key");

		_data = p_key;
		_method = p_method;
		_valid = true;
	}

	public bool IsInitialized
	{
		get { return _valid; }
	}

	public DataBuffer<byte> Bytes
	{
		get { return _data; }
	}

	public KeyDescriptor Descriptor
	{
		get { return _method; }
	}

	public void EnsureInitialized()
	{
		if (!IsInitialized)
			ExceptionHelper.ThrowInvalidState<EcKeyMaterial>();
	}

	public static implicit operator DataBuffer<byte>(EcKeyMaterial key)
	{
		key.EnsureInitialized();
		return key.Bytes;
	}

	public bool Equals(EcKeyMaterial other)
	{
		return _data.Equals(other._data) && _method.Equals(other._method);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is EcKeyMaterial && Equals((EcKeyMaterial) obj);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			// Multiplying by the odd constant 397 before the XOR keeps equal byte and descriptor
			// hashes from cancelling out. Unchecked lets the product wrap instead of throwing.
			return (_data.GetHashCode() * 397) ^ _method.GetHashCode();
		}
	}
}

internal struct DhKeyMaterial
	: IEquatable<DhKeyMaterial>
{
	[Persisted]
	DataBuffer<byte> _data;
	[Persisted]
	readonly DhParameters _method;
	[Persisted]
	bool _valid;

	public DhKeyMaterial(DataBuffer<byte> p_key, DhParameters p_method)
	{
		// The same length rule applies as for the EC key: p_key.Count must equal the parameters'
		// KeySize.
		if (p_key.Count != p_method.KeySize)
			throw new ArgumentException("key");

		_data = p_key;
		_method = p_method;
		_valid = true;
	}

	public bool IsInitialized
	{
		get { return _valid; }
	}

	public DataBuffer<byte> Bytes
	{
		get { return _data; }
	}

	public DhParameters Parameters
	{
		get { return _method; }
	}

	public void EnsureInitialized()
	{
		if (!IsInitialized)
			ExceptionHelper.ThrowInvalidState<DhKeyMaterial>();
	}

	public static implicit operator DataBuffer<byte>(DhKeyMaterial key)
	{
		key.EnsureInitialized();
		return key.Bytes;
	}

	public bool Equals(DhKeyMaterial other)
	{
		return _data.Equals(other._data) && _method.Equals(other._method);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is DhKeyMaterial && Equals((DhKeyMaterial) obj);
	}

	public override int GetHashCode()
	{
		unchecked
		{
			return (_data.GetHashCode() * 397) ^ _method.GetHashCode();
		}
	}
}
