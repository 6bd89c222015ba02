/*
 * Converts elliptic-curve keys between ASN.1 key structures and a flat binary blob. The blob
 * starts with a type value, a one-byte coordinate size and three zero bytes, followed by
 * coordinate and scalar fields of that size. The builders write this header with PacketWriter, and
 * the parsers read it back with the same class, check the type and size, and return raw key bytes
 * or an encoded KeyWrapper. A type listed in s_knownAlgorithms is accepted exactly as written. Any
 * other type must have a Tag1 or Tag2 base whose low byte equals GetKeySizeSuffix for the size and
 * key kind. The lookup tables also back extension methods that map one AsnTagValue to a related
 * one.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

internal static class CurveValidator
{
    /// <summary>
    /// Blob types that need no size suffix. IsKnownAlgorithm compares the whole value, so a known
    /// type with any extra low bits set does not match.
    /// </summary>
    static readonly List<AsnTagValue> s_knownAlgorithms = new List<AsnTagValue>
    {
        AsnTagValue.Tag4,
        AsnTagValue.Tag3,
        AsnTagValue.Tag6,
        AsnTagValue.Tag5,
        AsnTagValue.Tag7,
        AsnTagValue.Tag8
    };

    /// <summary>
    /// Tag1, Tag3, Tag4 and Tag7 are the same values that s_invertedAlgorithms maps onto the
    /// s_binaryFieldAlgorithms members, one to one.
    /// </summary>
    static readonly List<AsnTagValue> s_primeFieldAlgorithms = new List<AsnTagValue>
    {
        AsnTagValue.Tag7,
        AsnTagValue.Tag1,
        AsnTagValue.Tag4,
        AsnTagValue.Tag3
    };

    static readonly List<AsnTagValue> s_binaryFieldAlgorithms = new List<AsnTagValue>
    {
        AsnTagValue.Tag8,
        AsnTagValue.Tag2,
        AsnTagValue.Tag6,
        AsnTagValue.Tag5
    };

    /// <summary>
    /// Sends Tag3, Tag4 and Tag7 to Tag4, and Tag5, Tag6 and Tag8 to Tag6. Every dictionary here
    /// has the same nine keys, so any other AsnTagValue makes the indexer throw
    /// KeyNotFoundException.
    /// </summary>
    static readonly Dictionary<AsnTagValue, AsnTagValue> s_pairedAlgorithms = new Dictionary<AsnTagValue, AsnTagValue>
    {
        {AsnTagValue.Unknown, AsnTagValue.Unknown},
        {AsnTagValue.Tag7, AsnTagValue.Tag4},
        {AsnTagValue.Tag8, AsnTagValue.Tag6},
        {AsnTagValue.Tag3, AsnTagValue.Tag4},
        {AsnTagValue.Tag4, AsnTagValue.Tag4},
        {AsnTagValue.Tag5, AsnTagValue.Tag6},
        {AsnTagValue.Tag6, AsnTagValue.Tag6},
        {AsnTagValue.Tag2, AsnTagValue.Tag2},
        {AsnTagValue.Tag1, AsnTagValue.Tag1}
    };

    /// <summary>
    /// Same as s_pairedAlgorithms except that the Tag3/Tag4/Tag7 group resolves to Tag3 instead of
    /// Tag4.
    /// </summary>
    static readonly Dictionary<AsnTagValue, AsnTagValue> s_pairedAlgorithmsAlt = new Dictionary<AsnTagValue, AsnTagValue>
    {
        {AsnTagValue.Unknown, AsnTagValue.Unknown},
        {AsnTagValue.Tag7, AsnTagValue.Tag3},
        {AsnTagValue.Tag8, AsnTagValue.Tag6},
        {AsnTagValue.Tag3, AsnTagValue.Tag3},
        {AsnTagValue.Tag4, AsnTagValue.Tag3},
        {AsnTagValue.Tag5, AsnTagValue.Tag6},
        {AsnTagValue.Tag6, AsnTagValue.Tag6},
        {AsnTagValue.Tag2, AsnTagValue.Tag2},
        {AsnTagValue.Tag1, AsnTagValue.Tag1}
    };

    /// <summary>
    /// Collapses each group onto one representative: Tag3 and Tag4 become Tag7, Tag5 and Tag6
    /// become Tag8, and the rest map to themselves.
    /// </summary>
    static readonly Dictionary<AsnTagValue, AsnTagValue> s_normalizedAlgorithms = new Dictionary<AsnTagValue, AsnTagValue>
    {
        {AsnTagValue.Unknown, AsnTagValue.Unknown},
        {AsnTagValue.Tag7, AsnTagValue.Tag7},
        {AsnTagValue.Tag8, AsnTagValue.Tag8},
        {AsnTagValue.Tag3, AsnTagValue.Tag7},
        {AsnTagValue.Tag4, AsnTagValue.Tag7},
        {AsnTagValue.Tag5, AsnTagValue.Tag8},
        {AsnTagValue.Tag6, AsnTagValue.Tag8},
        {AsnTagValue.Tag2, AsnTagValue.Tag2},
        {AsnTagValue.Tag1, AsnTagValue.Tag1}
    };

    /// <summary>
    /// A pure swap, so inverting twice returns the input; for example, Tag3 goes to Tag5 and back
    /// to Tag3.
    /// </summary>
    static readonly Dictionary<AsnTagValue, AsnTagValue> s_invertedAlgorithms = new Dictionary<AsnTagValue, AsnTagValue>
    {
        {AsnTagValue.Unknown, AsnTagValue.Unknown},
        {AsnTagValue.Tag7, AsnTagValue.Tag8},
        {AsnTagValue.Tag8, AsnTagValue.Tag7},
        {AsnTagValue.Tag3, AsnTagValue.Tag5},
        {AsnTagValue.Tag4, AsnTagValue.Tag6},
        {AsnTagValue.Tag5, AsnTagValue.Tag3},
        {AsnTagValue.Tag6, AsnTagValue.Tag4},
        {AsnTagValue.Tag2, AsnTagValue.Tag1},
        {AsnTagValue.Tag1, AsnTagValue.Tag2}
    };

    /// <summary>
    /// A factory, so a fresh exception is created only when a reader check fails.
    /// </summary>
    static readonly Func<Exception> s_unexpectedBlobData = () => new CryptographicException("Unexpected EC key blob data.");

    public static AsnTagValue GetInvertedAlgorithm(this AsnTagValue algorithm)
    {
        return s_invertedAlgorithms[algorithm];
    }

    public static AsnTagValue GetNormalizedAlgorithm(this AsnTagValue algorithm)
    {
        return s_normalizedAlgorithms[algorithm];
    }

    public static bool IsPrimeFieldAlgorithm(this AsnTagValue algorithm)
    {
        return s_primeFieldAlgorithms.Contains(algorithm);
    }

    public static bool IsBinaryFieldAlgorithm(this AsnTagValue algorithm)
    {
        return s_binaryFieldAlgorithms.Contains(algorithm);
    }

    public static AsnTagValue GetPairedAlgorithm(this AsnTagValue algorithm)
    {
        return s_pairedAlgorithms[algorithm];
    }

    public static AsnTagValue GetPairedAlgorithmAlt(this AsnTagValue algorithm)
    {
        return s_pairedAlgorithmsAlt[algorithm];
    }

    /// <summary>
    /// Output layout is header, public key, a zero section and the private key, each keySize bytes
    /// long. That totals 8 + 3 * keySize bytes, which is exactly what ParseEcPrivateKeyBlob checks.
    /// The type is written without a size suffix.
    /// </summary>
    public static byte[] CreatePrivateKeyBlob(byte[] privateKey, byte[] publicKey, AsnTagValue keyBlobType, int keySize)
    {
        // The caller passes the private key still wrapped; only the raw bytes from tlk go into the
        // blob.
        privateKey = Asn1OctetString.anc(privateKey).tlk;

        var buffer = new byte[keySize];
        // With no public key, the zero-filled buffer fills the public field, so that section also
        // ends up as zeros.
        if (publicKey == null)
        {
            publicKey = buffer;
        }
        else if (publicKey.Length != keySize)
        {
            throw new CryptographicException("Unsupported public key size.");
        }

        if (privateKey.Length != keySize) throw new CryptographicException("Unsupported private key size.");

        var dataWriter = new PacketWriter();
        dataWriter.mtz((int) keyBlobType);
        dataWriter.mto((byte) privateKey.Length);
        dataWriter.mto(0);
        dataWriter.mto(0);
        dataWriter.mto(0);
        dataWriter.muc(publicKey);
        dataWriter.muc(buffer);
        dataWriter.muc(privateKey);

        return dataWriter.mtf();
    }

    /// <summary>
    /// Reverses CreatePrivateKeyBlob, but only for blobs typed exactly Tag4 or Tag6; any other type
    /// falls through to the throw.
    /// </summary>
    public static void ParseEcPrivateKeyBlob(byte[] privateKeyBlob, out byte[] privateKey, out byte[] publicKey)
    {
        var dataReader = new PacketWriter(privateKeyBlob);
        switch ((AsnTagValue) dataReader.vuz())
        {
            case AsnTagValue.Tag4:
            case AsnTagValue.Tag6:
                var keySize = dataReader.vus();
                dataReader.vur(3);

                // Header of 8 bytes plus three keySize sections; for example, keySize 32 requires
                // a 104-byte blob.
                var blobLength = 8 + keySize * 3;
                if (privateKeyBlob.Length != blobLength) throw new CryptographicException("Unexpected EC key blob length.");

                publicKey = new byte[keySize];
                dataReader.vut(publicKey, 0, keySize);
                // Consumes the middle section that CreatePrivateKeyBlob fills with zeros, using
                // s_unexpectedBlobData as the exception source.
                dataReader.mtk(keySize, s_unexpectedBlobData);

                privateKey = new byte[keySize];
                dataReader.vut(privateKey, 0, keySize);
                // Re-wraps the raw scalar, mirroring the unwrap at the start of
                // CreatePrivateKeyBlob.
                privateKey = new Asn1OctetString(privateKey).hvn();
                return;
        }

        throw new CryptographicException("Unsupported EC private key blob.");
    }

    /// <summary>
    /// Decodes an ASN.1 key, then writes the public point's X and Y followed by the private value
    /// from qgf, giving a blob of 8 + 3 * length bytes.
    /// </summary>
    public static byte[] ConvertPublicKeyBlob(byte[] keyData, AsnTagValue keyBlobType, int keySize)
    {
        var key = new KeyWrapper();
        Asn1Helper.mgo(key, keyData);

        var keyValue = key.qgf.tlk;
        var length = keyValue.Length;
        // The suffix is computed before the size check, so for a non-listed type an unsupported
        // length throws "Invalid EC key size" first.
        var suffix = IsKnownAlgorithm(keyBlobType) ? (byte) 0 : GetKeySizeSuffix(length, true);
        if (length != keySize) throw new CryptographicException("Unsupported EC key size.");

        var point = key.PublicKey.fnr;

        if (point.Length == 0) throw new CryptographicException("Invalid EC public key.");
        // Only the uncompressed point form is accepted: a 0x04 prefix and then X and Y of equal
        // length. A 32-byte key therefore needs a 65-byte point.
        if (point[0] != 4) throw new CryptographicException("Unsupported EC key.");
        if (point.Length != keyValue.Length * 2 + 1) throw new CryptographicException("Unexpected EC public key size.");

        var dataWriter = new PacketWriter();
        dataWriter.mtz((int) keyBlobType | suffix);
        dataWriter.mto((byte) keyValue.Length);
        dataWriter.mto(0);
        dataWriter.mto(0);
        dataWriter.mto(0);
        // Skips the 0x04 prefix, so the blob holds only the bare X and Y.
        dataWriter.mtu(point, 1, point.Length - 1);
        dataWriter.muc(keyValue);

        return dataWriter.mtf();
    }

    public static byte[] ParsePrivateKeyBlob(byte[] privateKeyBlob)
    {
        var dataReader = new PacketWriter(privateKeyBlob);
        var blobType = dataReader.vuz();
        // Clears the low byte, which carries the size suffix, leaving the base type for the switch
        // below.
        var baseType = (AsnTagValue) (int) (blobType & 0xFFFFFF00L);

        var keySize = dataReader.vus();
        dataReader.vur(3);

        string curveOid;
        if (IsKnownAlgorithm((AsnTagValue) blobType))
        {
            // A listed type carries no suffix, so the curve identifier is chosen from the size
            // alone (32, 48 or 64 bytes).
            curveOid = GetBrainpoolCurveOid(keySize);
        }
        else
        {
            switch (baseType)
            {
                case AsnTagValue.Tag1:
                case AsnTagValue.Tag2:
                    var suffix = GetKeySizeSuffix(keySize, true);
                    // The low byte must equal the private-key suffix; for example, keySize 48
                    // gives index 3 + 1 = 4, so byte 52 is required.
                    if ((blobType & 0xFF) != suffix) throw new CryptographicException("Unsupported EC private key blob.");
                    curveOid = GetNistCurveOid(keySize);
                    break;
                default:
                    throw new CryptographicException("Unsupported EC private key blob.");
            }
        }

        // Rebuilds the uncompressed point by putting back the 0x04 prefix that the blob omits.
        var publicKey = new byte[1 + keySize * 2];
        publicKey[0] = 4;
        dataReader.vut(publicKey, 1, keySize * 2);

        var privateKey = new byte[keySize];
        dataReader.vut(privateKey, 0, keySize);
        // Any bytes left after the private field make the blob invalid.
        if (dataReader.position != dataReader.end) throw new CryptographicException("Unexpected EC private key blob data.");

        return AsnWriter.aye(new KeyWrapper(privateKey, publicKey, (Rebex.Security.Cryptography.ObjectIdentifier) curveOid));
    }

    /// <summary>
    /// With xCoordinateOnly, keyData is a single coordinate that is written with a zero section
    /// after it, and no suffix is added. Otherwise keyData is a prefixed point, its size comes from
    /// EcKeyConverter.svo, and the public suffix is added for non-listed types.
    /// </summary>
    public static byte[] BuildKeyBlob(byte[] keyData, AsnTagValue keyBlobType, int keySize, bool xCoordinateOnly)
    {
        int length;
        byte suffix;
        if (xCoordinateOnly)
        {
            length = keyData.Length;
            suffix = 0;
        }
        else
        {
            length = EcKeyConverter.svo(keyData);
            suffix = IsKnownAlgorithm(keyBlobType) ? (byte) 0 : GetKeySizeSuffix(length, false);
        }

        if (length != keySize) throw new CryptographicException("Unsupported EC key size.");

        var dataWriter = new PacketWriter();
        dataWriter.mtz((int) keyBlobType | suffix);
        dataWriter.mto((byte) length);
        dataWriter.mto(0);
        dataWriter.mto(0);
        dataWriter.mto(0);
        if (xCoordinateOnly)
        {
            dataWriter.muc(keyData);
            dataWriter.muc(new byte[keySize]);
        }
        else
        {
            // Drops the first byte of the point, matching the prefix that ParsePublicKeyBlob
            // restores.
            dataWriter.mtu(keyData, 1, keyData.Length - 1);
        }

        return dataWriter.mtf();
    }

    /// <summary>
    /// Accepts the same types as ParsePrivateKeyBlob, but checks a non-listed type against the
    /// public suffix, which is one less than the private one.
    /// </summary>
    public static byte[] ParsePublicKeyBlob(byte[] publicKeyBlob, bool xCoordinateOnly)
    {
        var dataReader = new PacketWriter(publicKeyBlob);
        var blobType = dataReader.vuz();
        var keySize = dataReader.vus();
        dataReader.vur(3);

        if (!IsKnownAlgorithm((AsnTagValue) blobType))
        {
            switch ((AsnTagValue) (int) (blobType & 0xFFFFFF00L))
            {
                case AsnTagValue.Tag1:
                case AsnTagValue.Tag2:
                    var suffix = GetKeySizeSuffix(keySize, false);
                    if ((blobType & 0xFF) != suffix) throw new CryptographicException("Unsupported EC public key blob.");
                    break;
                default:
                    throw new CryptographicException("Unsupported EC public key blob.");
            }
        }

        byte[] publicKey;
        if (xCoordinateOnly)
        {
            publicKey = new byte[keySize];
            dataReader.vut(publicKey, 0, keySize);
            // Only one coordinate is returned; the second keySize section is handed to mtk along
            // with the shared exception factory.
            dataReader.mtk(keySize, s_unexpectedBlobData);
        }
        else
        {
            publicKey = new byte[1 + keySize * 2];
            publicKey[0] = 4;
            dataReader.vut(publicKey, 1, keySize * 2);
        }

        if (dataReader.position != dataReader.end) throw new CryptographicException("Unexpected EC public key blob data.");

        return publicKey;
    }

    /// <summary>
    /// Reads only the leading type field; the rest of the blob is not checked.
    /// </summary>
    public static bool IsKnownBlobType(byte[] keyBlob)
    {
        return IsKnownAlgorithm((AsnTagValue) new PacketWriter(keyBlob).vuz());
    }

    static bool IsKnownAlgorithm(AsnTagValue algorithm)
    {
        return s_knownAlgorithms.Contains(algorithm);
    }

    /// <summary>
    /// Maps sizes 32, 48 and 66 to index 1, 3 or 5, adds one for a private key, then offsets by 48.
    /// For example, 66 gives 53 for a public key and 54 for a private key. Any other size throws.
    /// </summary>
    static byte GetKeySizeSuffix(int keySize, bool isPrivate)
    {
        int index;
        switch (keySize)
        {
            case 32:
                index = 1;
                break;
            case 48:
                index = 3;
                break;
            case 66:
                index = 5;
                break;
            default:
                throw new CryptographicException("Invalid EC key size.");
        }

        if (isPrivate) index++;

        return (byte) (index + 48);
    }

    /// <summary>
    /// Supports sizes 32, 48 and 64, while GetNistCurveOid supports 32, 48 and 66.
    /// </summary>
    static string GetBrainpoolCurveOid(int keySize)
    {
        switch (keySize)
        {
            case 32:
                return "1.3.36.3.3.2.8.1.1.7";
            case 48:
                return "1.3.36.3.3.2.8.1.1.11";
            case 64:
                return "1.3.36.3.3.2.8.1.1.13";
            default:
                throw new CryptographicException("Invalid EC key size.");
        }
    }

    /// <summary>
    /// Used only for Tag1 or Tag2 base types whose suffix has already been checked, so the size
    /// here is one that GetKeySizeSuffix accepted.
    /// </summary>
    static string GetNistCurveOid(int keySize)
    {
        switch (keySize)
        {
            case 32:
                return "1.2.840.10045.3.1.7";
            case 48:
                return "1.3.132.0.34";
            case 66:
                return "1.3.132.0.35";
            default:
                throw new CryptographicException("Invalid EC key size.");
        }
    }
}
