using System.Collections.Generic;

/// <summary>
///     Writes a certificate request message.
/// </summary>
internal class PskIdentityWriter
    : MessageSerializer<CertificateRequestMessage> {
    /// <summary>
    ///     Performs the serialization.
    /// </summary>
    /// <param name="writer">
    ///     The writer to write to.
    /// </param>
    /// <param name="message">
    ///     The input.
    /// </param>
    protected override void WriteMessage(BigEndianWriter writer, CertificateRequestMessage message) {
        // The count is cast to a byte, so the request context must be 255 bytes or shorter to
        // round-trip with the reader.
        writer.WriteByte((byte)message.RequestContext.Count);
        PacketWriteExtensions.WriteSegments(writer, message.RequestContext);
        WriteExtensions(writer, message);
    }
}

/// <summary>
///     Writes a certificate message.
/// </summary>
internal class CertificateWriter
    : MessageSerializer<CertificateMessage> {
    /// <summary>
    ///     Performs the serialization.
    /// </summary>
    /// <param name="writer">
    ///     The writer to write to.
    /// </param>
    /// <param name="message">
    ///     The input.
    /// </param>
    protected override void WriteMessage(BigEndianWriter writer, CertificateMessage message) {
        // Write transport data

        writer.WriteByte((byte)message.RequestContext.Count);
        PacketWriteExtensions.WriteSegments(writer, message.RequestContext);

        // The total written here must equal the sum of the per-entry headers, data and extensions
        // written below, because the reader checks each entry against this total.
        PacketWriteExtensions.WriteHeader(
            writer,
            (Uint24)SizeCalculator.GetSize((IEnumerable<CertificateEntry>)message.CertificateEntries));

        message.CertificateEntries.ForEach(entry => {
            var data = entry.SelectData();
            // The per-entry length header comes before the data, matching the 24-bit data length
            // the reader expects.
            PacketWriteExtensions.WriteHeader(writer, (Uint24)data.Count);
            PacketWriteExtensions.WriteSegments(writer, data);
            // The extensions are written after each entry's data, which matches the reader's order
            // of data followed by a 16-bit extensions block.
            WriteExtensions(writer, entry.ExtensionProvider);
        });
    }
}

/// <summary>
///     Writes a certificate verify message.
/// </summary>
internal class KeyShareEntryWriter
    : MessageSerializer<CertificateVerifyMessage> {
    /// <summary>
    ///     Performs the serialization.
    /// </summary>
    /// <param name="writer">
    ///     The writer to write to.
    /// </param>
    /// <param name="message">
    ///     The input.
    /// </param>
    protected override void WriteMessage(BigEndianWriter writer, CertificateVerifyMessage message) {
        writer.WriteUInt16((ushort)message.SignatureScheme);
        // The length is cast to ushort, so a signature longer than 65535 bytes would not keep its
        // true length.
        writer.WriteUInt16((ushort)message.Signature.Count);
        PacketWriteExtensions.WriteSegments(writer, message.Signature);
    }
}
