/*
 * Converts elliptic-curve keys between a fixed binary blob layout and ASN.1 key structures, and
 * maps curve kinds to related kinds through lookup tables. Every blob starts with an 8-byte
 * big-endian header: a 32-bit kind whose low byte may carry a size marker for non-generic curves,
 * then a one-byte coordinate size and three zero bytes. Fixed-size key fields follow the header.
 * Writers build blobs with BigEndianWriter, and readers walk them with the same class, checking
 * kind, marker and total length before returning fields. Writers and readers mirror each other's
 * field order, so a layout change in one must be repeated in its partner.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using Rebex;
using Rebex.Security.Cryptography;

internal static class EcKeyBlobs
{
    /// <summary>
    /// Blobs with these kinds carry no size marker, and readers compare the whole 32-bit value
    /// against this list, so a generic kind combined with a nonzero marker byte would no longer
    /// match.
    /// </summary>
    private static List<CurveKind> GenericCurves = new List<CurveKind>()
    {
        CurveKind.BrainpoolABlob, CurveKind.BrainpoolA, CurveKind.BrainpoolBBlob,
        CurveKind.BrainpoolB, CurveKind.BrainpoolAAlias, CurveKind.BrainpoolBAlias
    };

    /// <summary>
    /// Read only by IsImportableCurve; this list and ExportableCurves share no kinds.
    /// </summary>
    private static List<CurveKind> ImportableCurves = new List<CurveKind>()
    {
        CurveKind.BrainpoolAAlias, CurveKind.NistA, CurveKind.BrainpoolABlob, CurveKind.BrainpoolA
    };

    private static List<CurveKind> ExportableCurves = new List<CurveKind>()
    {
        CurveKind.BrainpoolBAlias, CurveKind.NistB, CurveKind.BrainpoolBBlob, CurveKind.BrainpoolB
    };

    /// <summary>
    /// The four mapping tables each list the same nine kinds, with None mapped to itself; a kind
    /// missing from a table makes the indexer lookup throw KeyNotFoundException instead of
    /// returning a default.
    /// </summary>
    private static Dictionary<CurveKind, CurveKind> PublicCurves = new Dictionary<CurveKind, CurveKind>()
    {
        { CurveKind.None, CurveKind.None },
        { CurveKind.BrainpoolAAlias, CurveKind.BrainpoolABlob },
        { CurveKind.BrainpoolBAlias, CurveKind.BrainpoolBBlob },
        { CurveKind.BrainpoolA, CurveKind.BrainpoolABlob },
        { CurveKind.BrainpoolABlob, CurveKind.BrainpoolABlob },
        { CurveKind.BrainpoolB, CurveKind.BrainpoolBBlob },
        { CurveKind.BrainpoolBBlob, CurveKind.BrainpoolBBlob },
        { CurveKind.NistB, CurveKind.NistB },
        { CurveKind.NistA, CurveKind.NistA }
    };

    private static Dictionary<CurveKind, CurveKind> PrivateCurves = new Dictionary<CurveKind, CurveKind>()
    {
        { CurveKind.None, CurveKind.None },
        { CurveKind.BrainpoolAAlias, CurveKind.BrainpoolA },
        { CurveKind.BrainpoolBAlias, CurveKind.BrainpoolBBlob },
        { CurveKind.BrainpoolA, CurveKind.BrainpoolA },
        { CurveKind.BrainpoolABlob, CurveKind.BrainpoolA },
        { CurveKind.BrainpoolB, CurveKind.BrainpoolBBlob },
        { CurveKind.BrainpoolBBlob, CurveKind.BrainpoolBBlob },
        { CurveKind.NistB, CurveKind.NistB },
        { CurveKind.NistA, CurveKind.NistA }
    };

    private static Dictionary<CurveKind, CurveKind> PublicAliases = new Dictionary<CurveKind, CurveKind>()
    {
        { CurveKind.None, CurveKind.None },
        { CurveKind.BrainpoolAAlias, CurveKind.BrainpoolAAlias },
        { CurveKind.BrainpoolBAlias, CurveKind.BrainpoolBAlias },
        { CurveKind.BrainpoolA, CurveKind.BrainpoolAAlias },
        { CurveKind.BrainpoolABlob, CurveKind.BrainpoolAAlias },
        { CurveKind.BrainpoolB, CurveKind.BrainpoolBAlias },
        { CurveKind.BrainpoolBBlob, CurveKind.BrainpoolBAlias },
        { CurveKind.NistB, CurveKind.NistB },
        { CurveKind.NistA, CurveKind.NistA }
    };

    private static Dictionary<CurveKind, CurveKind> Counterparts = new Dictionary<CurveKind, CurveKind>()
    {
        { CurveKind.None, CurveKind.None },
        { CurveKind.BrainpoolAAlias, CurveKind.BrainpoolBAlias },
        { CurveKind.BrainpoolBAlias, CurveKind.BrainpoolAAlias },
        { CurveKind.BrainpoolA, CurveKind.BrainpoolB },
        { CurveKind.BrainpoolABlob, CurveKind.BrainpoolBBlob },
        { CurveKind.BrainpoolB, CurveKind.BrainpoolA },
        { CurveKind.BrainpoolBBlob, CurveKind.BrainpoolABlob },
        { CurveKind.NistB, CurveKind.NistA },
        { CurveKind.NistA, CurveKind.NistB }
    };

    /// <summary>
    /// A factory is stored instead of one shared exception, so each call creates a new exception
    /// object.
    /// </summary>
    private static Func<Exception> BlobDataError = () => new CryptographicException("Unexpected EC key blob data.");

    /// <summary>
    /// Returns the counterpart of the given curve kind.
    /// </summary>
    public static CurveKind GetCounterpart(this CurveKind kind)
    {
        // Pairs each kind with the other letter of the same family, for example NistA with NistB,
        // so applying it twice returns the input.
        return Counterparts[kind];
    }

    /// <summary>
    /// Returns the alias of the given curve kind.
    /// </summary>
    public static CurveKind GetPublicAlias(this CurveKind kind)
    {
        // For example, BrainpoolABlob and BrainpoolA both map to BrainpoolAAlias, while Nist kinds
        // and None map to themselves.
        return PublicAliases[kind];
    }

    /// <summary>
    /// Returns true for importable curve kinds.
    /// </summary>
    public static bool IsImportableCurve(this CurveKind kind)
    {
        return ImportableCurves.Contains(kind);
    }

    /// <summary>
    /// Returns true for exportable curve kinds.
    /// </summary>
    public static bool IsExportableCurve(this CurveKind kind)
    {
        return ExportableCurves.Contains(kind);
    }

    /// <summary>
    /// Returns the public curve kind for the given curve kind.
    /// </summary>
    public static CurveKind ToPublicCurve(this CurveKind kind)
    {
        // Brainpool kinds map to their Blob form, for example BrainpoolAAlias to BrainpoolABlob,
        // while Nist kinds and None are unchanged.
        return PublicCurves[kind];
    }

    /// <summary>
    /// Returns the private curve kind for the given curve kind.
    /// </summary>
    public static CurveKind ToPrivateCurve(this CurveKind kind)
    {
        // For example, BrainpoolAAlias and BrainpoolABlob both become BrainpoolA, while Nist kinds
        // and None are unchanged.
        return PrivateCurves[kind];
    }

    /// <summary>
    /// Builds a private key blob from a private key and an optional public key.
    /// </summary>
    public static byte[] BuildPrivateKeyBlob(byte[] privateKey, byte[] publicKey, CurveKind kind, int size)
    {
        byte[] zeros;

        // The private key is unwrapped through KeyBlob.Parse, and the size check below applies to
        // the unwrapped Data, not to the original argument.
        privateKey = KeyBlob.Parse(privateKey).Data;
        // One zero buffer serves as the placeholder public key when none is given and also as the
        // padding field between the public and private keys.
        zeros = new byte[size];

        // A null public key is written as size zero bytes, so the blob is 8 + 3 * size bytes
        // either way; for size 32 that is 104.
        if (publicKey == null)
        {
            publicKey = zeros;
        }
        else if (publicKey.Length != size)
            throw new CryptographicException("Unsupported public key size.");

        if (privateKey.Length != size)
            throw new CryptographicException("Unsupported private key size.");

        // <kind> <size> 0 0 0 <public key> <zeros> <private key>
        BigEndianWriter writer;
        writer = new BigEndianWriter();
        // The kind is written unchanged, with no size marker in its low byte.
        writer.WriteInt32((int)kind);
        writer.WriteByte((byte)privateKey.Length);
        writer.WriteByte(0);
        writer.WriteByte(0);
        writer.WriteByte(0);
        writer.WriteBytes(publicKey);
        writer.WriteBytes(zeros);
        writer.WriteBytes(privateKey);

        return writer.ToArray();
    }

    /// <summary>
    /// Splits a private key blob into its private and public key.
    /// </summary>
    public static void ParsePrivateKeyBlob(byte[] blob, out byte[] privateKey, out byte[] publicKey)
    {
        int size, expectedLength;
        BigEndianWriter reader;

        // BigEndianWriter is built over the existing array and used here as a reader.
        reader = new BigEndianWriter(blob);

        // Only the two Brainpool Blob kinds are accepted, matched on the full 32-bit value, so a
        // kind with a marker byte falls through to the exception.
        switch ((CurveKind)reader.ReadInt32())
        {
            case CurveKind.BrainpoolABlob:
            case CurveKind.BrainpoolBBlob:
                size = reader.ReadByte();
                reader.Skip(3);

                // Validate data length
                expectedLength = 8 + size * 3;
                if (blob.Length != expectedLength)
                    throw new CryptographicException("Unexpected EC key blob length.");

                publicKey = new byte[size];
                reader.Read(publicKey, 0, size);

                // The middle field must be the zero padding that BuildPrivateKeyBlob writes; any
                // other content raises BlobDataError.
                reader.SkipZeros(size, BlobDataError);

                privateKey = new byte[size];
                reader.Read(privateKey, 0, size);
                // The raw private bytes are wrapped back into a KeyBlob, reversing the
                // KeyBlob.Parse step in BuildPrivateKeyBlob.
                privateKey = new KeyBlob(privateKey).ToArray();
                return;
        }

        throw new CryptographicException("Unsupported EC private key blob.");
    }

    /// <summary>
    /// Converts an ASN.1-encoded EC key to a key blob.
    /// </summary>
    public static byte[] ExportPublicKeyBlob(byte[] data, CurveKind kind, int expectedSize)
    {
        AsnKeyInfo info;
        byte[] privateKey, publicKey;
        int size;
        byte marker;
        BigEndianWriter writer;

        info = new AsnKeyInfo();
        Asn1Codec.Decode(info, data);

        privateKey = info.PrivateKey;
        size = privateKey.Length;
        // The marker is computed before the size comparison, so for a non-generic kind a size
        // other than 32, 48 or 66 fails here with "Invalid EC key size." even if it equals
        // expectedSize.
        marker = IsGenericCurve(kind) ? (byte)0 : GetSizeMarker(size, true);

        if (size != expectedSize)
            throw new CryptographicException("Unsupported EC key size.");

        publicKey = info.PublicKey;

        if (publicKey.Length == 0)
            throw new CryptographicException("Invalid EC public key.");

        // The public key must be tag byte 4 followed by X and Y of size bytes each, which gives
        // the length 2 * size + 1 checked next; for size 32 that is 65 bytes.
        if (publicKey[0] != 4)
            throw new CryptographicException("Unsupported EC key.");

        if (publicKey.Length != privateKey.Length * 2 + 1)
            throw new CryptographicException("Unexpected EC public key size.");

        // <kind> <size> 0 0 0 <public key> <private key>
        writer = new BigEndianWriter();
        // The marker goes into the low byte, which readers later mask off with ~0xFF; for example,
        // a size-48 key with a private part gets 0x34.
        writer.WriteInt32((int)kind | marker);
        writer.WriteByte((byte)privateKey.Length);
        writer.WriteByte(0);
        writer.WriteByte(0);
        writer.WriteByte(0);
        // The tag byte is dropped, leaving only X and Y, and ConvertPrivateKeyBlob restores it;
        // the blob totals 8 + 3 * size bytes.
        writer.Write(publicKey, 1, publicKey.Length - 1);
        writer.WriteBytes(privateKey);
        return writer.ToArray();
    }

    /// <summary>
    /// Converts a private key blob to an ASN.1-encoded EC key.
    /// </summary>
    public static byte[] ConvertPrivateKeyBlob(byte[] blob)
    {
        int value, size;
        CurveKind kind;
        string oid;
        byte[] publicKey, privateKey;
        BigEndianWriter reader;
        reader = new BigEndianWriter(blob);
        value = reader.ReadInt32();
        // The kind is taken with its low byte cleared, while the generic test below uses the
        // unmasked value, so generic kinds are recognised only when their marker byte is zero.
        kind = (CurveKind)(value & ~0xFF);

        size = reader.ReadByte();
        reader.Skip(3);

        // Generic kinds skip the marker check and take their OID from the size alone, so only
        // sizes 32, 48 and 64 pass.
        if (IsGenericCurve((CurveKind)value))
        {
            oid = GetBrainpoolOid(size);
        }
        else
        {
            switch (kind)
            {
                case CurveKind.NistA:
                case CurveKind.NistB:
                    // The marker must be the with-private-key variant for this size; size 32 needs
                    // 0x32, and the public-only 0x31 is rejected.
                    if ((value & 0xFF) != GetSizeMarker(size, true))
                        throw new CryptographicException("Unsupported EC private key blob.");
                    oid = GetNistOid(size);
                    break;

                default:
                    throw new CryptographicException("Unsupported EC private key blob.");
            }
        }

        // The tag byte 4 removed on export is restored, making the point 1 + 2 * size bytes again.
        publicKey = new byte[1 + size * 2];
        publicKey[0] = 4;
        reader.Read(publicKey, 1, size * 2);

        privateKey = new byte[size];
        reader.Read(privateKey, 0, size);

        // The blob must end exactly after the private key; trailing bytes are rejected rather than
        // ignored.
        if (reader.Position != reader.Length)
            throw new CryptographicException("Unexpected EC private key blob data.");

        return Asn1Visitor.Write(new AsnKeyInfo(privateKey, publicKey, (ObjectIdentifier)oid));
    }

    /// <summary>
    /// Returns the brainpool curve OID for a given key size.
    /// </summary>
    private static string GetBrainpoolOid(int size)
    {
        // Accepts 64 where GetNistOid accepts 66, so the valid sizes depend on which branch picks
        // the OID.
        switch (size)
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
    /// Returns the NIST curve OID for a given key size.
    /// </summary>
    private static string GetNistOid(int size)
    {
        // Accepts the same three sizes as GetSizeMarker, so the marker check and this lookup
        // reject the same inputs.
        switch (size)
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

    /// <summary>
    /// Encodes a private key or a public point into a key blob.
    /// </summary>
    public static byte[] EncodeEcPrivateBlob(byte[] key, CurveKind kind, int expectedSize, bool isPrivate)
    {
        int size;
        byte marker;
        byte[] zeros;
        BigEndianWriter writer;

        // Private keys use their raw length and always get marker 0, even for non-generic kinds;
        // public points take their size from EcCurveHelper.GetKeySize and get the public-only
        // marker.
        if (isPrivate)
        {
            size = key.Length;
            marker = 0;
        }
        else
        {
            size = EcCurveHelper.GetKeySize(key);
            marker = IsGenericCurve(kind) ? (byte)0 : GetSizeMarker(size, false);
        }

        if (size != expectedSize)
            throw new CryptographicException("Unsupported EC key size.");

        writer = new BigEndianWriter();
        writer.WriteInt32((int)kind | marker);
        writer.WriteByte((byte)size);
        writer.WriteByte(0);
        writer.WriteByte(0);
        writer.WriteByte(0);

        if (isPrivate)
        {
            // The private layout is the header, the key, then expectedSize zero bytes, which
            // ParsePublicKeyBlob checks with SkipZeros; for size 32 that is 72 bytes.
            writer.WriteBytes(key);

            zeros = new byte[expectedSize];
            writer.WriteBytes(zeros);
        }
        else
        {
            // Skip the point encoding tag
            writer.Write(key, 1, key.Length - 1);
        }

        // Both layouts come to 8 + 2 * size bytes: the key plus padding, or X plus Y.
        return writer.ToArray();
    }

    /// <summary>
    /// Reads a private key or a public point from a key blob.
    /// </summary>
    public static byte[] ParsePublicKeyBlob(byte[] blob, bool isPrivate)
    {
        int value, size;
        byte[] result;
        BigEndianWriter reader;

        reader = new BigEndianWriter(blob);

        value = reader.ReadInt32();
        size = reader.ReadByte();
        reader.Skip(3);

        // A non-generic kind must be a Nist kind carrying the public-only marker for its size,
        // even when isPrivate is true; size 66 requires 0x35.
        if (!IsGenericCurve((CurveKind)value))
        {
            switch ((CurveKind)(value & ~0xFF))
            {
                case CurveKind.NistA:
                case CurveKind.NistB:
                    if ((value & 0xFF) != GetSizeMarker(size, false))
                        throw new CryptographicException("Unsupported EC public key blob.");
                    break;

                default:
                    throw new CryptographicException("Unsupported EC public key blob.");
            }
        }

        // A private blob holds size key bytes followed by size zero bytes, while a public blob
        // holds 2 * size coordinate bytes, rebuilt here behind tag byte 4.
        if (isPrivate)
        {
            result = new byte[size];
            reader.Read(result, 0, size);
            reader.SkipZeros(size, BlobDataError);
        }
        else
        {
            // C+X+Y
            result = new byte[1 + size * 2];
            result[0] = 4;
            reader.Read(result, 1, size * 2);
        }

        // Any bytes left after the expected fields make the blob invalid.
        if (reader.Position != reader.Length)
            throw new CryptographicException("Unexpected EC public key blob data.");

        return result;
    }

    /// <summary>
    /// Returns true if the given key blob's curve kind is a generic one (a named curve, no size digit).
    /// </summary>
    public static bool IsGenericKeyBlob(byte[] blob)
    {
        // Only the first four bytes are read, and the comparison uses the whole value, marker byte
        // included.
        return IsGenericCurve((CurveKind)new BigEndianWriter(blob).ReadInt32());
    }

    /// <summary>
    /// Returns true if the given curve kind is a generic one.
    /// </summary>
    private static bool IsGenericCurve(CurveKind kind)
    {
        return GenericCurves.Contains(kind);
    }

    /// <summary>
    /// Returns the size marker byte for a key size.
    /// </summary>
    private static byte GetSizeMarker(int size, bool hasPrivateKey)
    {
        // Worked values: size 32 gives 0x31, or 0x32 with a private key; 48 gives 0x33 or 0x34; 66
        // gives 0x35 or 0x36. The odd base values leave room for the +1 private variant, so all
        // six results stay distinct.
        int marker;
        switch (size)
        {
            case 32: marker = 1; break;
            case 48: marker = 3; break;
            case 66: marker = 5; break;

            default: throw new CryptographicException("Invalid EC key size.");
        }

        if (hasPrivateKey)
            marker++;

        return (byte)(marker + 0x30);
    }
}
