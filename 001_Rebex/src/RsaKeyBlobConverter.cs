/*
 * Converts RSA keys between key info objects and the BCrypt RSA key blob layout: six 32-bit header
 * fields (magic, modulus bit length, and the lengths of exponent, modulus and two primes) followed
 * by the key numbers. Encoding writes exponent and modulus, plus both primes for a private key.
 * Decoding checks the magic for the expected kind, then reads fields in header order, for private
 * keys also the CRT values and the private exponent. Both directions pass through RSAParameters.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Rebex.Security.Cryptography.Pkcs;

/// <summary>
/// Converts RSA keys between BCRYPT_RSAKEY_BLOB and key info structures.
/// </summary>
internal class RsaKeyBlobConverter : IKeyBlobConverter, IKeyInfoPackager, IKeyInfoFormat
{
    private const string InvalidRsaParametersMessage = "Invalid rsa parameters.";
    private const string ExpectedPrivateBlobMessage = "Expected (full) BCRYPT_RSAKEY_BLOB with private key.";
    private const string ExpectedPublicBlobMessage = "Expected BCRYPT_RSAKEY_BLOB with public key.";

    private const int RsaPublicMagic = 0x31415352;
    private const int RsaPrivateMagic = 0x32415352;
    private const int RsaFullPrivateMagic = 0x33415352;

    public PrivateKeyInfo DecodePrivateKey(byte[] keyBlob) => new PrivateKeyInfo(ImportRsaParameters(keyBlob, true));

    public byte[] EncodePrivateKey(PrivateKeyInfo privateKeyInfo)
    {
        if (privateKeyInfo == null)
            throw new ArgumentNullException("privateKeyInfo");

        RSAParameters parameters = privateKeyInfo.GetRSAParameters();
        return ExportRsaParameters(ref parameters, true);
    }

    public PublicKeyInfo DecodePublicKey(byte[] keyBlob) => new PublicKeyInfo(ImportRsaParameters(keyBlob, false));

    public byte[] EncodePublicKey(PublicKeyInfo publicKeyInfo)
    {
        if (publicKeyInfo == null)
            throw new ArgumentNullException("publicKeyInfo");

        RSAParameters parameters = publicKeyInfo.GetRSAParameters();
        return ExportRsaParameters(ref parameters, false);
    }

    private byte[] ExportRsaParameters(ref RSAParameters parameters, bool includePrivate)
    {
        // Exponent and Modulus are required for both kinds, P and Q only for private keys; a
        // missing one throws CryptographicException.
        ValidatePublicParameters(ref parameters);
        if (includePrivate)
            ValidatePrivateParameters(ref parameters);

        // E.g. a 3-byte exponent and 256-byte modulus give the header size plus 259 bytes, plus
        // both prime lengths for a private key.
        int size = Marshal.SizeOf(typeof(BCryptNative.BCryptRsaKeyBlobHeader)) + parameters.Exponent.Length + parameters.Modulus.Length;
        if (includePrivate)
            size += parameters.P.Length + parameters.Q.Length;

        byte[] blob = new byte[size];
        BigEndianWriter writer = new BigEndianWriter(blob);

        int magic = includePrivate ? RsaPrivateMagic : RsaPublicMagic;
        writer.WriteDWord(magic);
        // The bit length is the modulus byte count times eight, e.g. 256 bytes give 2048, counting
        // any leading zero bytes.
        int bitLength = parameters.Modulus.Length * 8;
        writer.WriteDWord(bitLength);
        writer.WriteDWord(parameters.Exponent.Length);
        writer.WriteDWord(parameters.Modulus.Length);
        // Public blobs record zero for both prime lengths.
        writer.WriteDWord(includePrivate ? parameters.P.Length : 0);
        writer.WriteDWord(includePrivate ? parameters.Q.Length : 0);
        writer.WriteBytes(parameters.Exponent);
        writer.WriteBytes(parameters.Modulus);
        if (includePrivate)
        {
            writer.WriteBytes(parameters.P);
            writer.WriteBytes(parameters.Q);
        }

        return blob;
    }

    private static void ValidatePublicParameters(ref RSAParameters parameters)
    {
        if (parameters.Exponent == null || parameters.Modulus == null)
            throw new CryptographicException(InvalidRsaParametersMessage);
    }

    private static void ValidatePrivateParameters(ref RSAParameters parameters)
    {
        if (parameters.P == null || parameters.Q == null)
            throw new CryptographicException(InvalidRsaParametersMessage);
    }

    private RSAParameters ImportRsaParameters(byte[] keyBlob, bool includePrivate)
    {
        if (keyBlob == null)
            throw new ArgumentNullException("keyBlob");

        RSAParameters parameters = default(RSAParameters);

        BigEndianWriter reader = new BigEndianWriter(keyBlob);
        ValidateMagic(reader, includePrivate);
        // Skips the bit length; sizes come from the explicit length fields.
        reader.ReadDWord();
        int exponentLength = reader.ReadDWord();
        int modulusLength = reader.ReadDWord();
        int prime1Length = reader.ReadDWord();
        int prime2Length = reader.ReadDWord();
        parameters.Exponent = reader.ReadBytes(exponentLength);
        parameters.Modulus = reader.ReadBytes(modulusLength);

        // Public import stops after the modulus, leaving the private fields of the default struct
        // null.
        if (!includePrivate)
            return parameters;

        parameters.P = reader.ReadBytes(prime1Length);
        parameters.Q = reader.ReadBytes(prime2Length);
        // The rest follows the full private layout: DP and InverseQ take the first prime's length,
        // DQ the second's, and D the modulus length.
        parameters.DP = reader.ReadBytes(prime1Length);
        parameters.DQ = reader.ReadBytes(prime2Length);
        parameters.InverseQ = reader.ReadBytes(prime1Length);
        parameters.D = reader.ReadBytes(modulusLength);

        return parameters;
    }

    /// <summary>
    /// Private import accepts only the full-private magic, so a blob written by
    /// EncodePrivateKey with the plain private magic is rejected here.
    /// </summary>
    private void ValidateMagic(BigEndianWriter reader, bool includePrivate)
    {
        int magic = reader.ReadDWord();

        if (includePrivate && magic != RsaFullPrivateMagic)
            throw new CryptographicException(ExpectedPrivateBlobMessage);

        // Public import requires the exact public magic, so any private blob is rejected.
        if (includePrivate)
            return;

        if (magic != RsaPublicMagic)
            throw new CryptographicException(ExpectedPublicBlobMessage);
    }
}
