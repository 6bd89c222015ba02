/*
 * Wraps a non-empty server name together with its NameType. When no type is given, it defaults to
 * HostName. Implicit conversions to and from string make the struct usable as a plain name.
 * Equality and hashing use HasHostName and HostName but not NameType, so the same name with
 * different types compares equal. A default value has HasHostName false and HostName null.
 */
using System;

// ReSharper disable once CheckNamespace
internal struct ServerName2 : IEquatable<ServerName2>
{
	[Sensitive]
	private NameType _type;

	public ServerName2(string name, NameType type) : this()
	{
		// Null and empty names are refused, so every constructed instance has HasHostName true.
		if (String.IsNullOrEmpty(name)) throw new ArgumentException("name");

		_type = type;
		HostName = name;
		HasHostName = true;
	}

	public ServerName2(string name) : this(name, NameType.HostName)
	{
	}

	/// <summary>A value indicating whether the value of SNI [typed fields] is known.</summary> 
	public bool HasHostName { get; private set; }
	/// <summary>The SNI (NameType=HostName)</summary> 
	public string HostName { get; private set; }

	/// <summary>Gets the length of the actual SNI. (represented by HostName)</summary>
	public int HostNameLength { get { return HostName.Length;} }

	public NameType NameType { get { return _type; } }

	public static implicit operator string(ServerName2 serverName)
	{
		// Converting a default value to string throws instead of returning null.
		if (!serverName.HasHostName) throw new ArgumentException("serverName");

		return serverName.HostName;
	}

	public static implicit operator ServerName2(string serverName)
	{
		// An empty or null string throws ArgumentException here through the constructor.
		return new ServerName2(serverName);
	}

	public bool Equals(ServerName2 other)
	{
		return HasHostName == other.HasHostName && String.Equals(HostName, other.HostName);
	}

	public override bool Equals(object obj)
	{
		if (ReferenceEquals(null, obj)) return false;
		return obj is ServerName2 && Equals((ServerName2)obj);
	}

	public override int GetHashCode()
	{
		// The null check covers a default value, whose HostName is null.
		return HasHostName.GetHashCode() * 397 ^ (HostName != null ? HostName.GetHashCode() : 0);
	}


	public override string ToString()
	{
		// Returns null for a default value.
		return HostName;
	}
}
