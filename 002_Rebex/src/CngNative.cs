/*
 * Declares the native entry points this library calls in ncrypt.dll, crypt32.dll, advapi32.dll and
 * kernel32.dll, together with the sequential structs they take, the string names those calls
 * expect, and helpers that turn native return codes into exceptions. Callers pass an NCrypt status
 * to ThrowCngError and a nonzero-means-success result to ThrowCryptoApiError. IsCngSupported works
 * out once per process, under a lock, whether a real advapi32 context call can be made, and caches
 * that answer in a static nullable flag. NormalizeKeyUsageFlags is a pure bit-rewriting helper and
 * needs no native code.
 */
using System;
using System.Security;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

/// <summary>
/// Holds only static members, so it is never instantiated; everything here is shared process-wide.
/// </summary>
internal sealed class RsaKeyStructure
{
    /// <summary>
    /// Answers from the cache after the first read; the first caller on a Win32NT or WinCE platform
    /// probes advapi32, and every other platform gets false without touching native code.
    /// </summary>
    public static bool IsCngSupported
    {
        get
        {
            // Fast path without the lock: once the cache holds a value, later reads skip the lock.
            if (isOnWindowsPlatform == null)
            {
                lock (lockObj)
                {
                    // Rechecked inside the lock because another thread may have filled the cache
                    // between the outer check and taking the lock, and the probe must run only
                    // once.
                    if (isOnWindowsPlatform == null)
                    {
                        switch (Environment.OSVersion.Platform)
                        {
                            case PlatformID.Win32NT:
                            case PlatformID.WinCE:
                                {
                                    // The cached value comes from a real native call, not only
                                    // from the platform id, so a Windows-reporting runtime without
                                    // a loadable advapi32 still gets false.
                                    isOnWindowsPlatform = CapiAvailableAtRuntime();
                                    break;
                                }

                            // Unix, MacOSX, Xbox and the older Win32 platform ids all end up here
                            // and are cached as false.
                            default:
                                {
                                    isOnWindowsPlatform = false;
                                    break;
                                }
                        }
                    }
                }
            }

            // Non-null at this point, because both switch branches assign the cache before the
            // lock is released.
            return (bool)isOnWindowsPlatform;
        }
    }

    /// <summary>
    /// Windows before Vista (NT 5.x), which has no CNG.
    /// </summary>
    public static bool IsWindows2000AndMinimal => Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version.Major < 6;

    /// <summary>
    /// Null means the probe has not run yet; after the first read of IsCngSupported it holds the
    /// cached answer for the process lifetime.
    /// </summary>
    private static bool? isOnWindowsPlatform = null;
    /// <summary>
    /// Guards the one-time fill of the cache so the native probe runs once.
    /// </summary>
    private static readonly object lockObj = new object();

    public static int ErrorCode;
    public static uint ProbeCount;

    public const string OpaqueTransportMode = "OpaqueTransport";
    /// <summary>
    /// Provider name that can be passed as pszProviderName to NCryptOpenStorageProvider.
    /// </summary>
    public const string MS_SOFTWARE_KEY_STORAGE_PROVIDER = "Microsoft Software Key Storage Provider";

    //
    // Algorithm names.
    //
    public const string RsaAlgorithm = "RSA";
    /// <summary>
    /// The algorithm names here are plain strings handed to CNG unchanged, so they must match the
    /// native names exactly, case included.
    /// </summary>
    public const string DhAlgorithm = "DH";
    public const string DsaAlgorithm = "DSA";
    public const string EcdsaAlgorithm = "ECDSA";
    public const string EcdhAlgorithm = "ECDH";
    /// <summary>
    /// Blob type string for the pszBlobType argument of NCryptExportKey and NCryptImportKey.
    /// </summary>
    public const string PrivateKeyBlobType = "PKCS8_PRIVATEKEY";

    //Constants for key generation.
    public const string AlgorithmGroupProperty = "Algorithm Group";
    /// <summary>
    /// Property names for NCryptGetProperty and NCryptSetProperty; CNG looks them up by exact
    /// string.
    /// </summary>
    public const string ExportPolicyProperty = "Export Policy";
    public const string LengthProperty = "Length";

