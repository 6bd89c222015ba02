/*
 * Declares the CNG names, the Bcrypt.dll entry points and the handle and blob types that the
 * crypto code builds on. Each native call returns a uint status, and CheckStatus turns any
 * non-zero status into a CryptographicException. Handles start with BCryptOpenAlgorithmProvider,
 * which yields an IBCryptHandle. From it the code gets key handles by import or generation, hash
 * handles through BCryptCreateHash, and secret handles through BCryptSecretAgreement, which
 * BCryptDeriveKey then consumes. The SafeBCryptHandle subclasses release through their matching
 * destroy call. Buffers held in BCryptNativeHandle are freed with FreeHGlobal, so they must come
 * from unmanaged global allocation.
 */
using System;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

/// <summary>
/// CNG (bcrypt) interop: algorithm and property names, native calls and handle types.
/// </summary>
[SuppressUnmanagedCodeSecurity]
internal partial class BCryptNative
{
    /// <summary>
    /// CheckStatus throws exactly this text for the authentication tag status, so callers
    /// matching on it depend on this wording.
    /// </summary>
    public const string AuthTagMismatchMessage = "Authentication tag check failed.";

    // Key Derivation Functions

    public const string HashName = "HASH";
    public const string HmacName = "HMAC";
    public const string TlsPrfName = "TLS_PRF";
    /// <summary>
    /// Holds the same text as Sp800ConcatAlgorithmName below, so the string appears under both the
    /// KDF names and the algorithm names.
    /// </summary>
    public const string Sp800ConcatName = "SP800_56A_CONCAT";
    public const string TruncateName = "TRUNCATE";

    // Blob Types

    public const string PublicBlobName = "PUBLICBLOB";
    public const string PrivateBlobName = "PRIVATEBLOB";
    public const string DhPublicBlobName = "DHPUBLICBLOB";
    public const string DhPrivateBlobName = "DHPRIVATEBLOB";
    /// <summary>
    /// The CAPI-prefixed blob names select the legacy CryptoAPI blob layout rather than the native
    /// CNG one for the same key type.
    /// </summary>
    public const string CapiDhPublicBlobName = "CAPIDHPUBLICBLOB";
    public const string CapiDhPrivateBlobName = "CAPIDHPRIVATEBLOB";
    public const string DsaPublicBlobName = "DSAPUBLICBLOB";
    public const string DsaPrivateBlobName = "DSAPRIVATEBLOB";
    public const string CapiDsaPublicBlobName = "CAPIDSAPUBLICBLOB";
    public const string CapiDsaPrivateBlobName = "CAPIDSAPRIVATEBLOB";
    public const string V2CapiDsaPublicBlobName = "V2CAPIDSAPUBLICBLOB";
    public const string V2CapiDsaPrivateBlobName = "V2CAPIDSAPRIVATEBLOB";
    public const string EccPublicBlobName = "ECCPUBLICBLOB";
    public const string CapiPublicBlobName = "CAPIPUBLICBLOB";
    public const string CapiPrivateBlobName = "CAPIPRIVATEBLOB";
    public const string EccPrivateBlobName = "ECCPRIVATEBLOB";
    public const string RsaPublicBlobName = "RSAPUBLICBLOB";
    public const string RsaPrivateBlobName = "RSAPRIVATEBLOB";
    /// <summary>
    /// The full private RSA blob also carries the CRT values and the private exponent, so it is
    /// larger than the RsaPrivateBlobName blob for the same key.
    /// </summary>
    public const string RsaFullPrivateBlobName = "RSAFULLPRIVATEBLOB";

    /// <summary>
    /// Property name for the named curve of an ECDH or ECDSA provider or key; its value is one of
    /// the curve names below, such as brainpoolP256r1.
    /// </summary>
    public const string EccCurveNameProperty = "ECCCurveName";

    // Algorithm Names

