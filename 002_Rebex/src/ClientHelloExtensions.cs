/*
 * Rebuilds a ClientHelloMessage2 around raw client hello data. ApplyTlsParameters builds a default
 * raw hello from TlsParameters and passes it to ApplyClientHello. That method takes random,
 * session ID and cipher suites from the raw data, merges the raw SupportedGroups into the hello's
 * own, adds the raw extensions that are not predefined, and always returns a Tls12 message.
 * ParseClientHello wraps a byte buffer as RawClientHelloData.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net;

static partial class ClientHelloExtensions
{
    private static readonly DataBuffer<ushort> EmptyRenegotiationInfoSuite = new DataBuffer<ushort>(new ushort[] { 255 });

    public static ClientHelloMessage2 ApplyClientHello(this ClientHelloMessage2 hello, RawClientHelloData rawHello)
    {
        if (hello == null)
            throw new ArgumentNullException("tls13ClientHello");
        if (rawHello == null)
            throw new ArgumentNullException("tls12ClientHello");

        // Random and session ID fall back to the hello's own values when the raw field's segment
        // reports dkv; otherwise they come from rawHello.qek and qel.
        DataBuffer<byte> random = ArrayExtensions2.AsSegment(rawHello.qek).dkv ? hello.Random : (DataBuffer<byte>)rawHello.qek;
        DataBuffer<byte> sessionId = ArrayExtensions2.AsSegment(rawHello.qel).dkv ? hello.SessionId : (DataBuffer<byte>)rawHello.qel;
        DataBuffer<ushort> offeredSuites = ReadCipherSuites(rawHello);
        // The suites sent are the raw offer combined with hello.CipherSuites through mzi, which
        // mye then copies to an array.
        DataBuffer<ushort> commonSuites = offeredSuites.mzi(hello.CipherSuites);
        ushort[] cipherSuites = commonSuites.mye();
        DataBuffer<Extension> extensions = hello.Extensions;

        Extension[] rawExtensions = ClientHelloExtensionSource.mvg(rawHello).ToArray();
        // Groups are merged before vcv adds the raw extensions whose IsPredefined is false, so
        // predefined raw extensions other than supported groups never reach the result.
        extensions = MergeSupportedGroups((DataBuffer<Extension>)rawExtensions, extensions);
        extensions = BufferUtil2.vcv(
            ArrayExtensions2.AsSegment(rawExtensions.Where(extension => !extension.IsPredefined).ToArray()),
            extensions);

        return new ClientHelloMessage2(
            ProtocolVersion.Tls12,
            random,
            sessionId,
            (DataBuffer<ushort>)cipherSuites,
            hello.CompressionMethods,
            extensions,
            hello.PreSharedKeyModes);
    }

    /// <summary>
    /// Returns extensions unchanged when the raw list reports dkv, has no SupportedGroups entry, or
    /// offers no group that the current one lacks. Otherwise Except yields the missing groups in
    /// raw order without duplicates, and they follow the current groups; for example, current [A,
    /// B] and raw [B, C, A] give missing [C].
    /// </summary>
    private static DataBuffer<Extension> MergeSupportedGroups(DataBuffer<Extension> rawExtensions, DataBuffer<Extension> extensions)
    {
        if (rawExtensions.dkv)
            return extensions;

        Extension current = extensions.myp(extension => extension.Type == Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups);
        NamedGroupExtension currentGroups = current.As<NamedGroupExtension>();

        Extension raw = rawExtensions.myr(extension => extension.Type == Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups);
        if (raw == null)
            return extensions;

        NamedGroupExtension rawGroups = raw.As<NamedGroupExtension>();
        ExtensionKind[] missingGroups = rawGroups.Groups.Except(currentGroups.Groups).ToArray();
        if (!missingGroups.Any())
            return extensions;

        var mergedGroups = new NamedGroupExtension(BufferUtil2.vcv(currentGroups.Groups, (DataBuffer<ExtensionKind>)missingGroups));
        // The slot is found by reference in the myf array, and the write goes into the same
        // extensions buffer that is returned.
        int index = Array.IndexOf(extensions.myf(), current);
        extensions[index] = mergedGroups;
        return extensions;
    }

    public static ClientHelloMessage2 ApplyTlsParameters(this ClientHelloMessage2 hello, TlsParameters parameters)
    {
        if (hello == null)
            throw new ArgumentNullException("tls13ClientHello");
        if (parameters == null)
            throw new ArgumentNullException("parameters");

        // The hello comes back unchanged when the parameters share no bit with TlsVersion.Any.
        if (!parameters.SupportsVersion(TlsVersion.Any))
            return hello;

        RawClientHelloData defaultHello = TlsClientHelloFactory.utc(parameters, true, null, null, false, null);

        return ApplyClientHello(hello, defaultHello);
    }

    public static void AddApplicationProtocols(TlsParameters parameters, List<Extension> extensions) => AddApplicationProtocolsTo(parameters, extensions);

    private static void AddApplicationProtocolsTo(TlsParameters parameters, ICollection<Extension> extensions)
    {
        // No ALPN extension is added when bzi yields null or an empty array.
        string[] protocols = parameters.bzi();
        if (protocols == null || protocols.Length == 0)
            return;

        extensions.Add(new AlpnExtension((DataBuffer<string>)protocols, AlertDescription2.Alpn));
    }

    public static RawClientHelloData ParseClientHello(DataBuffer<byte> rawData)
    {
        if (rawData.dkv)
            throw new ArgumentException("rawData");

        return new RawClientHelloData(rawData.mye(), rawData.dkr, rawData.vfw);
    }
}
