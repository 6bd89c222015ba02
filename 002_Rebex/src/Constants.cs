/// <summary>
/// Collects constant spellings shared across the library: SSH algorithm names, curve names, a
/// default hash algorithm and ASN.1 object identifiers in dotted-decimal form. Every member is a
/// const, so the compiler copies its value into each place that reads it, and checks against these
/// names are plain string or enum comparisons. Related names are built from common parts, as noted
/// below, so code can derive names or split them by prefix and suffix.
/// </summary>
internal static class SshAlgorithmNames
{
    public const string EcdsaSha2Nistp256Name = "ecdsa-sha2-nistp256";
    public const string EcdsaSha2Nistp384Name = "ecdsa-sha2-nistp384";
    public const string EcdsaSha2Nistp521Name = "ecdsa-sha2-nistp521";
    public const string EcdsaSha2BrainpoolP256Name = "ecdsa-sha2-brainpoolp256r1";
    public const string EcdsaSha2BrainpoolP384Name = "ecdsa-sha2-brainpoolp384r1";
    public const string EcdsaSha2BrainpoolP512Name = "ecdsa-sha2-brainpoolp512r1";
    public const string EcdsaSha2Secp256k1Name = "ecdsa-sha2-secp256k1";
    public const string EcdsaSha2Curve25519Name = "ecdsa-sha2-curve25519";
    /// <summary>
    /// Matches the start of every Ecdh* name below, so a StartsWith test on it covers all of them.
    /// </summary>
    public const string EcdhPrefix = "ecdh-";
    public const string EcdhSha2Nistp256Name = "ecdh-sha2-nistp256";
    public const string EcdhSha2Nistp384Name = "ecdh-sha2-nistp384";
    public const string EcdhSha2Nistp521Name = "ecdh-sha2-nistp521";
    public const string EcdhSha2BrainpoolP256Name = "ecdh-sha2-brainpoolp256r1";
    public const string EcdhSha2BrainpoolP384Name = "ecdh-sha2-brainpoolp384r1";
    public const string EcdhSha2BrainpoolP512Name = "ecdh-sha2-brainpoolp512r1";
    public const string EcdhSha2Secp256k1Name = "ecdh-sha2-secp256k1";
    public const string EcdhSha2Curve25519Name = "ecdh-sha2-curve25519";
    public const string SshEd25519Name = "ssh-ed25519";
    public const string Curve25519Sha256Name = "curve25519-sha256";
    public const string SshDssName = "ssh-dss";
    public const string SshRsaName = "ssh-rsa";
    public const string Ed25519Sha512Name = "ed25519-sha512";
    public const string RsaName = "rsa";
    public const string DsaName = "dsa";
    public const string DhName = "dh";
    public const string Sha2Name = "sha2";
    public const string DashSeparator = "-";
    public const string X509v3SignDssName = "x509v3-sign-dss";
    public const string X509v3SignRsaName = "x509v3-sign-rsa";
}

/// <summary>
/// Each ecdsa and ecdh name in SshAlgorithmNames ends with one of these strings; for example,
/// "ecdsa-sha2-" followed by NistP384 gives EcdsaSha2Nistp384Name, so names can be built or split
/// on the curve part.
/// </summary>
internal static class CurveNames
{
    /// <summary>
    /// Spelled "none", so an absent curve still compares as an ordinary string.
    /// </summary>
    public const string NoneCurve = "none";
    public const string NistP256 = "nistp256";
    public const string NistP384 = "nistp384";
    public const string NistP521 = "nistp521";
    public const string BrainpoolP256r1 = "brainpoolp256r1";
    public const string BrainpoolP384r1 = "brainpoolp384r1";
    public const string BrainpoolP512r1 = "brainpoolp512r1";
    public const string Secp256k1 = "secp256k1";
    /// <summary>
    /// Secp256r1, Secp384r1 and Secp521r1 are the SEC 2 names of the curves SSH calls nistp256,
    /// nistp384 and nistp521, so mapping between formats needs both spellings.
    /// </summary>
    public const string Secp256r1 = "secp256r1";
    public const string Secp384r1 = "secp384r1";
    public const string Secp521r1 = "secp521r1";
    public const string Curve25519 = "curve25519";
    /// <summary>
    /// X25519 and Ed25519 name the key-agreement and the signature uses of Curve25519 separately.
    /// </summary>
    public const string X25519 = "x25519";
    public const string Ed25519 = "ed25519";
}

/// <summary>
/// Set from a raw number rather than a named member, so the algorithm it selects follows
/// HashingAlgorithmId's numbering, and a change to that numbering changes this default.
/// </summary>
internal static class DefaultHashing
{
    public const Rebex.Security.Cryptography.HashingAlgorithmId DefaultHashAlgorithm = (Rebex.Security.Cryptography.HashingAlgorithmId)9;
}

