/*
 * Holds one typed value, and on the first ToDescriptor call copies it into unmanaged memory and
 * fills a KeyGenParams descriptor with its kind, address and byte length. The kind decides the
 * encoding: a string for the name kinds, raw bytes for the secret, key, label and seed kinds, and
 * a four-byte integer for the protocol kind. Later calls return the cached descriptor, and Dispose
 * frees the copy once it exists.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

/// <summary>
/// Represents a managed buffer that can be converted into its unmanaged representation.
/// </summary>
[SecuritySafeCritical]
internal sealed class NativeAttribute
    : IDisposable
{
    private BCryptNative.KeyGenParams descriptor;

    private bool isInitialized;

    private bool isDisposed;

    private BCryptNative.BCryptNativeHandle dataHandle;

    /// <summary>
    /// Byte length written to the descriptor; for strings it includes the terminator.
    /// </summary>
    private int dataLength;

    private readonly BCryptNative.NativeAttributeKind dataType;

    /// <summary>
    /// Its runtime type must match dataType, as ToDescriptor's switch expects: a value whose
    /// ToString gives the name, a byte[], or a boxed int.
    /// </summary>
    private readonly object bufferValue;

    /// <summary>
    /// Initializes a new instance of the <see cref="NativeAttribute"/> class. 
    /// </summary>
    public NativeAttribute(BCryptNative.NativeAttributeKind objectType, object objectValue)
    {
        dataType = objectType;
        bufferValue = objectValue;
    }

    /// <summary>
    /// Gets the object type.
    /// </summary>
    public BCryptNative.NativeAttributeKind DataType
    {
        get
        {
            EnsureNotDisposed();

            return dataType;
        }
    }

    /// <summary>
    /// Gets the object value.
    /// </summary>
    public object Value
    {
        get
        {
            EnsureNotDisposed();

            return bufferValue;
        }
    }

    /// <summary>
    /// Serializes the current object into a unmanaged initialized structure.
    /// </summary>
    internal BCryptNative.KeyGenParams ToDescriptor()
    {
        EnsureNotDisposed();

        if (isInitialized)
        {
            return descriptor;
        }

        descriptor.Type = DataType;

        switch (DataType)
        {
            case BCryptNative.NativeAttributeKind.HashAlgorithm:
            case BCryptNative.NativeAttributeKind.PkcsKeyName:

                SetString(Value.ToString());
                break;

            case BCryptNative.NativeAttributeKind.SecretPrepend:
            case BCryptNative.NativeAttributeKind.SecretAppend:
            case BCryptNative.NativeAttributeKind.HmacKey:
            case BCryptNative.NativeAttributeKind.TlsPrfLabel:
            case BCryptNative.NativeAttributeKind.TlsPrfSeed:

                // Any value that is not a byte[] becomes null here, and SetBytes then throws on
                // value.Length.
                var buffer = Value as byte[];
                SetBytes(buffer);
                break;

            case BCryptNative.NativeAttributeKind.TlsPrfProtocol:

                // This unboxing cast throws InvalidCastException unless Value is a boxed int.
                var dword = (int)Value;
                SetInt(dword);
                break;

            default:
                // Kinds not listed above have no encoding and are rejected before any memory is
                // allocated.
                throw new ArgumentOutOfRangeException();
        }

        descriptor.Buffer = dataHandle.DangerousGetHandle();

        descriptor.Length = dataLength;

        isInitialized = true;

        return descriptor;
    }

    [SecuritySafeCritical]
    private void EnsureNotDisposed()
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(typeof(NativeAttribute).FullName);
        }
    }


    private void SetInt(int value)
    {
        // BitConverter uses the machine's byte order, so on a little-endian host the value 1
        // becomes 01 00 00 00.
        SetBytes(BitConverter.GetBytes(value));
    }

    private void SetBytes(byte[] value)
    {
        dataHandle = new BCryptNative.BCryptNativeHandle(Marshal.AllocHGlobal(value.Length));

        Marshal.Copy(value, 0, dataHandle.DangerousGetHandle(), value.Length);

        dataLength = value.Length;
    }

    private void SetString(string value)
    {
        dataHandle = new BCryptNative.BCryptNativeHandle(NativeStringHelper.ToUnmanagedString(value));
        // The UTF-16 size plus a two-byte terminator: "SHA256" gives 12 + 2 = 14.
        dataLength = Encoding.Unicode.GetByteCount(value) + sizeof(char);
    }


    public static implicit operator BCryptNative.KeyGenParams(NativeAttribute managedBuffer)
    {
        return managedBuffer.ToDescriptor();
    }

    [SecuritySafeCritical]
    public void Dispose()
    {
        if (isDisposed)
        {
            return;
        }

        // dataHandle exists only after ToDescriptor has run, which is why this isInitialized guard
        // is needed.
        if (isInitialized)
        {
            dataHandle.Dispose();
        }


        isDisposed = true;
    }
}
