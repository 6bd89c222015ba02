/*
 * Wraps .NET's AesGcm behind the ICipherFactory, IEncryptor and IDecryptor interfaces, and hands
 * out a factory only when an AesGcm instance can be built on the current platform. Each
 * AesGcmCipher owns one AesGcm for its key and keeps the nonce, the additional data and the tag
 * between calls. SetKey and SetIv must therefore come before TransformFinalBlock, and on the
 * opening side the tag must also be passed through Encrypt first. The factory's encryptor opens
 * records and its decryptor seals them.
 */
using System;
using System.Security.Cryptography;

internal class AesGcmProvider : ICipherFactory
{
    /// <summary>
    /// Any failure of the trial construction returns null instead of throwing, so callers must
    /// treat a null factory as AES-GCM being unavailable.
    /// </summary>
    public static ICipherFactory Create()
    {
        // AES-GCM is supported only on .NET Core 3.0+ with a compatible OS.
        // Check the availability in a very defensive way.
        try
        {
            new AesGcm(
#pragma warning disable CA1416 // This call site is reachable on all platforms. 'AesGcm' is unsupported on: 'ios', 'maccatalyst', 'tvos'
                new byte[16]
#pragma warning restore CA1416 // This call site is reachable on all platforms. => 'AesGcm' is unsupported on: 'ios', 'maccatalyst', 'tvos'
            );
        }
        catch (Exception)
        {
            return null;
        }

        return new AesGcmProvider();
    }

    public class AesGcmCipher : IDecryptor, ICipherTransform, IDisposable, IEncryptor
    {
        private readonly AesGcm aesGcm;
        private readonly bool isDecryptor;
        private readonly int tagSize;
        private readonly byte[] tag;
        private byte[] iv;
        private byte[] key;
        private bool disposed;

        public AesGcmCipher(byte[] key, CipherParameters parameters, bool decrypt)
        {
            if (parameters == null) throw new ArgumentNullException("parameters");

            // The tag length in bytes is passed to the size check in bits, so a 16-byte tag is
            // checked as 128.
            tagSize = parameters.TagSize;
            KeySizeValidator.Check(tagSize * 8, "parameters");

            // Only 16-byte blocks are accepted; any other block size throws.
            if (parameters.BlockSize != 16) throw ArgumentChecks.ArgumentOutOfRange("parameters", (object)parameters.BlockSize, "Unsupported block size.");
            aesGcm = new AesGcm(key);
            tag = new byte[tagSize];
            isDecryptor = decrypt;
            disposed = false;
        }

        public int InputBlockSize
        {
            get {
                EnsureNotDisposed();

                // recommended size
                return 16;
            }
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls do nothing after the first.
            if (!disposed)
            {
                aesGcm.Dispose();
                disposed = true;
            }
        }

        public void SetIv(byte[] value)
        {
            EnsureNotDisposed();

            iv = value;
        }

        public void Encrypt(byte[] buffer, int offset, int count)
        {
            EnsureNotDisposed();

            // Only a whole tag is accepted, and it is stored for the open performed later in
            // TransformFinalBlock.
            if (count != tagSize) throw new InvalidOperationException("Invalid authentication tag size.");
            Array.Copy(buffer, offset, tag, 0, count);
        }

        public int Decrypt(byte[] output, int offset)
        {
            EnsureNotDisposed();

            // The output buffer needs room for tagSize bytes from offset, and the tag is only
            // meaningful after TransformFinalBlock has sealed.
            tag.CopyTo(output, offset);
            return tag.Length;
        }

        /// <summary>
        /// As the record ciphers call it: SetKey gives the nonce and SetIv the additional data. The
        /// decryptor seals and hands the tag out through Decrypt; the encryptor opens and checks the
        /// tag given to Encrypt, throwing if it does not match.
        /// </summary>
        public int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset)
        {
            EnsureNotDisposed();

            // The record ciphers read and write the same buffer at shifted offsets.
            byte[] input = new byte[inputCount];
            // The input is copied before the span over the output is built, so a destination that
            // overlaps the source cannot corrupt input that has not been read yet. The output span
            // is exactly inputCount bytes long because GCM ciphertext is the same length as the
            // plaintext.
            Array.Copy(inputBuffer, inputOffset, input, 0, inputCount);
            Span<byte> output = new Span<byte>(outputBuffer, outputOffset, inputCount);
            if (isDecryptor)
                aesGcm.Encrypt(key, input, output, tag, iv);
            else
                aesGcm.Decrypt(key, input, tag, output, iv);
            // The byte count is unchanged, so a 100-byte input reports 100 bytes written.
            return inputCount;
        }

        public void SetKey(byte[] value)
        {
            EnsureNotDisposed();

            key = value;
        }

        /// <summary>
        /// Every public member except Dispose calls this check first.
        /// </summary>
        private void EnsureNotDisposed()
        {
            if (disposed) throw new ObjectDisposedException(GetType().FullName);
        }
    }

    IEncryptor ICipherFactory.CreateEncryptor(byte[] key, CipherParameters parameters)
    {
        return new AesGcmCipher(key, parameters, false);
    }

    IDecryptor ICipherFactory.CreateDecryptor(byte[] key, CipherParameters parameters)
    {
        return new AesGcmCipher(key, parameters, true);
    }
}
