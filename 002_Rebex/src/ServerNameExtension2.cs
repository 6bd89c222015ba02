/*
 * Converts the TLS server name extension between its raw Extension form and a validated list of
 * ServerNameExtension entries. ConvertFromRawData is reached through the explicit cast or
 * FromExtensionFactory. It checks two length prefixes, parses each entry with
 * ParseServerNameFromByteArray and builds the struct through the list constructor, which rejects
 * invalid names. ToExtension, also used by the implicit cast, computes the lengths up front and
 * returns a TypedExtension. That extension's deferred writer emits the same layout the parser
 * reads.
 */
using System;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal readonly struct ServerNameExtension2 : IEquatable<ServerNameExtension2>
{
    public ServerNameExtension2(ServerNameExtension serverName)
        : this((DataBuffer<ServerNameExtension>) new[] {serverName})
    {
    }

    public ServerNameExtension2(DataBuffer<ServerNameExtension> serverNameList)
    {
        // Every entry must report IsValid. An empty list passes the loop and still yields an
        // initialized instance, which is how EmptyExtension is built.
        foreach (var serverName in serverNameList)
        {
            if (!serverName.IsValid)
                throw new ArgumentException("Host name must be valid.");
        }

        this.Entries = serverNameList;
        this.IsInitialized = true;
    }

    /// <summary>
    /// Returned for every body whose overall length word is zero.
    /// </summary>
    private static ServerNameExtension2 EmptyExtension { get; } = new ServerNameExtension2(DataBuffer<ServerNameExtension>.Empty);

    public static Func<Extension, ServerNameExtension2> FromExtensionFactory { get; } = ConvertFromRawData;

    private static Func<IBufferedReader, ServerNameExtension> ParseServerNameFunc { get; } = ParseServerNameFromByteArray;

    public DataBuffer<ServerNameExtension> Entries { get; }
    /// <summary>
    /// False only for default(ServerNameExtension2), which never ran a constructor, and ToExtension
    /// refuses such an instance.
    /// </summary>
    public bool IsInitialized { get; }

    public bool IsEmpty() => this.Entries.IsEmpty;

    public bool HasUniqueNames
    {
        get
        {
            // No values is a valid SNI (extension is echoed only)
            if (this.Entries.Count == 0)
                return true;

            if (this.Entries.Count == 1)
                return true;

            // Only one name per name type is allowed in the list
            var hasDuplicateName = this.Entries.GroupBy(q => q.NameType2).Any(q => q.Count() > 1);
            return !hasDuplicateName;
        }
    }

    public static implicit operator Extension(ServerNameExtension2 sniExtension)
        => sniExtension.ToExtension();

    public static explicit operator ServerNameExtension2(Extension extension)
        => ConvertFromRawData(extension);

    private static ServerNameExtension2 ConvertFromRawData(Extension extension)
    {
        if (extension.Type != ExtensionType.ServerName)
            throw new InvalidCastException();

        var d = extension.ExtensionData;
        DataBuffer<ServerNameExtension> serverNameList;
        var reader = ReaderPool.Shared.Encode(d);
        try
        {
            var overallLength = reader.ReadUInt16();
            if (overallLength == 0)
                return EmptyExtension;

            if (overallLength < 4)
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

            int listLength = reader.ReadUInt16();
            // The body must be exactly the two length words plus the list. With one two-character
            // host name, the list is 1 + 2 + 2 = 5 bytes, so the body must be 4 + 5 = 9 bytes. The
            // overall length itself is only checked for being at least 4.
            if (listLength < 1 || listLength > UInt16.MaxValue || 4 + listLength != d.Count)
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

            serverNameList = ReaderExtensions.ReadExtensionList(reader, ParseServerNameFunc, listLength);
            // Fails when the entries did not consume exactly the declared list, for example when a
            // name's length field overruns it or stops short of it.
            if (!ReaderExtensions.IsAtEnd(reader))
                throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");
        }
        finally
        {
            // The pooled reader is disposed on every path, including the early empty return and
            // thrown decode errors.
            if (!(reader is null)) reader.Dispose();
        }

        return new ServerNameExtension2(serverNameList);
    }

    public Extension ToExtension()
    {
        if (!this.IsInitialized)
            ExceptionHelper.ThrowInvalidState<ServerNameExtension2>();

        // An empty list is written as a zero overall length, matching the empty form accepted by the
        // parser.
        if (this.Entries.IsEmpty)
            return new TypedExtension<ServerNameExtension2>(ExtensionType.ServerName, this, writer => writer.WriteWord(0), 0);

        var entries = this.Entries;
        // Each entry costs one type byte, two length bytes and its host name bytes. The overall
        // length then adds the two bytes of the list length word.
        var listLength = (ushort) entries.Aggregate(0, (length, serverName) => length + 1 + 2 + serverName.HostNameLength);
        var totalLength = (ushort) (listLength + 2);

        return new TypedExtension<ServerNameExtension2>(ExtensionType.ServerName, this, RequestMarshalledWrite, totalLength);

        // Runs when the TypedExtension is written, using the entries and lengths captured above
        // rather than reading the struct again.
        void RequestMarshalledWrite(PacketWriter writer)
        {
            writer.WriteWord(totalLength);
            writer.WriteWord(listLength);

            foreach (var serverName in entries)
            {
                writer.WriteByte((byte) serverName.NameType2);
                writer.WriteWord((ushort) serverName.HostNameLength);
                // Host names are written as ASCII, so HostNameLength must equal the encoded byte
                // count for the declared lengths to match the bytes written.
                writer.WriteBytes(TextEncodings.Ascii.GetBytes((string) serverName));
            }
        }
    }

    /// <summary>
    /// Equality and hashing use only Entries, so IsInitialized plays no part.
    /// </summary>
    public bool Equals(ServerNameExtension2 other) => this.Entries.Equals(other.Entries);

    public override bool Equals(object obj) => !(obj is null) && obj is ServerNameExtension2 && Equals((ServerNameExtension2) obj);

    public override int GetHashCode() => this.Entries.GetHashCode();

    private static ServerNameExtension ParseServerNameFromByteArray(IBufferedReader reader)
    {
        var nameTypeByte = reader.ReadByte();
        var nameType = (KeyUpdateKind) nameTypeByte;
        // The type byte is cast to KeyUpdateKind and must pass TlsValueHelpers.IsSessionFlagSet.
        // Any other value ends parsing with an illegal-parameter error rather than a decode error.
        if (!TlsValueHelpers.IsSessionFlagSet(nameType))
            throw new TlsIllegalParameterException("Unsupported SNI name type.");

        int nameLength = reader.ReadUInt16();
        if (nameLength > UInt16.MaxValue)
            throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

        // A zero-length host name is rejected.
        if (nameLength < 1)
            throw new TlsDecodeErrorException("Invalid raw (byte[]) data for extension.");

        return new ServerNameExtension(ReaderExtensions.ReadString(reader, nameLength), nameType);
    }
}