    // open a named key storage provider.
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern int NCryptOpenStorageProvider(out IntPtr phProvider, string pszProviderName, int dwFlags);

    // finalize a key.
    [DllImport("ncrypt.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern int NCryptFinalizeKey(
        IntPtr hKey,
        uint dwFlags);

    // get key property .
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern int NCryptGetProperty(
        IntPtr hObject,
        [MarshalAs(UnmanagedType.LPWStr)] string pszProperty,
        [MarshalAs(UnmanagedType.LPArray), Out] byte[] pbOutput,
        int cbOutput,
        out int pcbResult,
        int dwFlags);

    // set key property .
    [DllImport("ncrypt.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern int NCryptSetProperty(
        IntPtr hObject,
        string pszProperty,
        byte[] pbInput,
        int cbInput,
        uint dwFlags);

    /// <summary>
    /// Returns an NCrypt status, 0 on success, so its result goes to ThrowCngError. The padding
    /// info is a raw pointer, which leaves the caller to marshal the padding struct. Passing a null
    /// signature buffer yields only the needed size in pcbResult.
    /// </summary>
    [DllImport("ncrypt.dll")]
    public static extern int NCryptSignHash(
        IntPtr hKey,
        IntPtr pPaddingInfo,
        byte[] pbHashValue,
        int cbHashValue,
        byte[] pbSignature,
        int cbSignature,
        out int pcbResult,
        int dwFlags);

    /// <summary>
    /// Same status convention and size query as NCryptSignHash: a null output buffer reports the
    /// plaintext length in pcbResult.
    /// </summary>
    [DllImport("ncrypt.dll")]
    public static extern int NCryptDecrypt(
        IntPtr hKey,
        byte[] pbInput,
        int cbInput,
        IntPtr pPaddingInfo,
        byte[] pbOutput,
        int cbOutput,
        out int pcbResult,
        int dwFlags);

    // open a key.
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern int NCryptOpenKey(
        IntPtr hProvider,
        out IntPtr hKey,
        string pszKeyName,
        int dwLegacyKeySpec,
        int dwFlags);

    // export a key
    [DllImport("ncrypt.dll", CharSet = CharSet.Unicode)]
    public static extern int NCryptExportKey(
      IntPtr hKey,
      IntPtr hExportKey,
      [MarshalAs(UnmanagedType.LPWStr)] string pszBlobType,
      IntPtr pParameterList,
      [MarshalAs(UnmanagedType.LPArray), Out] byte[] pbOutput,
      int cbOutput,
      out int pcbResult,
      int dwFlags);

    // release a key storage object.
    [DllImport("ncrypt.dll")]
    public static extern int NCryptFreeObject(IntPtr hObject);

    /// <summary>
    /// On success CNG frees the key handle as part of deleting the key, so the handle is not passed
    /// to NCryptFreeObject afterwards.
    /// </summary>
    [DllImport("ncrypt.dll")]
    public static extern int NCryptDeleteKey(IntPtr hKey, int dwFlags);

    // import public/private key
    [DllImport("ncrypt.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern int NCryptImportKey(
      IntPtr hProvider,
      IntPtr hImportKey,
      string pszBlobType,
      [In] ref BCryptNative.DeriveParams pParameterList,
      out IntPtr ppKey,
      byte[] pbData,
      int cbData,
      uint dwFlags);

    /// <summary>
    /// The store provider is taken as a pointer so predefined provider ids can be passed as well as
    /// string pointers. Returns IntPtr.Zero on failure, and a returned store is released with
    /// CertCloseStore.
    /// </summary>
    [DllImport("crypt32.dll", EntryPoint = "CertOpenStore", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr CertOpenStore(IntPtr szStoreProvider, int dwMsgAndCertEncodingType, IntPtr hCryptProv, int dwFlags, string pvPara);

    [DllImport("crypt32.dll", EntryPoint = "CertCloseStore", SetLastError = true)]
    public static extern int CertCloseStore(IntPtr hCertStore, int dwFlags);

    /// <summary>
    /// Passing IntPtr.Zero for ppStoreContext means no copy of the added context is handed back.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern int CertAddCertificateContextToStore(IntPtr hCertStore, IntPtr pCertContext, int dwAddDisposition, IntPtr ppStoreContext);

    /// <summary>
    /// Returns nonzero on success, like the other crypt32 imports, so results go to
    /// ThrowCryptoApiError.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern int CertDeleteCertificateFromStore(IntPtr pCertContext);

    /// <summary>
    /// Each call frees the previous context it is given, so a loop feeds back the last result and
    /// stops when IntPtr.Zero comes back.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern IntPtr CertEnumCertificatesInStore(IntPtr hCertStore, IntPtr pPrevCertContext);

    /// <summary>
    ///     The function acquires the private key container of an X509 certificate.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern int CryptAcquireCertificatePrivateKey(
    IntPtr pCert,
    uint dwFlags,
    IntPtr pvReserved,
    out IntPtr phCryptProvOrNCryptKey,
    out int dwKeySpec,
    out int pfCallerFreeProvOrNCryptKey);

    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern int CryptFindCertificateKeyProvInfo(IntPtr pCert, uint dwFlags, IntPtr pvReserved);

    /// <summary>
    /// Every context from CertCreateCertificateContext, CertDuplicateCertificateContext or a find
    /// or enum call that is kept needs one matching free.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern int CertFreeCertificateContext(IntPtr pCertContext);

    /// <summary>
    /// Returns the same context with its reference count raised, not a copy.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern IntPtr CertDuplicateCertificateContext(IntPtr pCertContext);

    /// <summary>
    /// Two-call pattern: pvData as IntPtr.Zero reports the needed size in pcbData, then a buffer of
    /// that size is passed.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern int CertGetCertificateContextProperty(IntPtr pCertContext, int propId, IntPtr pvData, out int pcbData);

    /// <summary>
    /// Like CertEnumCertificatesInStore, the previous context passed in is freed, so searches loop
    /// by feeding back the last match.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern IntPtr CertFindCertificateInStore(IntPtr hCertStore, int dwCertEncodingType, int dwFindFlags, int dwFindType, IntPtr pvFindPara, IntPtr pPrevCertContext);

    /// <summary>
    /// Returns IntPtr.Zero when the encoded bytes cannot be parsed; the last-error value then tells
    /// why.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern IntPtr CertCreateCertificateContext(int dwCertEncodingType, byte[] pbCertEncoded, int cbCertEncoded);

    /// <summary>
    /// ChainParams goes by reference, and its Size field is set before the call. The chain returned
    /// in ppChainContext is released with CertFreeCertificateChain.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    static public extern int CertGetCertificateChain(
      IntPtr hChainEngine, //HCERTCHAINENGINE
      IntPtr pCertContext, // PCCERT_CONTEXT
      IntPtr pTime,  // LPFILETIME
      IntPtr hAdditionalStore,  // HCERTSTORE
      ref ChainParams pChainPara,
      uint dwFlags,
      IntPtr pvReserved,  // LPVOID 
      out IntPtr ppChainContext);   // PCCERT_CHAIN_CONTEXT

    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern void CertFreeCertificateChain(IntPtr pChainContext);

    /// <summary>
    /// The key usage is received into a single int, so cbKeyUsage is at most four bytes.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern int CertGetIntendedKeyUsage(int dwCertEncodingType, IntPtr pCertInfo, out int pbKeyUsage, int cbKeyUsage);

    /// <summary>
    /// pcbUsage is in-out: with pUsage as IntPtr.Zero it returns the size needed, then the buffer
    /// call fills it.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern int CertGetEnhancedKeyUsage(IntPtr pCertContext, uint dwFlags, IntPtr pUsage, ref int pcbUsage);

    // hack to set the kps on the context.
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern int CertSetCertificateContextProperty(IntPtr pCertContext, int dwPropId, int dwFlags, ref KeyProvInfo kpi);

    // P12 operations.
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr PFXImportCertStore(IntPtr pPFX, [MarshalAs(UnmanagedType.LPWStr)] string szPassword, uint dwFlags);

    /// <summary>
    /// pPFX points to a native blob of length and data pointer; with a null data pointer the call
    /// only fills in the length, and a second call exports.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern int PFXExportCertStoreEx(IntPtr hStore, IntPtr pPFX, [MarshalAs(UnmanagedType.LPWStr)] string szPassword, IntPtr pvReserved, uint dwFlags);

    /// <summary>
    /// Returns nonzero when the password opens the PFX blob, so the check needs no import.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern int PFXVerifyPassword(IntPtr pPFX, [MarshalAs(UnmanagedType.LPWStr)] string szPassword, int dwFlags);

    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern int PFXIsPFXBlob(IntPtr pPFX);

    //
    // CAPI imports used for simple public key operations.
    //

    // retrieve information about an advanced crypto provider.
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptGetProvParam(
      IntPtr hCryptProv,
      int dwParam,
      byte[] pbData,
      ref int pcbData,
      int dwFlags);

    [DllImport("kernel32.dll")]
    public static extern bool RtlZeroMemory(IntPtr dst, int length);

    // factory methods for several types.
    [DllImport("advapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int CryptAcquireContextW(
      out IntPtr hCryptProv,
      string pszContainer,
      string pszProvider,
      int dwProvType,
      uint dwFlags);

    // release the CSP.
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptReleaseContext(IntPtr hCryptProv, int dwFlags);

    /// <summary>
    /// The key handle returned is released with CryptDestroyKey.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptGetUserKey(
      IntPtr hProv,
      uint dwKeySpec,
      out IntPtr phUserKey);

    // release generic key handles.
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptDestroyKey(IntPtr hKey);

    /// <summary>
    /// The hash handle returned is released with CryptDestroyHash.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptCreateHash(
      IntPtr hProv,
      int Algid,
      IntPtr hKey,
      int dwFlags,
      out IntPtr phHash);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptDestroyHash(IntPtr hHash);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptHashData(
      IntPtr hHash,
      byte[] pbData,
      int dwDataLen,
      int dwFlags);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptSetHashParam(
      IntPtr hHash,
      int dwParam,
      byte[] pbData,
      int dwFlags);

    /// <summary>
    /// pdwDataLen is in-out: it carries the buffer size in and the bytes written out, and with a
    /// null buffer it reports the size needed.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptGetHashParam(
      IntPtr hHash,
      int dwParam,
      byte[] pbData,
      ref int pdwDataLen,
      int dwFlags);

    /// <summary>
    /// Same in-out length as CryptGetHashParam; a null signature buffer yields the signature size.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptSignHash(
      IntPtr hHash,
      int dwKeySpec,
      IntPtr szDescription,
      int dwFlags,
      byte[] pbSignature,
      ref int pdwSigLen);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptVerifySignature(
      IntPtr hHash,
      byte[] pbSignature,
      int dwSigLen,
      IntPtr hPubKey,
      IntPtr szDescription,
      int dwFlags);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptGenKey(
      IntPtr hProv,
      int Algid,
      uint dwFlags,
      out IntPtr phKey);

    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern int CryptImportPublicKeyInfo(
      IntPtr hCryptProv,
      int dwCertEncodingType,
      IntPtr pInfo,
      out IntPtr phKey);

