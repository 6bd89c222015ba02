/*
 * Wraps native BCrypt calls to hash a byte array, read algorithm properties as integers, structs
 * or key sizes, and derive keys from a secret agreement between a private and a public key handle.
 * It also encodes an RSA public key as a little-endian public key blob. Native buffers and handles
 * are wrapped in safe handles and released through nested using blocks, so each buffer outlives
 * the native object that uses it. Key derivation builds an optional parameter list, then calls the
 * derive function twice: once to learn the output size and once to fill the result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Rebex.Security.Cryptography.Pkcs;


[SecuritySafeCritical]
internal class NativeHashComputer : IDisposable {
    private readonly BCryptAlgorithmName _algorithmIdentifier;
    /// <summary>
    /// Stores only the algorithm name; the native algorithm handle is opened anew in each
    /// ComputeHash call, so nothing needs releasing in Dispose.
    /// </summary>
    public NativeHashComputer(BCryptAlgorithmName algorithm) {
        if (algorithm == null) {
            throw new ArgumentNullException("alg");
        }

        _algorithmIdentifier = algorithm;
    } // NativeHashComputer

    public void Dispose() {
        // Nothing to do, just needs to exist to satisfy the pattern
    } // Dispose

    /// <summary>
    /// Hashes the whole array in one pass; an empty array still runs through every step and yields
    /// a digest of the algorithm's full length.
    /// </summary>
    public byte[] ComputeHash(byte[] data) {
        if (data == null) {
            throw new ArgumentNullException("inputData");
        }

        using (AlgorithmHandle alg = new AlgorithmHandle(_algorithmIdentifier)) {
            // The hash object needs caller-supplied memory of the size reported by the algorithm's
            // object-length property.
            int hashObjectSize = CryptoNativeHelpers.GetIntProperty(BCryptInterop.ObjectLengthProperty, (BCryptInterop.SafeAlgorithmHandle)alg);
            // The buffer's using encloses the hash handle's using, so the memory is freed only
            // after the hash object that lives in it is destroyed.
            using (var hObjPtr = new BCryptInterop.SafeBufferHandle(Marshal.AllocHGlobal(hashObjectSize))) {
                BCryptInterop.SafeHashHandle hashHandle;
                BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptCreateHash((BCryptInterop.SafeAlgorithmHandle)alg, out hashHandle, hObjPtr, hashObjectSize, null, 0, 0));

                using (hashHandle) {
                    BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptHashData(hashHandle, data, data.Length, 0));

                    // The digest length is a 4-byte property, which BitConverter reads in the
                    // machine's byte order.
                    byte[] hashSizePropertyBytes = new byte[4];
                    int numBytesCopied = 0;
                    BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptGetPropertyBytes(
                        hashHandle,
                        "HashDigestLength",
                        hashSizePropertyBytes,
                        hashSizePropertyBytes.Length,
                        ref numBytesCopied,
                        0));

                    int hashSize = BitConverter.ToInt32(hashSizePropertyBytes, 0);
                    byte[] ret = new byte[hashSize];
                    BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptFinishHash(hashHandle, ret, hashSize, 0));
                    return ret;
                }
            }
        }
    } // ComputeHash
} // NativeHashComputer

[SecuritySafeCritical]
internal static class CryptoNativeHelpers {
    /// <summary>
    /// UTF-16 bytes, matching the wide-character string form that property values take in these
    /// calls.
    /// </summary>
    public static readonly byte[] ChainingModeGcmBytes = Encoding.Unicode.GetBytes("ChainingModeGCM");
    private static readonly Dictionary<CipherMode, string> s_chainingModes = new Dictionary<CipherMode, string> {
        {CipherMode.ECB, "ChainingModeECB"},
        {CipherMode.CBC, "ChainingModeCBC"},
    };
    public static BCryptInterop.SafeBufferHandle ZeroBuffer = new BCryptInterop.SafeBufferHandle(IntPtr.Zero);

    public static int BytesToBits(int numBytes) {
        return numBytes * 8;
    }

    /// <summary>
    /// Only ECB and CBC are mapped; any other mode makes the dictionary indexer throw
    /// KeyNotFoundException.
    /// </summary>
    public static string GetChainingModeName(CipherMode cipherMode) {
        return s_chainingModes[cipherMode];
    }

    /// <summary>
    /// Reads a 4-byte property into a temporary buffer and converts it to an int. Status failures
    /// surface as exceptions from ThrowOnNtStatusError.
    /// </summary>
    public static int GetIntProperty(string propertyName, SafeHandle objHandle) {
        if (objHandle == null) {
            throw new ArgumentNullException("objHandle");
        }

        byte[] tempBuffer = new byte[4];
        int lengthOut = 0;
        BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptGetPropertyBytes(objHandle, propertyName, tempBuffer, tempBuffer.Length, ref lengthOut, 0));

        return BitConverter.ToInt32(tempBuffer, 0);
    }

    public static BCryptInterop.TripleCounter GetAuthTagLengths(AlgorithmHandle algHandle) {
       return GetStructFromProperty<BCryptInterop.TripleCounter>("AuthTagLength", (BCryptInterop.SafeAlgorithmHandle)algHandle);
    }

    /// <summary>
    /// The key-lengths property gives one min/max/increment triple, so the result always holds
    /// exactly one KeySizes entry.
    /// </summary>
    public static KeySizes[] GetLegalKeySizes(AlgorithmHandle algHandle) {
       BCryptInterop.TripleOffsets blockLengthsStruct = GetStructFromProperty<BCryptInterop.TripleOffsets>(BCryptInterop.KeyLengthsProperty, (BCryptInterop.SafeAlgorithmHandle)algHandle);
       return new [] {ToKeySize(blockLengthsStruct)};
    }

    public static KeySizes ToKeySize(BCryptInterop.TripleOffsets blockLengthsStruct) {
        return new KeySizes(blockLengthsStruct.MinLength, blockLengthsStruct.MaxLength, blockLengthsStruct.Increment);
    }

    /// <summary>
    /// Maps a digest size in bytes to an identifier: 20 to Sha1, 32 to Sha256 and 64 to Sha512. Any
    /// other size, for example 48, throws ArgumentOutOfRangeException.
    /// </summary>
    public static BCryptInterop.ChainingModeKind GetHashAlgorithmId(int hashSize) {
        switch (hashSize) {
            case 20:
                return BCryptInterop.ChainingModeKind.Sha1;
            case 32:
                return BCryptInterop.ChainingModeKind.Sha256;
            case 64:
                return BCryptInterop.ChainingModeKind.Sha512;
            default:
                throw new ArgumentOutOfRangeException("hashSize");
        }
    }

    /// <summary>
    /// Integer division truncates, so 12 bits gives 1 byte.
    /// </summary>
    public static int BitsToBytes(int numBits) {
        return numBits / 8;
    }

    public static bool IsValidKeySize(int keySizeBits, int minBits, int maxBits) {
        return Guard.IsValidKeySize(keySizeBits, minBits, maxBits);
    }

    /// <summary>
    /// Returns null when neither validator flag is set. Otherwise the caller receives, and must
    /// dispose, an unmanaged buffer paired with its length in bytes.
    /// </summary>
    public static Tuple<BCryptInterop.SafeBufferHandle, int> AllocateProperty(AlgorithmHandle handle) {
        if (!ArgumentValidator.IsSupported && !ArgumentValidator.IsLegacySupported) {
            return null;
        }

        int length = GetIntProperty(BCryptInterop.ObjectLengthProperty, (BCryptInterop.SafeAlgorithmHandle)handle);
        return Tuple.Create(new BCryptInterop.SafeBufferHandle(Marshal.AllocHGlobal(length)), length);
    }

    /// <summary>
    /// The handle is checked for both null and invalid before any memory is allocated.
    /// </summary>
    private static T GetStructFromProperty<T>(string propertyName, SafeHandle algHandle) {
        if (algHandle == null) {
            throw new ArgumentNullException("algHandle");
        }

        if (algHandle.IsInvalid) {
            throw new ArgumentException("algHandle");
        }

        Type typeOfStruct = typeof(T);
        // Uses the marshaled size of T, not its managed size, so the native call writes exactly
        // the struct layout.
        int structSize = Marshal.SizeOf(typeOfStruct);

        using (var safeHandle = new BCryptInterop.SafeBufferHandle(Marshal.AllocHGlobal(structSize))) {
            IntPtr buffPtr = safeHandle.DangerousGetHandle();

            int resultSize = 0;
            BCryptInterop.ThrowOnNtStatusError(BCryptInterop.BCryptGetPropertyPointer(algHandle, propertyName, buffPtr, structSize, ref resultSize, 0));
            // PtrToStructure copies the data into a managed value before the using frees the
            // unmanaged buffer.
            return (T) Marshal.PtrToStructure(buffPtr, typeOfStruct);
        }
    }
} // CryptoNativeHelpers

[SecuritySafeCritical]
internal class NativeKeyDerivationFunction : DerivedKey {
    private readonly BCryptInterop.SafeKeyHandle _publicKey;
    private readonly BCryptInterop.SafeKeyHandle _privateKey;
    private BCryptInterop.SafeSecretHandle _secret;

    public NativeKeyDerivationFunction(BCryptInterop.SafeKeyHandle privateKey, BCryptInterop.SafeKeyHandle publicKey) {
        _privateKey = privateKey;
        _publicKey = publicKey;
    }

    [SecuritySafeCritical]
    private void DisposePublicKey() => _publicKey.Dispose();

    /// <summary>
    /// The public key handle is released only on an explicit dispose, never from the finalizer
    /// path.
    /// </summary>
    internal override void Dispose(bool disposing) {
        if (disposing) {
            DisposePublicKey();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Dispatches on an exact, case-sensitive method name. Each branch runs a fresh secret
    /// agreement, so repeated calls with the same request derive from a newly agreed secret.
    /// </summary>
    public override byte[] DeriveKey(HmacRequest kdfFunction) {
        switch (kdfFunction.Method) {
            case "HASH": {
                return WinHash(kdfFunction);
            }
            case "HMAC": {
                return WinHmac(kdfFunction);
            }
            case "TLS_PRF": {
                return WinTlsPrf(kdfFunction);
            }
            case "TRUNCATE": {
                return WinTruncate();
            }
            default:
                throw new CryptographicException("Unsupported key derivation function.");
        }
    }

    /// <summary>
    /// TRUNCATE takes no parameters, so PerformKdfAlgorithm receives null and uses the empty
    /// descriptor.
    /// </summary>
    private byte[] WinTruncate() {
        using (BCryptInterop.SafeSecretHandle secret = GetSecretOrThrow()) {
            return PerformKdfAlgorithm(null, secret, "TRUNCATE");
        }
    }

    /// <summary>
    /// Parameters are added in this order: hash algorithm, prepend, append, then HMAC key, each
    /// only when set and non-empty. For example, a request with HashAlgorithm 0 and only HmacKey
    /// set yields a one-entry list.
    /// </summary>
    private byte[] WinHmac(HmacRequest function) {
        using (BCryptInterop.SafeSecretHandle secret = GetSecretOrThrow()) {
            var parameters = new List<ManagedBuffer>();

            AddHashAlgorithmIfSpecified(function, parameters);
            AddSecretPrependIfSpecified(function, parameters);
            AddSecretAppendIfSpecified(function, parameters);

            if (function.HmacKey != null && function.HmacKey.Length != 0) {
                var hmacKey = new ManagedBuffer(BCryptInterop.StatusCodeKind.Code3, function.HmacKey);
                parameters.Add(hmacKey);
            }

            return PerformKdfAlgorithm(parameters, secret, "HMAC");
        }
    }

    /// <summary>
    /// Requires a non-empty label and a seed of exactly 64 bytes; a 32-byte seed throws "Invalid
    /// seed." before any secret agreement is done.
    /// </summary>
    private byte[] WinTlsPrf(HmacRequest function) {
        if (function.Label == null || function.Label.Length == 0)
            throw new CryptographicException("Label required.");

        if (function.PrfData == null || function.PrfData.Length != 64)
            throw new CryptographicException("Invalid seed.");

        using (BCryptInterop.SafeSecretHandle secret = GetSecretOrThrow()) {
            var parameters = new List<ManagedBuffer>();
            var label = new ManagedBuffer(BCryptInterop.StatusCodeKind.Code4, function.Label);
            var seed = new ManagedBuffer(BCryptInterop.StatusCodeKind.Code5, function.PrfData);
            parameters.AddRange(new[] {label, seed});

            // A protocol value of zero means none was chosen, so no protocol buffer is sent.
            if (function.PrfFunction != 0) {
                var protocol = new ManagedBuffer(BCryptInterop.StatusCodeKind.Code7, (object)function.PrfFunction);
                parameters.Add(protocol);
            }

            AddHashAlgorithmIfSpecified(function, parameters);
            return PerformKdfAlgorithm(parameters, secret, "TLS_PRF");
        }
    }

    private byte[] WinHash(HmacRequest establishmentData) {
        using (BCryptInterop.SafeSecretHandle secret = GetSecretOrThrow()) {
            var parameters = new List<ManagedBuffer>();

            AddHashAlgorithmIfSpecified(establishmentData, parameters);
            AddSecretPrependIfSpecified(establishmentData, parameters);
            AddSecretAppendIfSpecified(establishmentData, parameters);

            return PerformKdfAlgorithm(parameters, secret, "HASH");
        }
    }

    /// <summary>
    /// A null parameter list means no BufferList is created; a using on a null reference is legal
    /// and disposes nothing.
    /// </summary>
    private static byte[] PerformKdfAlgorithm(List<ManagedBuffer> parameters, BCryptInterop.SafeSecretHandle secret,
        string method) {
        uint cbDerivedKey;

        using (BufferList buffers = parameters != null ? new BufferList(parameters) : null) {
            // The descriptor is built from the buffers, which the using keeps alive across both
            // derive calls.
            BCryptInterop.DeriveParams descriptor = buffers != null ? buffers.BuildDescriptor() : BufferList.EmptyDescriptor;

            // First call passes no output buffer and only reports the required length in
            // cbDerivedKey.
            ThrowIfFailed(BCryptInterop.BCryptDeriveKey(
                secret,
                method,
                ref descriptor,
                null,
                0,
                out cbDerivedKey,
                0));

            byte[] derivedKey = new byte[cbDerivedKey];

            // Second call fills the array sized from the first call, using the same secret, method
            // and descriptor.
            ThrowIfFailed(BCryptInterop.BCryptDeriveKey(
                secret,
                method,
                ref descriptor,
                derivedKey,
                cbDerivedKey,
                out cbDerivedKey,
                0));

            return derivedKey;
        }
    }

    private static void AddSecretAppendIfSpecified(HmacRequest function, List<ManagedBuffer> parameters) {
        if (function.SecretAppend != null && function.SecretAppend.Length != 0) {
            var secretAppend = new ManagedBuffer(BCryptInterop.StatusCodeKind.Code2, function.SecretAppend);
            parameters.Add(secretAppend);
        }
    }

    private static void AddSecretPrependIfSpecified(HmacRequest function, List<ManagedBuffer> parameters) {
        if (function.SecretPrepend != null && function.SecretPrepend.Length != 0) {
            var secretPrepend = new ManagedBuffer(BCryptInterop.StatusCodeKind.Code1, function.SecretPrepend);
            parameters.Add(secretPrepend);
        }
    }

    private static void AddHashAlgorithmIfSpecified(HmacRequest function, List<ManagedBuffer> parameters) {
        // An enum value of zero counts as "not specified". Otherwise the enum member's name string
        // is sent as the parameter.
        if ((int)function.HashAlgorithm != 0) {
            var hashAlgorithm = new ManagedBuffer(BCryptInterop.StatusCodeKind.Code0, function.HashAlgorithm.ToString());
            parameters.Add(hashAlgorithm);
        }
    }

    private static void ThrowIfFailed(uint status) => BCryptInterop.ThrowOnNtStatusError(status);

    /// <summary>
    /// Agrees a secret from the stored private and public keys, storing it in _secret and returning
    /// it. The callers' using blocks dispose it after one derivation.
    /// </summary>
    private BCryptInterop.SafeSecretHandle GetSecretOrThrow() {
        ThrowIfFailed(BCryptInterop.BCryptSecretAgreement(_privateKey, _publicKey, out _secret, 0));
        return _secret;
    }
} // NativeKeyDerivationFunction

internal class RsaPublicKeyExporter : IPublicKeyCodec {
    /// <summary>
    /// Only encoding is implemented; decoding always throws NotSupportedException.
    /// </summary>
    public PublicKeyInfo DecodePublicKey(byte[] data) => throw new NotSupportedException();

    public byte[] EncodePublicKey(PublicKeyInfo publicKeyInfo) {
        if (publicKeyInfo == null) {
            throw new ArgumentNullException("publicKeyInfo");
        }

        RSAParameters rsaParameters = publicKeyInfo.GetRSAPublicKey();
        return ConvertRSAToPublicKeyBlob(ref rsaParameters);
    } // EncodePublicKey

    /// <summary>
    /// Produces the two structs described below, followed by the modulus. The array is sized as the
    /// header struct plus the modulus length, so a 256-byte modulus adds 256 bytes after the
    /// header.
    /// </summary>
    private byte[] ConvertRSAToPublicKeyBlob(ref RSAParameters parameters) {
        // Some basic sanity checks
        RsaParameterValidator.ValidateRsaParameters(ref parameters);

        // BLOB header format
        //
        // typedef struct _BLOBHEADER {
        //    BYTE bType;
        //    BYTE bVersion;
        //    WORD reserved;
        //    ALG_ID aiKeyAlg;
        // } BLOBHEADER;

        // Format of RSA key
        //
        // typedef struct _RSAPUBKEY {
        //    DWORD magic;
        //    DWORD keySize;           // number of bits in modulus
        //    DWORD exponent;          // public exponent (must fit in DWORD)
        // } RSAPUBKEY;

        var buf = new PacketWriter(new byte[Marshal.SizeOf(typeof(CngNative.PublicKeyBlobHeader)) + parameters.Modulus.Length]);
        // bType and bVersion of the BLOBHEADER, followed by its zero reserved WORD.
        buf.AddInt8(6);
        buf.AddInt8(2);
        buf.AddInt16(0);
        // aiKeyAlg, then the RSAPUBKEY magic value, written exactly as given.
        buf.AddInt32(41984);
        buf.AddInt32(826364754);
        // keySize counts bits from the modulus byte length: 256 bytes gives 2048.
        int modulusBits = parameters.Modulus.Length * 8;
        buf.AddInt32(modulusBits);

        // Copy the exponent into the target array, aligning it against the right edge
        byte[] rgbExp = new byte[4];
        // Right-aligns the big-endian exponent in 4 bytes. For example {01,00,01} becomes
        // {00,01,00,01}, and the reverse below turns it into {01,00,01,00}.
        Array.Copy(parameters.Exponent, 0, rgbExp, rgbExp.Length - parameters.Exponent.Length, parameters.Exponent.Length);

        // Make endian flip from big-endian to little-endian
        Array.Reverse(rgbExp, 0, rgbExp.Length);
        buf.AddBlock(rgbExp);

        // the RSAPubKey is followed by the BigInteger modulus, in little-endian form
        byte[] rgbMod = BufferUtil.Copy(parameters.Modulus, 0, parameters.Modulus.Length);
        Array.Reverse(rgbMod, 0, rgbMod.Length);
        buf.AddBlock(rgbMod);

        return buf.GetBytes();
    } // ConvertRSAToPublicKeyBlob
} // RsaPublicKeyExporter