/// <summary>
/// OIDs are held as dotted-decimal text, so string equality needs the exact spelling and no arcs
/// are parsed or normalized.
/// </summary>
internal static class OidValues
{
    public const string TripleDesCbcOid = "1.2.840.113549.3.7";
    public const string DesCbcOid = "1.3.14.3.2.7";
    public const string Rc2CbcOid = "1.2.840.113549.3.2";
    public const string Rc4Oid = "1.2.840.113549.3.4";
    public const string DsaOid = "1.2.840.10040.4.1";
    public const string DsaSha1Oid = "1.2.840.10040.4.3";
    public const string Md2Oid = "1.2.840.113549.2.4";
    public const string Md5Oid = "1.2.840.113549.2.5";
    public const string Sha1Oid = "1.3.14.3.2.26";
    public const string Sha256Oid = "2.16.840.1.101.3.4.2.4";
    public const string Aes128Oid = "2.16.840.1.101.3.4.2.1";
    public const string Aes192Oid = "2.16.840.1.101.3.4.2.2";
    public const string Aes256Oid = "2.16.840.1.101.3.4.2.3";
    public const string VendorOid = "1.3.6.1.4.1.51682.42.1";
    /// <summary>
    /// These PKCS #1 entries share the arc 1.2.840.113549.1.1 and differ only in the last number.
    /// </summary>
    public const string RsaEncryptionOid = "1.2.840.113549.1.1.1";
    public const string Md2RsaOid = "1.2.840.113549.1.1.2";
    public const string Md5RsaOid = "1.2.840.113549.1.1.3";
    public const string Sha1RsaOid = "1.2.840.113549.1.1.4";
    public const string Sha1WithRsaOid = "1.2.840.113549.1.1.5";
    public const string RsaPssOid = "1.2.840.113549.1.1.10";
    public const string RsaOaepOid = "1.2.840.113549.1.1.7";
    public const string Sha256RsaOid = "1.2.840.113549.1.1.11";
    public const string Sha384RsaOid = "1.2.840.113549.1.1.12";
    public const string Sha512RsaOid = "1.2.840.113549.1.1.13";
    public const string Sha224RsaOid = "1.2.840.113549.1.1.14";
    public const string LicenseOid = "1.3.6.1.4.1.11591.15.1";
    public const string X25519Oid = "1.3.101.110";
    public const string Ed25519Oid = "1.3.101.112";
    public const string EcdsaSha1Oid = "1.2.840.10045.4.1";
    public const string EcdsaSha224Oid = "1.2.840.10045.4.3.1";
    public const string EcdsaSha256Oid = "1.2.840.10045.4.3.2";
    public const string EcdsaSha384Oid = "1.2.840.10045.4.3.3";
    public const string EcdsaSha512Oid = "1.2.840.10045.4.3.4";
    public const string EcPublicKeyOid = "1.2.840.10045.2.1";
    /// <summary>
    /// The AES CBC entries share the arc 2.16.840.1.101.3.4.1 and differ only in the last number.
    /// </summary>
    public const string Aes128CbcOid = "2.16.840.1.101.3.4.1.2";
    public const string Aes192CbcOid = "2.16.840.1.101.3.4.1.22";
    public const string Aes256CbcOid = "2.16.840.1.101.3.4.1.42";
    public const string SshKeyOid = "1.3.6.1.4.1.25258.3.3";
    public const string SshKeyV2Oid = "1.3.6.1.4.1.25258.3.2.5";
    public const string SshKeyV3Oid = "1.3.6.1.4.1.25258.3.102";
    public const string PuttyKeyOid = "1.3.6.1.4.1.3029.1.1.1";
    public const string PuttyKeyV2Oid = "1.3.6.1.4.1.3029.1.1.2";
    public const string PuttyKeyV3Oid = "1.3.6.1.4.1.3029.1.1.3";
    public const string PuttyKeyV4Oid = "1.3.6.1.4.1.3029.1.1.4";
    public const string EcCurveP256Oid = "1.2.840.10045.3.1.7";
    public const string EcCurveP384Oid = "1.3.132.0.34";
    public const string EcCurveP521Oid = "1.3.132.0.35";
    public const string BrainpoolP256Oid = "1.3.36.3.3.2.8.1.1.7";
    public const string BrainpoolP384Oid = "1.3.36.3.3.2.8.1.1.11";
    public const string BrainpoolP512Oid = "1.3.36.3.3.2.8.1.1.13";
    public const string Secp256k1Oid = "1.3.132.0.10";
    /// <summary>
    /// The three Alt entries hold the same strings as EcCurveP256Oid, EcCurveP384Oid and
    /// EcCurveP521Oid. A lookup keyed by OID text cannot tell an Alt entry from its counterpart,
    /// and a switch over these consts cannot list both as case labels.
    /// </summary>
    public const string EcCurveP256AltOid = "1.2.840.10045.3.1.7";
    public const string EcCurveP384AltOid = "1.3.132.0.34";
    public const string EcCurveP521AltOid = "1.3.132.0.35";
    public const string RsaOaepSha1Oid = "1.2.840.113549.1.1.8";
    public const string RsaOaepSha256Oid = "1.2.840.113549.1.1.9";
    public const string PbeMd5DesOid = "1.2.840.113549.1.5.3";
    public const string PbeSha1DesOid = "1.2.840.113549.1.5.10";
    public const string PbeRc2Oid = "1.2.840.113549.1.5.10";
    public const string PbeRc4Oid = "1.2.840.113549.1.5.11";
    /// <summary>
    /// The PKCS #12 entries share the arc 1.2.840.113549.1.12.1, and each plain name and its NoPad
    /// partner differ only in the final number.
    /// </summary>
    public const string Pkcs12Rc4Oid = "1.2.840.113549.1.12.1.1";
    public const string Pkcs12Rc4NoPadOid = "1.2.840.113549.1.12.1.2";
    public const string Pkcs12Rc2Oid = "1.2.840.113549.1.12.1.5";
    public const string Pkcs12Rc2NoPadOid = "1.2.840.113549.1.12.1.6";
    public const string Pkcs12TripleDesOid = "1.2.840.113549.1.12.1.3";
    public const string Pkcs12TripleDesNoPadOid = "1.2.840.113549.1.12.1.4";
}