    public const string TripleDesName = "3DES";
    public const string TripleDes112Name = "3DES_112";
    public const string AesName = "AES";
    public const string AesCmacName = "AES-CMAC";
    public const string AesGmacName = "AES-GMAC";
    public const string CapiKdfName = "CAPI_KDF";
    public const string DesName = "DES";
    public const string DesxName = "DESX";
    public const string DhName = "DH";
    public const string DsaName = "DSA";
    public const string EcdsaName = "ECDSA";
    /// <summary>
    /// Unsuffixed ECDH and ECDSA need a curve set through EccCurveNameProperty before a key pair is
    /// generated; the _P256, _P384 and _P521 names fix the curve in the algorithm itself.
    /// </summary>
    public const string EcdhName = "ECDH";
    public const string EcdhP256Name = "ECDH_P256";
    public const string EcdhP384Name = "ECDH_P384";
    public const string EcdhP521Name = "ECDH_P521";
    public const string EcdsaP256Name = "ECDSA_P256";
    public const string EcdsaP384Name = "ECDSA_P384";
    public const string EcdsaP521Name = "ECDSA_P521";
    /// <summary>
    /// Curve names are mixed case and differ from the algorithm names; they are values for
    /// EccCurveNameProperty, not algorithms to open.
    /// </summary>
    public const string BrainpoolP256r1Name = "brainpoolP256r1";
    public const string BrainpoolP384r1Name = "brainpoolP384r1";
    public const string BrainpoolP512r1Name = "brainpoolP512r1";
    public const string Secp256k1Name = "secP256k1";
    public const string Secp256r1Name = "secP256r1";
    public const string Secp384r1Name = "secP384r1";
    public const string Curve25519Name = "curve25519";
    public const string Secp521r1Name = "secP521r1";
    public const string Md2Name = "MD2";
    public const string Md4Name = "MD4";
    public const string Md5Name = "MD5";
    public const string Rc2Name = "RC2";
    public const string Rc4Name = "RC4";
    public const string RngName = "RNG";
    public const string DualEcRngName = "DUALECRNG";
    public const string Fips186DsaRngName = "FIPS186DSARNG";
    public const string RsaName = "RSA";
    public const string RsaSignName = "RSA_SIGN";
    public const string Sha1Name = "SHA1";
    public const string Sha256Name = "SHA256";
    public const string Sha384Name = "SHA384";
    public const string Sha512Name = "SHA512";
    public const string Sp800108CtrHmacName = "SP800_108_CTR_HMAC";
    public const string Sp800ConcatAlgorithmName = "SP800_56A_CONCAT";
    public const string Pbkdf2Name = "PBKDF2";

    // Property Identifiers

    public const string KeyDataBlobProperty = "KeyDataBlob";
    public const string HashDigestLengthProperty = "HashDigestLength";
    /// <summary>
    /// The three ChainingMode strings are values written to ChainingModeProperty, not property
    /// names themselves.
    /// </summary>
    public const string ChainingModeCbcValue = "ChainingModeCBC";
    public const string ChainingModeGcmValue = "ChainingModeGCM";
    public const string ChainingModeEcbValue = "ChainingModeECB";
    /// <summary>
    /// Reading this property yields three ints that match the AuthTagLengths layout below.
    /// </summary>
    public const string AuthTagLengthProperty = "AuthTagLength";
    public const string BlockLengthProperty = "BlockLength";
    public const string ChainingModeProperty = "ChainingMode";

    // Secret Agreement

    public const string DhParametersProperty = "DHParameters";

    /// <summary>
    /// Reading KeyLengths yields three ints that match NativeKeySizes; ObjectLength gives the
    /// buffer size a key or hash object needs.
    /// </summary>
    public static string KeyLengths = "KeyLengths";
    public static string ObjectLength = "ObjectLength";

