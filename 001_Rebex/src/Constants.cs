/// <summary>
/// Holds string constants for SSH algorithm names, curve names and dotted ASN.1 object identifiers,
/// which code compares or emits as plain text.
/// </summary>
internal static class SshAlgorithmNames
{
    public const string EcdsaSha2NistP256 = "ecdsa-sha2-nistp256";
    public const string EcdsaSha2NistP384 = "ecdsa-sha2-nistp384";
    public const string EcdsaSha2NistP521 = "ecdsa-sha2-nistp521";
    public const string EcdsaSha2BrainpoolP256R1 = "ecdsa-sha2-brainpoolp256r1";
    public const string EcdsaSha2BrainpoolP384R1 = "ecdsa-sha2-brainpoolp384r1";
    public const string EcdsaSha2BrainpoolP512R1 = "ecdsa-sha2-brainpoolp512r1";
    public const string EcdsaSha2Secp256K1 = "ecdsa-sha2-secp256k1";
    public const string EcdsaSha2Curve25519 = "ecdsa-sha2-curve25519";
    /// <summary>
    /// EcdhPrefix is the leading text of all seven Ecdh names here, so a StartsWith test against it
    /// matches each of them.
    /// </summary>
    public const string EcdhPrefix = "ecdh-";
    public const string EcdhSha2NistP256 = "ecdh-sha2-nistp256";
    public const string EcdhSha2NistP384 = "ecdh-sha2-nistp384";
    public const string EcdhSha2NistP521 = "ecdh-sha2-nistp521";
    public const string EcdhSha2BrainpoolP256R1 = "ecdh-sha2-brainpoolp256r1";
    public const string EcdhSha2BrainpoolP384R1 = "ecdh-sha2-brainpoolp384r1";
    public const string EcdhSha2BrainpoolP512R1 = "ecdh-sha2-brainpoolp512r1";
    public const string EcdhSha2Secp256K1 = "ecdh-sha2-secp256k1";
    public const string EcdhSha2Curve25519 = "ecdh-sha2-curve25519";
    public const string SshEd25519 = "ssh-ed25519";
    public const string Curve25519Sha256 = "curve25519-sha256";
    public const string SshDss = "ssh-dss";
    public const string SshRsa = "ssh-rsa";
    public const string Ed25519Sha512 = "ed25519-sha512";
    /// <summary>
    /// Rsa, Dsa, Dh, Sha2 and Dash are short fragments rather than complete names; for example, Dh
    /// followed by Dash gives "dh-".
    /// </summary>
    public const string Rsa = "rsa";
    public const string Dsa = "dsa";
    public const string Dh = "dh";
    public const string Sha2 = "sha2";
    public const string Dash = "-";
    public const string X509V3SignDss = "x509v3-sign-dss";
    public const string X509V3SignRsa = "x509v3-sign-rsa";
}

/// <summary>
/// The nistp names and the secp names denote the same three curves, but the strings differ, so a
/// plain string comparison treats the two spellings as different.
/// </summary>
internal static class CurveNames
{
    public const string NoCurve = "none";
    public const string NistP256 = "nistp256";
    public const string NistP384 = "nistp384";
    public const string NistP521 = "nistp521";
    public const string BrainpoolP256R1 = "brainpoolp256r1";
    public const string BrainpoolP384R1 = "brainpoolp384r1";
    public const string BrainpoolP512R1 = "brainpoolp512r1";
    public const string Secp256K1 = "secp256k1";
    public const string Secp256R1 = "secp256r1";
    public const string Secp384R1 = "secp384r1";
    public const string Secp521R1 = "secp521r1";
    /// <summary>
    /// Curve25519, X25519 and Ed25519 are three distinct strings, so an ordinal comparison never
    /// matches one against another.
    /// </summary>
    public const string Curve25519 = "curve25519";
    public const string X25519 = "x25519";
    public const string Ed25519 = "ed25519";
}

