using System.Security.Cryptography;

internal class EcbCipher : BCryptSymmetricAlgorithm {
    internal EcbCipher()
        : base(BCryptAlgorithmName.Aes, CipherMode.ECB) {
    }
    internal EcbCipher(BCryptAlgorithmDescriptor descriptor)
        : base(descriptor) {
    }
    /// <summary>
    /// ECB chains no blocks, so any IV supplied here is dropped and null is passed on.
    /// </summary>
    internal override ICryptoTransform CreateTransform(ReadMode mode, byte[] key, byte[] iv) => base.CreateTransform(mode, key, null);
}
