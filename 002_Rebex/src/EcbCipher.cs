using System.Security.Cryptography;

/// <summary>
/// An AES algorithm in ECB mode, or in the descriptor's mode.
/// </summary>
internal class EcbChainingMode : BCryptSymmetricAlgorithm {
    internal EcbChainingMode()
        : base(CngAlgorithm.Aes, CipherMode.ECB) {
    }
    internal EcbChainingMode(BCryptSymmetricAlgorithmDescriptor descriptor)
        : base(descriptor) {
    }
    /// <summary>
    /// The transform is always built with a null IV, whatever IV the caller passes.
    /// </summary>
    internal override ICryptoTransform CreateTransform(CipherDirection mode, byte[] key, byte[] iv) => base.CreateTransform(mode, key, null);
}
