/*
 * Builds the client hello by combining a TLS 1.3 hello message with a TLS 1.2 hello fragment made
 * by ClientHelloFactory. CreateClientHello is the entry point. It checks the provider's enabled
 * versions, builds the TLS 1.2 fragment and passes both to MergeClientHello. MergeClientHello
 * picks the random and session id, joins the cipher suite lists and merges the extensions. Within
 * that step, MergeSupportedGroups folds extra groups from the older hello into the TLS 1.3
 * supported-groups extension. Smaller helpers add an ALPN extension from the provider's protocol
 * list and wrap raw bytes as a hello fragment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal static partial class ClientHelloBuilder
{
	/// <summary>
	/// Merges the TLS1.2 Client Hello packet into the TLS1.3 Client Hello message.
	/// </summary>
	/// <param name="tls13ClientHello">The TLS1.3 client hello.</param>
	/// <param name="tls12ClientHello">The TLS1.2 client hello.</param>
	/// <returns>Instance of the merged ClientHello message.</returns>
	public static ClientHelloMessage MergeClientHello(this ClientHelloMessage tls13ClientHello, ClientHelloFragment tls12ClientHello)
	{
		// Both inputs are required, and a null in either one throws before any merging starts.
		if (tls13ClientHello == null)
			throw new ArgumentNullException("tls13ClientHello");
		if (tls12ClientHello == null)
			throw new ArgumentNullException("tls12ClientHello");

		// The older hello's random and session id win when present; the TLS 1.3 values are used
		// only when they are empty.
		var random = ArrayExtensions2.AsSegment(tls12ClientHello.Random).IsEmpty ? tls13ClientHello.Random : (Segment<byte>)tls12ClientHello.Random;
		var sessionId = ArrayExtensions2.AsSegment(tls12ClientHello.SessionId).IsEmpty ? tls13ClientHello.SessionId : (Segment<byte>)tls12ClientHello.SessionId;

		// The TLS 1.2 suite list is the receiver of Append and the TLS 1.3 suites are its
		// argument, and the combined sequence is turned into a plain array for the message.
		var tls12CipherSuites = GetCipherSuites(tls12ClientHello);
		var allCipherSuites = tls12CipherSuites.Append(tls13ClientHello.CipherSuites);
		var cipherSuites = allCipherSuites.GetArray();

		var extensions = tls13ClientHello.Extensions;
		// The extension list starts as the TLS 1.3 extensions, and the older hello's extensions
		// are read into an array so they can be searched for supported groups and filtered.
		var tls12Extensions = ExtensionReader.ReadExtensions(tls12ClientHello).ToArray();
		extensions = MergeSupportedGroups((Segment<Extension>)tls12Extensions, extensions);
		// Only extensions from the older hello whose IsRecognized is false are copied, and they go
		// ahead of the TLS 1.3 extensions. Recognized extensions from the older hello are
		// otherwise dropped, apart from the groups merged above.
		extensions = SegmentExtensions.Concat(
			ArrayExtensions2.AsSegment(tls12Extensions.Where(extension => !extension.IsRecognized).ToArray()),
			extensions);

		// The message carries ProtocolVersion.Tls12 as its version field, while the compression
		// methods and pre-shared keys come unchanged from the TLS 1.3 hello.
		return new ClientHelloMessage(
			ProtocolVersion.Tls12,
			random,
			sessionId,
			(Segment<ushort>)cipherSuites,
			tls13ClientHello.CompressionMethods,
			extensions,
			tls13ClientHello.PreSharedKeys);
	}

	/// <summary>
	/// When the older hello lists groups that the TLS 1.3 extension lacks, those groups are
	/// appended after the TLS 1.3 groups. Example: TLS 1.3 groups x25519 and secp256r1 plus TLS 1.2
	/// groups secp256r1 and secp384r1 give x25519, secp256r1, secp384r1. In every other case the
	/// TLS 1.3 segment comes back untouched.
	/// </summary>
	private static Segment<Extension> MergeSupportedGroups(Segment<Extension> tls12Extensions, Segment<Extension> tls13Extensions)
	{
		if (tls12Extensions.IsEmpty)
			return tls13Extensions;

		var tls13GroupsExtension = tls13Extensions.Find(extension => extension.Type == ExtensionType.SupportedGroups);
		var tls13Groups = tls13GroupsExtension.As<NamedGroupsExtension>();

		// FindSingle is used on the older list, and when that list has no supported-groups
		// extension there is nothing to merge.
		var tls12GroupsExtension = tls12Extensions.FindSingle(extension => extension.Type == ExtensionType.SupportedGroups);
		if (tls12GroupsExtension == null)
			return tls13Extensions;

		var tls12Groups = tls12GroupsExtension.As<NamedGroupsExtension>();
		// Except keeps only the older hello's groups that are absent from the TLS 1.3 list, so
		// nothing is listed twice and the TLS 1.3 order stays first.
		var missingGroups = tls12Groups.Groups.Except(tls13Groups.Groups).ToArray();
		if (!missingGroups.Any())
			return tls13Extensions;

		var mergedGroups = new NamedGroupsExtension(SegmentExtensions.Concat(tls13Groups.Groups, (Segment<NamedGroup>)missingGroups));

		// The merged extension is written back at the position of the original one, so the order
		// of the other extensions is unchanged.
		int index = Array.IndexOf(tls13Extensions.ToArray(), tls13GroupsExtension);
		tls13Extensions[index] = mergedGroups;

		return tls13Extensions;
	}

	/// <summary>
	/// Creates the Client Hello message combining the TLS1.3 message with the legacy one.
	/// </summary>
	/// <param name="tls13ClientHello">The TLS1.3 client hello.</param>
	/// <param name="parameters">Parameters of the TLS connection.</param>
	/// <returns>Instance of the resulting ClientHello message.</returns>
	public static ClientHelloMessage CreateClientHello(this ClientHelloMessage tls13ClientHello, Provider parameters)
	{
		if (tls13ClientHello == null)
			throw new ArgumentNullException("tls13ClientHello");
		if (parameters == null)
			throw new ArgumentNullException("parameters");

		// When the provider enables no TLS version at all, the TLS 1.3 hello is returned as is and
		// no TLS 1.2 fragment is built.
		if (!parameters.SupportsVersion(TlsVersion.Any))
			return tls13ClientHello;

		var tls12ClientHello = ClientHelloFactory.Create(parameters, true, null, null, false, null);
		return MergeClientHello(tls13ClientHello, tls12ClientHello);
	}

	public static void AddApplicationProtocols(Provider parameters, List<Extension> extensions)
	{
		AddApplicationProtocolExtension(parameters, extensions);
	}

	private static void AddApplicationProtocolExtension(Provider parameters, ICollection<Extension> extensions)
	{
		// A null or empty protocol list adds nothing, so the hello then carries no ALPN extension.
		string[] protocols = parameters.GetApplicationProtocols();
		if (protocols == null || protocols.Length == 0)
			return;

		var extension = new AppLayerProtocolNegotiationExtension((Segment<string>)protocols, HandshakeType.ClientHello);
		extensions.Add(extension);
	}

	public static ClientHelloFragment ParseClientHello(Segment<byte> rawData)
	{
		// An empty segment is rejected; otherwise the fragment is built from the segment's backing
		// array, offset and count.
		if (rawData.IsEmpty)
			throw new ArgumentException("rawData");

		return new ClientHelloFragment(rawData.GetArray(), rawData.Offset, rawData.Count);
	}

	private static readonly Segment<ushort> EmptyRenegotiationInfoCipherSuites = new Segment<ushort>(new ushort[] { 255 });
}
