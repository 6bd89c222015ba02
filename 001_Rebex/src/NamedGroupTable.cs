/*
 * Maps each supported named group to its key algorithm and parameters. It covers nine groups: four
 * ECDH curves identified by curve name, and five finite-field Diffie-Hellman groups identified by
 * bit size. Lookups of unlisted groups throw NotSupportedException with a readable group
 * description. A separate filter drops groups carrying the MaybePseudo flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Security.Cryptography;

internal static class NamedGroupTable {
    public const string NotSupportedMessage = "Named group is not supported ('{0}').";

    private static readonly Dictionary<NamedGroup, AsymmetricKeyContext> parameterslessMapping;

    /// <summary>
    /// The dictionary is filled once by the static constructor. A duplicate key in this initializer
    /// would make type initialization throw.
    /// </summary>
    static NamedGroupTable()
        => parameterslessMapping = new Dictionary<NamedGroup, AsymmetricKeyContext> {
            {NamedGroup.Secp256R1, new AsymmetricKeyContext(AsymmetricKeyAlgorithmId.ECDH, new KeyParameters("secp256r1"))},
            {NamedGroup.Secp384R1, new AsymmetricKeyContext(AsymmetricKeyAlgorithmId.ECDH, new KeyParameters("secp384r1"))},
            {NamedGroup.Secp521R1, new AsymmetricKeyContext(AsymmetricKeyAlgorithmId.ECDH, new KeyParameters("secp521r1"))},
            {NamedGroup.X25519, new AsymmetricKeyContext(AsymmetricKeyAlgorithmId.ECDH, new KeyParameters("curve25519"))},
            {NamedGroup.Ffdhe2048, new AsymmetricKeyContext(AsymmetricKeyAlgorithmId.DiffieHellman, new CipherSettings(2048))},
            {NamedGroup.Ffdhe3072, new AsymmetricKeyContext(AsymmetricKeyAlgorithmId.DiffieHellman, new CipherSettings(3072))},
            {NamedGroup.Ffdhe4096, new AsymmetricKeyContext(AsymmetricKeyAlgorithmId.DiffieHellman, new CipherSettings(4096))},
            {NamedGroup.Ffdhe6144, new AsymmetricKeyContext(AsymmetricKeyAlgorithmId.DiffieHellman, new CipherSettings(6144))},
            {NamedGroup.Ffdhe8192, new AsymmetricKeyContext(AsymmetricKeyAlgorithmId.DiffieHellman, new CipherSettings(8192))},
        };

    public static AsymmetricKeyContext GetGroupParameters(this NamedGroup namedGroup) {
        // The value is fetched twice, once by TryGetValue and once by the indexer. Both read the
        // same entry.
        if (parameterslessMapping.TryGetValue(namedGroup, out var result)) return parameterslessMapping[namedGroup];
        // The message names the group through TlsHelpers, giving for example "Named group is not
        // supported ('...')." with the description inside the quotes.
        throw new NotSupportedException(StringFormatter.Format(NotSupportedMessage, new object[] {TlsHelpers.GetKeyExchangeDescription(namedGroup)}));
    }

    /// <summary>
    /// The null check runs at call time because this method is not an iterator. The Where itself is
    /// evaluated lazily when enumerated.
    /// </summary>
    public static IEnumerable<NamedGroup> FilterSupportedGroups(this IEnumerable<NamedGroup> namedGroups) {
        if (namedGroups == null) throw new ArgumentNullException(nameof(namedGroups));
        // Only the MaybePseudo bit is tested. A group without it that is absent from the table
        // passes here and later throws in GetGroupParameters.
        return namedGroups.Where(itr => (itr & NamedGroup.MaybePseudo) == 0);
    }
}