    /// <summary>
    /// Two overloads differ only in the buffer argument: a managed array here and a raw pointer in
    /// the next one. pdwDataLen carries the ciphertext length in and the plaintext length out.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptDecrypt(
      IntPtr hKey,
      IntPtr hHash,
      int Final,
      int dwFlags,
      byte[] pbData,
      ref int pdwDataLen);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptDecrypt(
      IntPtr hKey,
      IntPtr hHash,
      int Final,
      int dwFlags,
      IntPtr pbData,
      ref int pdwDataLen);

    /// <summary>
    /// pdwDataLen carries the plaintext length in and the ciphertext length out, while dwBufLen
    /// gives the buffer capacity; the buffer is sized for the longer ciphertext.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptEncrypt(
      IntPtr hKey,
      IntPtr hHash,
      int Final,
      int dwFlags,
      IntPtr pbData,
      ref int pdwDataLen,
      int dwBufLen);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptImportKey(
      IntPtr hProv,
      IntPtr pbData,
      int dwDataLen,
      IntPtr hPubKey,
      int dwFlags,
      out IntPtr phKey);

    /// <summary>
    /// Two-call pattern: pbData as IntPtr.Zero reports the blob size in pdwDataLen before the real
    /// export.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptExportKey(
      IntPtr hKey,
      IntPtr hExpKey,
      int dwBlobType,
      int dwFlags,
      IntPtr pbData,
      ref int pdwDataLen);

    /// <summary>
    /// Overloaded like CryptDecrypt so the parameter can be a raw pointer or a managed array.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptSetKeyParam(
      IntPtr hKey,
      int dwParam,
      IntPtr pbData,
      int dwFlags);

    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptSetKeyParam(
      IntPtr hKey,
      int dwParam,
      byte[] pbData,
      int dwFlags);

    /// <summary>
    /// Fills the first dwLen bytes of pbBuffer, so the array holds at least that many.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int CryptGenRandom(
      IntPtr hProv,
      int dwLen,
      byte[] pbBuffer);

    /// <summary>
    /// The policy OID is taken as a raw pointer, and both structs have Size set by the caller
    /// before the call.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    public static extern int CertVerifyCertificateChainPolicy(
        IntPtr pszPolicyOID, // LPCSTR
        IntPtr pChainContext, // PCCERT_CHAIN_CONTEXT
        ref ChainPolicyParams pPolicyPara,
        ref ChainPolicyStatus pPolicyStatus);

    /// <summary>
    /// Field order and widths mirror the native layout; the two strings are marshalled as pointers
    /// to wide strings, so reordering or retyping a field breaks every call that passes this
    /// struct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct KeyProvInfo
    {
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ContainerName;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ProviderName;
        public int ProviderType;
        public uint Flags;
        public int ParamCount;
        public IntPtr Params;
        public int KeySpec;
    }

    /// <summary>
    /// The identifier is marshalled as a single-byte string, unlike the wide strings in
    /// KeyProvInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ObjectIdentifier2
    {
        [MarshalAs(UnmanagedType.LPStr)] 
        public string Identifier;
        public BinaryBlob Parameters;
    }

    /// <summary>
    /// Without a StructLayout attribute a C# struct is still laid out sequentially, so the declared
    /// field order is the layout.
    /// </summary>
    public struct PublicKeyBlob
    {
        public byte Major;
        public byte Minor;
        public short Level;
        public uint Flags;
        public uint Length;
        public uint Offset;
        public uint Limit;
    }

    public struct ChainUsage
    {
        public ushort Kind;
        public UsageMatch Match;
    }

    /// <summary>
    /// Size is set to Marshal.SizeOf of this struct before it is passed by reference.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ChainPolicyParams
    {
        public int Size;
        public int Flags;
        public IntPtr ExtraParams;
    }

    /// <summary>
    /// Error is filled by CertVerifyCertificateChainPolicy; the two index fields locate the chain
    /// and element it refers to.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ChainPolicyStatus
    {
        public int Size;
        public int Error;
        public int ChainIndex;
        public int ElementIndex;
        public IntPtr ExtraStatus;
    }

    /// <summary>
    /// Size is pointer-sized here, so its width follows the process bitness.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ChainParams
    {
        public IntPtr Size;
        public ChainUsage RequestedUsage;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct UsageMatch
    {
        public int UsageType;
        public IntPtr UsagePointer;
    }

    /// <summary>
    /// On a 64-bit process padding follows the int so the pointer lands on an eight-byte boundary.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct BinaryBlob
    {
        public int Kind;
        public IntPtr Value;
    }

    public struct ProviderInfo
    {
        public int Version;
        public int Index;
        public int Count;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Text;
    }

    public struct KeyGenParams
    {
        public int Size;
        public int Flags;
        public IntPtr Handle;
        public ObjectIdentifier2 Algorithm;
        public IntPtr Data;
        public int DataLength;
        public int Reserved;
    }

    public struct ImportBuffer
    {
        public int Version;
        public int Algorithm;
        public int Flags;
        public IntPtr Buffer;
        public int BufferLength;
    }

    /// <summary>
    /// Returns false when ArgumentValidator.IsMono is true; otherwise true whenever the native
    /// probe returns without throwing, whatever the native result code was.
    /// </summary>
    [SecuritySafeCritical]
    private static bool CapiAvailableAtRuntime()
    {
        // On Mono the check reports false without calling into native
        // code.
        if (ArgumentValidator.IsMono)
        {
            return false;
        }

        try
        {
            // Any exception here, such as advapi32 not loading, is caught below and reported as
            // false.
            CryptAcquireContextSoftware();
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a context with no container name, no provider name, provider type 0 and no flags, then
    /// releases it straight away so the probe holds no handle.
    /// </summary>
    [SecurityCritical]
    private static void CryptAcquireContextSoftware()
    {
        // A nonzero result means a handle was acquired, and only that case has a handle to
        // release.
        if (CryptAcquireContextW(out IntPtr hProv, null, null, 0, 0) != 0)
        {
            CryptReleaseContext(hProv, 0);
        }
    }

    /// <summary>
    /// Passes an empty detail string, so the message ends after the error code.
    /// </summary>
    public static void ThrowCryptoApiError(int result)
    {
        ThrowCryptoApiErrorWithDetail(result, string.Empty);
    }

    /// <summary>
    /// Treats 0 as failure, the Win32 BOOL convention, and does nothing for any other result. It is
    /// called right after the failing import, before any other native call can overwrite the
    /// last-error value.
    /// </summary>
    [SecuritySafeCritical]
    public static void ThrowCryptoApiErrorWithDetail(int result, string msg)
    {
        if (result == 0)
        {
            // Read only because the imports are declared with SetLastError = true; without that
            // flag this value is unrelated to the call.
            int error = Marshal.GetLastWin32Error();
            // The error prints as eight hex digits, so error 5 with detail "x" gives "CryptoApi
            // error: (0x00000005) x".
            throw new CryptographicException(StringFormatter.Format("CryptoApi error: (0x{0:X8}) {1}", new object[] { error, msg }));
        }
    }

    /// <summary>
    /// Uses the opposite convention to the CryptoApi helper: 0 is success and any other value is
    /// the status itself, so no last-error value is read.
    /// </summary>
    public static void ThrowCngError(int result)
    {
        if (result != 0)
        {
            // Negative statuses print in two's complement, so -1 shows as "CNG error
            // (0xFFFFFFFF).".
            throw new CryptographicException(StringFormatter.Format("CNG error (0x{0:X8}).", new object[] { result }));
        }
    }

    /// <summary>
    /// Moves three source bits to three other bit positions and leaves every other bit untouched; a
    /// target bit already set stays set because it is ORed in.
    /// </summary>
    public static long NormalizeKeyUsageFlags(long flags)
    {
        if (flags == 0)
        {
            return 0;
        }

        // No target bit equals a source bit tested later, so a bit moved here is never moved
        // again. Example: 0x100001 becomes 0x40000000001.
        if ((flags & 0x100000L) != 0)
        {
            flags = (flags & ~0x100000L) | 0x40000000000L;
        }

        if ((flags & 0x4000000L) != 0)
        {
            flags = (flags & ~0x4000000L) | 0x8000000000L;
        }

        // Example combining two rules: 0xC000000 first becomes 0x8008000000, then 0x8400000000
        // after this step.
        if ((flags & 0x8000000L) != 0)
        {
            flags = (flags & ~0x8000000L) | 0x400000000L;
        }

        return flags;
    }
}
