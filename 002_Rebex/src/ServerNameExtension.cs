/*
 * Holds a nonempty host name and a name type, with implicit conversions to and from string.
 * Equality and hashing use only the validity flag and the host name, so two instances that differ
 * only in name type compare equal.
 */
using System;

internal struct ServerNameExtension : IEquatable<ServerNameExtension>
{
    [Persisted]
    private KeyUpdateKind nameType;

    public ServerNameExtension(string hostName, KeyUpdateKind nameType)
    {
        // Clearing the struct first lets the auto-property setters below run, because every field
        // must be assigned before the instance is used.
        this = default;

        if (string.IsNullOrEmpty(hostName))
            throw new ArgumentException("name");

        this.nameType = nameType;
        HostName = hostName;
        IsValid = true;
    }

    /// <summary>
    /// The name type falls back to the default KeyUpdateKind value.
    /// </summary>
    public ServerNameExtension(string hostName)
        : this(hostName, default)
    {
    }

    public bool IsValid { get; private set; }

    public string HostName { get; private set; }

    public int HostNameLength => HostName.Length;

    public KeyUpdateKind NameType2 => nameType;

    public static implicit operator string(ServerNameExtension serverName)
    {
        // A default instance has no host name, so converting it to string throws instead of
        // returning null.
        if (!serverName.IsValid)
            throw new ArgumentException("serverName");

        return serverName.HostName;
    }

    public static implicit operator ServerNameExtension(string serverName)
    {
        return new ServerNameExtension(serverName);
    }

    /// <inheritdoc/>
    public bool Equals(ServerNameExtension other)
    {
        if (IsValid != other.IsValid)
            return false;

        return string.Equals(HostName, other.HostName);
    }

    /// <inheritdoc/>
    public override bool Equals(object obj)
    {
        if (ReferenceEquals(null, obj))
            return false;

        return obj is ServerNameExtension &&
               Equals((ServerNameExtension)obj);
    }

    /// <inheritdoc/>
    public override int GetHashCode()
    {
        unchecked
        {
            return (IsValid.GetHashCode() * 397) ^
                   (!ReferenceEquals(null, HostName)
                        ? HostName.GetHashCode()
                        : 0);
        }
    }

    /// <inheritdoc/>
    public override string ToString()
    {
        return HostName;
    }
}