/// <summary>
/// Dotted-decimal object identifiers, each named for the algorithm, hash, curve or parameter it
/// marks.
/// </summary>
internal static class ObjectIds
{
    public const string DesEde3Cbc = "1.2.840.113549.3.7";
    public const string DesCbc = "1.3.14.3.2.7";
    public const string Rc2Cbc = "1.2.840.113549.3.2";
    public const string Rc4 = "1.2.840.113549.3.4";
    public const string Dsa = "1.2.840.10040.4.1";
    public const string DsaWithSha1 = "1.2.840.10040.4.3";
    public const string Md2 = "1.2.840.113549.2.4";
    public const string Md5 = "1.2.840.113549.2.5";
    public const string Sha1 = "1.3.14.3.2.26";
    /// <summary>
    /// The SHA-2 identifiers are not in numeric order: Sha256 is .1, Sha384 is .2, Sha512 is .3 and
    /// Sha224 is .4.
    /// </summary>
    public const string Sha224 = "2.16.840.1.101.3.4.2.4";
    public const string Sha256 = "2.16.840.1.101.3.4.2.1";
    public const string Sha384 = "2.16.840.1.101.3.4.2.2";
    public const string Sha512 = "2.16.840.1.101.3.4.2.3";
    public const string VendorExtension = "1.3.6.1.4.1.51682.42.1";
    /// <summary>
    /// The RSA identifiers share 1.2.840.113549.1.1, and the last number picks the variant, for
    /// example .11 for Sha256WithRsa and .13 for Sha512WithRsa.
    /// </summary>
    public const string RsaEncryption = "1.2.840.113549.1.1.1";
    public const string Md2WithRsa = "1.2.840.113549.1.1.2";
    public const string Md4WithRsa = "1.2.840.113549.1.1.3";
    public const string Md5WithRsa = "1.2.840.113549.1.1.4";
    public const string Sha1WithRsa = "1.2.840.113549.1.1.5";
    public const string RsaPss = "1.2.840.113549.1.1.10";
    public const string RsaOaep = "1.2.840.113549.1.1.7";
    public const string Sha256WithRsa = "1.2.840.113549.1.1.11";
    public const string Sha384WithRsa = "1.2.840.113549.1.1.12";
    public const string Sha512WithRsa = "1.2.840.113549.1.1.13";
    public const string Sha224WithRsa = "1.2.840.113549.1.1.14";
    public const string OpenSshEd25519 = "1.3.6.1.4.1.11591.15.1";
    public const string X25519 = "1.3.101.110";
    public const string Ed25519 = "1.3.101.112";
    /// <summary>
    /// The EcdsaWith entries share 1.2.840.10045.4, with Sha1 directly at .1 and the SHA-2 sizes
    /// under .3.
    /// </summary>
    public const string EcdsaWithSha1 = "1.2.840.10045.4.1";
    public const string EcdsaWithSha224 = "1.2.840.10045.4.3.1";
    public const string EcdsaWithSha256 = "1.2.840.10045.4.3.2";
    public const string EcdsaWithSha384 = "1.2.840.10045.4.3.3";
    public const string EcdsaWithSha512 = "1.2.840.10045.4.3.4";
    public const string EcPublicKey = "1.2.840.10045.2.1";
    /// <summary>
    /// The AES CBC identifiers step by 20 per key size: .2, .22 and .42 for 128, 192 and 256 bits.
    /// </summary>
    public const string Aes128Cbc = "2.16.840.1.101.3.4.1.2";
    public const string Aes192Cbc = "2.16.840.1.101.3.4.1.22";
    public const string Aes256Cbc = "2.16.840.1.101.3.4.1.42";
    /// <summary>
    /// VendorOid1 to VendorOid7 are named only by position; VendorOid4 to VendorOid7 differ only in
    /// their last number.
    /// </summary>
    public const string VendorOid1 = "1.3.6.1.4.1.25258.3.3";
    public const string VendorOid2 = "1.3.6.1.4.1.25258.3.2.5";
    public const string VendorOid3 = "1.3.6.1.4.1.25258.3.102";
    public const string VendorOid4 = "1.3.6.1.4.1.3029.1.1.1";
    public const string VendorOid5 = "1.3.6.1.4.1.3029.1.1.2";
    public const string VendorOid6 = "1.3.6.1.4.1.3029.1.1.3";
    public const string VendorOid7 = "1.3.6.1.4.1.3029.1.1.4";
    public const string NistP256Curve = "1.2.840.10045.3.1.7";
    public const string NistP384Curve = "1.3.132.0.34";
    public const string NistP521Curve = "1.3.132.0.35";
    public const string BrainpoolP256r1Curve = "1.3.36.3.3.2.8.1.1.7";
    public const string BrainpoolP384r1Curve = "1.3.36.3.3.2.8.1.1.11";
    public const string BrainpoolP512r1Curve = "1.3.36.3.3.2.8.1.1.13";
    public const string Secp256k1Curve = "1.3.132.0.10";
    /// <summary>
    /// PrimeCurveP256 has the same value as NistP256Curve, and Secp384r1Alias and Secp521r1Alias
    /// equal NistP384Curve and NistP521Curve. Equality tests therefore treat both names of a pair
    /// alike, but a switch cannot use both as case labels.
    /// </summary>
    public const string PrimeCurveP256 = "1.2.840.10045.3.1.7";
    public const string Secp384r1Alias = "1.3.132.0.34";
    public const string Secp521r1Alias = "1.3.132.0.35";
    /// <summary>
    /// Mgf1 and PSpecified identify parameters used inside RSA-PSS and RSA-OAEP parameter
    /// structures, not algorithms on their own.
    /// </summary>
    public const string Mgf1 = "1.2.840.113549.1.1.8";
    public const string PSpecified = "1.2.840.113549.1.1.9";
    /// <summary>
    /// The entries under 1.2.840.113549.1.5 are password-based encryption identifiers, and those
    /// under 1.2.840.113549.1.12.1 name the PKCS #12 variants by hash, cipher and key size.
    /// </summary>
    public const string PbeMd5AndDesCbc = "1.2.840.113549.1.5.3";
    public const string PbeSha1AndDesCbc = "1.2.840.113549.1.5.10";
    public const string PbeSha1Pkcs12 = "1.2.840.113549.1.5.10";
    public const string PbeSha1AndRc2 = "1.2.840.113549.1.5.11";
    public const string PbeSha1Rc4128 = "1.2.840.113549.1.12.1.1";
    public const string PbeSha1Rc440 = "1.2.840.113549.1.12.1.2";
    public const string PbeSha1Rc2128 = "1.2.840.113549.1.12.1.5";
    public const string PbeSha1Rc240 = "1.2.840.113549.1.12.1.6";
    public const string PbeSha1Des3168 = "1.2.840.113549.1.12.1.3";
    public const string PbeSha1Des3112 = "1.2.840.113549.1.12.1.4";
}