    /// <summary>
    /// Takes a raw IntPtr because it is called from BCryptKeyHandle.ReleaseHandle, where only the
    /// raw handle value is available.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptDestroyKey", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptDestroyKey(
        IntPtr hKey);

    // Open CNG Algorithm Handles

    [DllImport("Bcrypt.dll", EntryPoint = "BCryptOpenAlgorithmProvider", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptOpenAlgorithmProvider(
        out IBCryptHandle phAlgorithm,
        string pszAlgId,
        string pszImplementation,
        uint dwFlags);

    /// <summary>
    /// Same raw-pointer form as BCryptDestroyKey, used by IBCryptHandle.ReleaseHandle, which always
    /// passes 0 as the flags.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptCloseAlgorithmProvider", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptCloseAlgorithmProvider(
        IntPtr hAlgoriothm,
        int dwFlags);

    // Asymmetric Key Handles

    [DllImport("Bcrypt.dll", EntryPoint = "BCryptFinalizeKeyPair", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptFinalizeKeyPair(
        BCryptKeyHandle hKey,
        uint dwFlags);

    /// <summary>
    /// With a null pbOutput and a cbOutput of 0, CNG reports the needed size in pcbResult, so an
    /// export takes two calls: first for the size, then for the data.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptExportKey", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptExportKey(
        BCryptKeyHandle hKey,
        BCryptKeyHandle hExportKey,
        [MarshalAs(UnmanagedType.LPWStr)] string pszBlobType,
        [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput,
        uint cbOutput,
        out uint pcbResult,
        uint dwFlags);

    /// <summary>
    /// Imports a symmetric key blob; pbKeyData and cbKeyData describe an optional caller buffer for
    /// the key object.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptImportKey", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptImportKey(
        IBCryptHandle hAlgorithm,
        BCryptKeyHandle hImportKey,
        [MarshalAs(UnmanagedType.LPWStr)] string pszBlobType,
        out BCryptKeyHandle phKey,
        byte[] pbInput,
        int cbInput,
        byte[] pbKeyData,
        int cbKeyData,
        uint dwFlags);

    /// <summary>
    /// Asymmetric counterpart of BCryptImportKey with no key object buffer, so unless SetKeyObject
    /// is called later, releasing the handle destroys only the native key. On failure the out
    /// handle stays zero and IsInvalid is true.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptImportKeyPair", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptImportKeyPair(
        IBCryptHandle hAlgorithm,
        BCryptKeyHandle hImportKey,
        [MarshalAs(UnmanagedType.LPWStr)] string pszBlobType,
        out BCryptKeyHandle phKey,
        byte[] pbInput,
        int cbInput,
        uint dwFlags);

    // Secret Agreement

    [DllImport("Bcrypt.dll", EntryPoint = "BCryptSecretAgreement", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptSecretAgreement(
        BCryptKeyHandle hPrivKey,
        BCryptKeyHandle hPubKey,
        out NativeResultHandle phAgreedSecret,
        uint dwFlags);

    /// <summary>
    /// Raw-pointer form used by NativeResultHandle.ReleaseHandle.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptDestroySecret", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptDestroySecret(
        IntPtr hSharedSecret);

    /// <summary>
    /// Turns an agreed secret into key bytes using one of the KDF names; pParameterList is a
    /// DeriveParams whose Buffers point to KeyGenParams entries. A null pbDerivedKey asks only for
    /// the length in pcbResult.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptDeriveKey", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptDeriveKey(
        NativeResultHandle hSharedSecret,
        string pwszKDF,
        [In] ref DeriveParams pParameterList,
        [Out, MarshalAs(UnmanagedType.LPArray)] byte[] pbDerivedKey,
        uint cbDerivedKey,
        out uint pcbResult,
        uint dwFlags);

    /// <summary>
    /// dwLength is the key size in bits. The new key pair cannot be used until
    /// BCryptFinalizeKeyPair has run on it, and properties such as the curve name must be set
    /// before that.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptGenerateKeyPair", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptGenerateKeyPair(
        IBCryptHandle hAlgorithm,
        out BCryptKeyHandle phKey,
        int dwLength,
        uint dwFlags);

    /// <summary>
    /// pbHashObject is an unmanaged buffer of ObjectLength bytes that CNG uses for the hash state,
    /// so it must stay allocated until the NativeKeyHandle is released. pbSecret carries the HMAC
    /// key when the provider was opened for HMAC.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptCreateHash", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptCreateHash(
        IBCryptHandle hAlgorithm,
        out NativeKeyHandle phHash,
        BCryptNativeHandle pbHashObject,
        int dwHashObjectLength,
        byte[] pbSecret,
        int cbSecret,
        uint dwFlags);

    /// <summary>
    /// Can be called any number of times before BCryptFinishHash; each call appends cbInput bytes
    /// to the running hash.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptHashData", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptHashData(
        NativeKeyHandle hHash,
        byte[] pbInput,
        int cbInput,
        uint dwFlags);

    /// <summary>
    /// Copies the current hash state into a new handle backed by its own object buffer, so a
    /// partial hash can be finished through the copy without losing the original.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptDuplicateHash", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptDuplicateHash(
        NativeKeyHandle hHash,
        out NativeKeyHandle phNewHash,
        BCryptNativeHandle pbHashObject,
        int cbHashObject,
        uint dwFlags);

    /// <summary>
    /// cbOutput must equal the provider's HashDigestLength; after this call the hash handle takes
    /// no more data.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptFinishHash", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptFinishHash(
        NativeKeyHandle hHash,
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pbOutput,
        int cbOutput,
        uint dwFlags);

    /// <summary>
    /// pcbResult receives the byte count written, or the needed size when pbOutput is null; because
    /// it is ref, callers must assign it first. Taking SafeHandle lets any of the handle types here
    /// be queried.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptGetProperty", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern uint BCryptGetProperty(
        SafeHandle hObject,
        string pszProperty,
        [MarshalAs(UnmanagedType.LPArray)] byte[] pbOutput,
        int cbOutput,
        ref int pcbResult,
        int dwFlags);

    /// <summary>
    /// Same native entry as BCryptGetProperty; this overload writes to caller-owned unmanaged
    /// memory.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptGetProperty", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern uint BCryptGetPropertyPointer(
        SafeHandle hObject,
        string pszProperty,
        IntPtr pbOutput,
        int cbOutput,
        ref int pcbResult,
        int dwFlags);

    /// <summary>
    /// Raw-pointer form used by NativeKeyHandle.ReleaseHandle.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptDestroyHash", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptDestroyHash(
        IntPtr hHash);

    /// <summary>
    /// pPaddingInfo is IntPtr.Zero for keys that take no padding scheme, such as DSA and ECDSA;
    /// pbInput is the hash, not the message.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptSignHash", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptSignHash(
        BCryptKeyHandle hKey,
        IntPtr pPaddingInfo,
        byte[] pbInput,
        int cbInput,
        [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 6)] byte[] pbOutput,
        int cbOutput,
        out int pcbResult,
        uint dwFlags);

    /// <summary>
    /// A signature that does not match comes back as a non-zero status rather than a separate
    /// result, so passing that status to CheckStatus throws.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptVerifySignature", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptVerifySignature(
        BCryptKeyHandle hKey,
        IntPtr pPaddingInfo,
        byte[] pbHash,
        int cbHash,
        byte[] pbSignature,
        int cbSignature,
        uint dwFlags);

    [DllImport("Bcrypt.dll", EntryPoint = "SetProperty", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint SetProperty(
        SafeBCryptHandle hObject,
        string pszProperty,
        byte[] pbInput,
        int cbInput,
        uint dwFlags);

    /// <summary>
    /// Array overload of BCryptDecrypt; Decrypt is the unmanaged-memory variant. For
    /// authenticated modes, pPaddingInfo points at a KeyBlobLayout.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptDecrypt", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptDecrypt(
        BCryptKeyHandle hKey,
        byte[] pbInput,
        int cbInput,
        [In] BCryptNativeHandle pPaddingInfo,
        byte[] pbIV,
        int cbIV,
        [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] byte[] pbOutput,
        [In] int cbOutput,
        out int pcbResult,
        uint dwFlags);

    /// <summary>
    /// pbIV is an array, so chained calls see the IV that CNG updates in place. The pointers must
    /// stay valid for the lengths given in cbInput and cbOutput.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptDecrypt", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint Decrypt(
        BCryptKeyHandle hKey,
        IntPtr pbInput,
        int cbInput,
        [In] BCryptNativeHandle pPaddingInfo,
        byte[] pbIV,
        int cbIV,
        [Out] IntPtr pbOutput,
        [In] int cbOutput,
        out int pcbResult,
        uint dwFlags);

    /// <summary>
    /// Array overload of BCryptEncrypt; Encrypt takes unmanaged pointers for input and
    /// output.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptEncrypt", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint BCryptEncrypt(
        BCryptKeyHandle hKey,
        byte[] pbInput,
        int cbInput,
        [In] BCryptNativeHandle pPaddingInfo,
        byte[] pbIV,
        int cbIV,
        [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] byte[] pbOutput,
        [In] int cbOutput,
        out int pcbResult,
        uint dwFlags);

    /// <summary>
    /// As with BCryptEncrypt, a zero pbOutput with a cbOutput of 0 returns the needed output size
    /// in pcbResult; with padding this size can exceed cbInput.
    /// </summary>
    [DllImport("Bcrypt.dll", EntryPoint = "BCryptEncrypt", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint Encrypt(
        BCryptKeyHandle hKey,
        IntPtr pbInput,
        int cbInput,
        [In] BCryptNativeHandle pPaddingInfo,
        byte[] pbIV,
        int cbIV,
        [Out] IntPtr pbOutput,
        [In] int cbOutput,
        out int pcbResult,
        uint dwFlags);

    [DllImport("Bcrypt.dll", EntryPoint = "GenerateSymmetricKey", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint GenerateSymmetricKey(
        IBCryptHandle hAlgorithm,
        out BCryptKeyHandle phKey,
        BCryptNativeHandle pbKeyObject,
        int cbKeyObject,
        byte[] pbSecret,
        int cbSecret,
        uint dwFlags);

    /// <summary>
    /// Turns a CNG status into success or an exception: 0 returns, one status becomes
    /// AuthTagMismatchMessage, and every other value is formatted in hex.
    /// </summary>
    public static void CheckStatus(uint result)
    {
        if (result == 0)
            return;

        string message;
        if (result == 0xC000A002u)
            message = AuthTagMismatchMessage;
        else
            message = StringFormatter.Format("CNG error (0x{0:X8}).", new object[] { result });

        // For example, a status of 0x1A gives the message "CNG error (0x0000001A).", padded to
        // eight uppercase hex digits.
        throw new CryptographicException(message);
    }

    /// <summary>
    /// Base safe handle for CNG objects.
    /// </summary>
    [SecurityCritical]
    public abstract class SafeBCryptHandle : SafeHandle
    {
        /// <summary>
        /// Starts empty and owning, so an instance the marshaller fills through an out parameter
        /// releases the native handle on Dispose or finalization.
        /// </summary>
        protected SafeBCryptHandle() : base(IntPtr.Zero, true)
        {
        }

        /// <summary>
        /// Only zero counts as invalid here; BCryptNativeHandle also rejects -1.
        /// </summary>
        public override bool IsInvalid
        {
            [SecurityCritical]
            get => handle == IntPtr.Zero;
        }
    }

    /// <summary>
    /// Safe handle for algorithm providers.
    /// </summary>
    [SecurityCritical]
    public sealed class IBCryptHandle : SafeBCryptHandle
    {
        /// <summary>
        /// Only a zero status from the close call counts as a successful release.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [SecurityCritical]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle() => BCryptCloseAlgorithmProvider(handle, 0) == 0;
    }

    /// <summary>
    /// Safe handle for keys.
    /// </summary>
    [SecurityCritical]
    public sealed partial class BCryptKeyHandle : SafeBCryptHandle
    {
        /// <summary>
        /// Unmanaged key object buffer adopted through SetKeyObject and freed with FreeHGlobal once
        /// the key is destroyed.
        /// </summary>
        private IntPtr keyObject;

        /// <summary>
        /// Parameterless so the interop marshaller can create the instance for out BCryptKeyHandle
        /// parameters.
        /// </summary>
        public BCryptKeyHandle()
        {
            keyObject = IntPtr.Zero;
        }

        /// <summary>
        /// Moves ownership of the key object buffer from a BCryptNativeHandle to this key handle.
        /// </summary>
        public void SetKeyObject(BCryptNativeHandle keyObject)
        {
            if (keyObject == null)
                throw new ArgumentNullException(nameof(keyObject));

            this.keyObject = keyObject.DangerousGetHandle();
            // Marking the source invalid stops it from freeing the buffer itself, so the memory is
            // freed once, here, and not before the key that uses it is destroyed.
            keyObject.SetHandleAsInvalid();
        }

        [SuppressUnmanagedCodeSecurity]
        [SecurityCritical]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle()
        {
            // The key is destroyed before its buffer is freed, because CNG keeps using the key
            // object buffer until then.
            var success = BCryptDestroyKey(handle) == 0;
            // If destruction fails, the buffer is kept rather than freed, since the native key may
            // still refer to it.
            if (success && !IsDerivedHandle())
            {
                Marshal.FreeHGlobal(keyObject);
                keyObject = IntPtr.Zero;
            }
            return success;
        }

        /// <summary>
        /// A handle that got no key object through SetKeyObject (generated or imported key pairs,
        /// handles taken over from another key) has no buffer of its own to free.
        /// </summary>
        private bool IsDerivedHandle() => keyObject == IntPtr.Zero;
    }

    /// <summary>
    /// Safe handle for secret material.
    /// </summary>
    [SecurityCritical]
    public sealed class NativeResultHandle : SafeBCryptHandle
    {
        /// <summary>
        /// Destroys the agreed secret; only a zero status counts as released.
        /// </summary>
        [SuppressUnmanagedCodeSecurity]
        [SecurityCritical]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle() => BCryptDestroySecret(handle) == 0;
    }

    /// <summary>
    /// Safe handle for data buffers.
    /// </summary>
    [SecurityCritical]
    public sealed class BCryptNativeHandle : SafeHandleZeroOrMinusOneIsInvalid
    {
        /// <summary>
        /// Owns the pointer, so ReleaseHandle frees it with FreeHGlobal; the pointer must come from
        /// Marshal.AllocHGlobal.
        /// </summary>
        public BCryptNativeHandle(IntPtr ptr)
            : base(true)
        {
            SetHandle(ptr);
        }

        /// <summary>
        /// With ownsHandle false, ReleaseHandle is never called and the caller keeps responsibility
        /// for the memory. For both constructors, 0 and -1 count as invalid and are never released.
        /// </summary>
        public BCryptNativeHandle(IntPtr ptr, bool ownsHandle)
            : base(ownsHandle)
        {
            SetHandle(ptr);
        }

        [SuppressUnmanagedCodeSecurity]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        [SecurityCritical]
        protected override bool ReleaseHandle()
        {
            Marshal.FreeHGlobal(handle);
            return true;
        }
    }

    /// <summary>
    /// Safe handle for hash sessions.
    /// </summary>
    [SecurityCritical]
    public sealed class NativeKeyHandle : SafeBCryptHandle
    {
        /// <summary>
        /// The hash object buffer passed to BCryptCreateHash is not held here, so it must be
        /// released only after this handle.
        /// </summary>
        [SecurityCritical]
        [SuppressUnmanagedCodeSecurity]
        [ReliabilityContract(Consistency.WillNotCorruptState, Cer.Success)]
        protected override bool ReleaseHandle() => BCryptDestroyHash(handle) == 0;
    }

    /// <summary>
    /// Buffer type tags for KeyGenParams.Type in the list that DeriveParams passes to
    /// BCryptDeriveKey; the named members select the hash, the prepended or appended secret, the
    /// HMAC key and the TLS PRF inputs.
    /// </summary>
    public enum NativeAttributeKind
    {
        HashAlgorithm = 0,
        SecretPrepend = 1,
        SecretAppend = 2,
        HmacKey = 3,
        TlsPrfLabel = 4,
        TlsPrfSeed = 5,
        Code6 = 6,
        TlsPrfProtocol = 7,
        Code8 = 8,
        Code9 = 9,
        Code10 = 10,
        Code11 = 11,
        Code12 = 12,
        Code13 = 13,
        Code14 = 14,
        Code15 = 15,
        Code16 = 16,
        PkcsKeyName = 45,
    }

    /// <summary>
    /// Value769 and Value769Alias share one value, so converting 769 to its name can give either
    /// member.
    /// </summary>
    public enum ProtocolVersionCode
    {
        None = 0,
        Two = 2,
        Value768 = 768,
        Value769 = 769,
        Value769Alias = 769,
        Value770 = 770,
        Value771 = 771,
        Value65279 = 65279,
    }

    /// <summary>
    /// Matches the array overloads BCryptEncrypt and BCryptDecrypt, so either method group converts
    /// to this delegate and one routine can run both directions.
    /// </summary>
    public delegate uint EncryptionFunction(
        BCryptKeyHandle hKey,
        byte[] pbInput,
        int cbInput,
        [In] BCryptNativeHandle pPaddingInfo,
        byte[] pbIV,
        int cbIV,
        [Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 7)] byte[] pbOutput,
        [In] int cbOutput,
        out int pcbResult,
        uint dwFlags);

    /// <summary>
    /// Pointer counterpart that matches Encrypt and Decrypt in the same way.
    /// </summary>
    public delegate uint BCryptTransformDelegate(
        BCryptKeyHandle hKey,
        IntPtr pbInput,
        int cbInput,
        [In] BCryptNativeHandle pPaddingInfo,
        byte[] pbIV,
        int cbIV,
        [Out] IntPtr pbOutput,
        [In] int cbOutput,
        out int pcbResult,
        uint dwFlags);

    public struct RsaKeyBlobHeader
    {
        public RsaKeyMagic Magic;
        public int KeyLength;

        public enum RsaKeyMagic : uint
        {
            MagicA = 827016005u,
            MagicB = 843793221u,
            MagicC = 860570437u,
            MagicD = 877347653u,
            MagicE = 894124869u,
            MagicF = 910902085u,
            MagicG = 827540293u,
            MagicH = 844317509u,
            MagicI = 861094725u,
            MagicJ = 877871941u,
            MagicK = 894649157u,
            MagicL = 911426373u,
        }
    }

    public struct DhPublicKeyBlobHeader
    {
        public uint Magic;
        public int Length;
    }

    public struct DhKeyBlobHeader
    {
        public int Size;
        public uint Type;
        public int Count;
    }

    /// <summary>
    /// Used as DsaV2KeyBlobHeader.Mode.
    /// </summary>
    public enum DsaHashAlgorithm
    {
        Sha1 = 0,
        Sha256 = 1,
        Sha512 = 2,
    }

    /// <summary>
    /// Used as DsaV2KeyBlobHeader.Flag.
    /// </summary>
    public enum ToggleFlag
    {
        Off = 0,
        On = 1,
    }

    /// <summary>
    /// Parameter list header for BCryptDeriveKey: BufferCount KeyGenParams entries start at
    /// Buffers, which must stay allocated for the call.
    /// </summary>
    public struct DeriveParams
    {
        public uint Version;
        public int BufferCount;
        public IntPtr Buffers;
    }

    /// <summary>
    /// One parameter buffer: Length bytes at Buffer, tagged by Type.
    /// </summary>
    public struct KeyGenParams
    {
        public int Length;
        public NativeAttributeKind Type;
        public IntPtr Buffer;
    }

    public struct NativeHashInfo
    {
        public IntPtr hashAlgorithm;
        public IntPtr secretKey;
        public int secretKeyLength;
    }

    public struct NativeSignatureInfo
    {
        internal IntPtr pszAlgId;
    }

    public struct NativeKeyInfo
    {
        public IntPtr pszAlgId;
        public int keySize;
    }

    /// <summary>
    /// Sequential layout for the authenticated cipher info passed as pPaddingInfo. cbSize must hold
    /// the marshalled size of this struct and dwInfoVersion the version CNG expects, or the call
    /// fails.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KeyBlobLayout
    {
        public int cbSize;
        public int dwInfoVersion;
        /// <summary>
        /// Nonce, associated data and tag point to caller memory that must stay valid until the
        /// call returns. On decrypt pbTag holds the expected tag; on encrypt it receives the tag.
        /// </summary>
        public IntPtr pbNonce;
        public int cbNonce;
        public IntPtr pbAuthData;
        public int cbAuthData;
        public IntPtr pbTag;
        public int cbTag;
        /// <summary>
        /// pbMacContext, cbAAD and cbData carry state between chained calls over one message, and
        /// dwFlags marks the chain.
        /// </summary>
        public IntPtr pbMacContext;
        public int cbMacContext;
        public int cbAAD;
        public long cbData;
        public int dwFlags;
    }

    /// <summary>
    /// Tag sizes run from MinimumLength to MaximumLength in steps of Increment; for example, 12, 16
    /// and 1 allow 12, 13, 14, 15 and 16.
    /// </summary>
    public struct AuthTagLengths
    {
        public int MinimumLength;
        public int MaximumLength;
        public int Increment;
    }

    /// <summary>
    /// Key sizes in bits run from MinLength to MaxLength in steps of Increment; for example, 128,
    /// 256 and 64 allow 128, 192 and 256.
    /// </summary>
    public struct NativeKeySizes
    {
        public int MinLength;
        public int MaxLength;
        public int Increment;
    }

    public struct BCryptRsaKeyBlobHeader
    {
        public int Value1;
        public int Value2;
        public int Value3;
        public int Value4;
        public int Value5;
        public int Value6;
    }

    /// <summary>
    /// Seed and Q are marshalled inline as 20 bytes each, which gives the struct a fixed native
    /// size.
    /// </summary>
    public struct DsaKeyBlobHeader
    {
        public int Magic;
        public int KeyLength;
        public int Count;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] Seed;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)]
        public byte[] Q;
    }

    public struct DsaV2KeyBlobHeader
    {
        public int Magic;
        public int KeyLength;
        public DsaHashAlgorithm Mode;
        public ToggleFlag Flag;
        public int SeedLength;
        public int GroupSize;
        public int Count;
    }
}
