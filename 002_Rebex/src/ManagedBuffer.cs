using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

/// <summary>
/// Represents a managed buffer that can be converted into its unmanaged representation.
/// </summary>
[SecuritySafeCritical]
internal sealed class ManagedBuffer
    : IDisposable
{
    /// <summary>
    /// Cached native descriptor; it is filled once by ToDescriptor and reused after isInitialized
    /// is set.
    /// </summary>
    private BCryptInterop.KeyGenParams descriptor;

    private bool isInitialized;

    private bool isDisposed;

    private BCryptInterop.SafeBufferHandle dataHandle;

    private int dataLength;

    private readonly BCryptInterop.StatusCodeKind dataType;

    private readonly object bufferValue;

    /// <summary>
    /// Initializes a new instance of the <see cref="ManagedBuffer"/> class. 
    /// </summary>
    public ManagedBuffer(BCryptInterop.StatusCodeKind objectType, object objectValue)
    {
        dataType = objectType;
        bufferValue = objectValue;
    }

    /// <summary>
    /// Gets the object type.
    /// </summary>
    public BCryptInterop.StatusCodeKind DataType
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
    internal BCryptInterop.KeyGenParams ToDescriptor()
    {
        EnsureNotDisposed();

        // Repeat calls return the same descriptor, so the native memory is allocated only once per
        // instance.
        if (isInitialized)
        {
            return descriptor;
        }

        descriptor.bkx = DataType;

        switch (DataType)
        {
            case BCryptInterop.StatusCodeKind.Code0:
            case BCryptInterop.StatusCodeKind.Code45:

                // The value is written as a native Unicode string, so any object works here
                // through its ToString.
                SetString(Value.ToString());
                break;

            case BCryptInterop.StatusCodeKind.Code1:
            case BCryptInterop.StatusCodeKind.Code2:
            case BCryptInterop.StatusCodeKind.Code3:
            case BCryptInterop.StatusCodeKind.Code4:
            case BCryptInterop.StatusCodeKind.Code5:

                // A value that is not a byte array becomes null here, and SetBytes then throws a
                // NullReferenceException.
                var buffer = Value as byte[];
                SetBytes(buffer);
                break;

            case BCryptInterop.StatusCodeKind.Code7:

                // This unboxing cast throws InvalidCastException unless the value is a boxed int.
                var dword = (int)Value;
                SetInt(dword);
                break;

            default:
                throw new ArgumentOutOfRangeException();
        }

        // The pointer stays owned by dataHandle, so the descriptor is valid only until this buffer
        // is disposed.
        descriptor.bky = dataHandle.DangerousGetHandle();

        descriptor.bkw = dataLength;

        isInitialized = true;

        return descriptor;
    }

    [SecuritySafeCritical]
    private void EnsureNotDisposed()
    {
        if (isDisposed)
        {
            throw new ObjectDisposedException(typeof(ManagedBuffer).FullName);
        }
    }


    private void SetInt(int value)
    {
        // BitConverter uses the machine byte order, so the value 1 becomes 01 00 00 00 on
        // little-endian Windows.
        SetBytes(BitConverter.GetBytes(value));
    }

    private void SetBytes(byte[] value)
    {
        dataHandle = new BCryptInterop.SafeBufferHandle(Marshal.AllocHGlobal(value.Length));

        Marshal.Copy(value, 0, dataHandle.DangerousGetHandle(), value.Length);

        dataLength = value.Length;
    }

    private void SetString(string value)
    {
        dataHandle = new BCryptInterop.SafeBufferHandle(NativeStringHelper.ToUnmanagedString(value));
        // The length counts the terminating null character. For example, "AES" is 6 bytes plus 2,
        // which gives 8.
        dataLength = Encoding.Unicode.GetByteCount(value) + sizeof(char);
    }


    public static implicit operator BCryptInterop.KeyGenParams(ManagedBuffer managedBuffer)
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

        // dataHandle exists only after ToDescriptor has run, so a buffer that was never converted
        // has nothing to free.
        if (isInitialized)
        {
            dataHandle.Dispose();
        }


        isDisposed = true;
    }
}
