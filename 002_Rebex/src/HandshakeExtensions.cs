using System;
using System.Collections.Generic;
using System.Linq;

internal static class HandshakeExtensions
{
    /// <summary>
    /// Sums the encoded lengths of the certificate entries.
    /// </summary>
    /// <param name="certificateEntries"> The entries of interest. </param>
    /// <returns>
    /// The total length.
    /// </returns>
    public static int SumEntryLengths(this IEnumerable<CertificateEntry> certificateEntries)
    {
        if (certificateEntries == null)
            throw new ArgumentNullException(nameof(certificateEntries));

        // Each entry adds a 3-byte length prefix, its key data, a 2-byte prefix and its count; for
        // example key data of 100 bytes and a count of 5 gives 3 + 100 + 2 + 5 = 110. The int
        // total is unchecked and can wrap on very large input.
        return certificateEntries.Aggregate(0, (total, entry) => total + 3 + entry.GetKeyData().Length + 2 + entry.Count());
    }

    /// <summary>
    /// Evaluates whether the specified option is present in the parameters.
    /// </summary>
    /// <param name="parameters"> The parameters to check. </param>
    /// <param name="option"> The option whose presence is checked. </param>
    /// <returns>
    /// True if it is present.
    /// </returns>
    public static bool HasFlag(this TlsParameters parameters, ProtocolOptions option)
    {
        if (parameters == null)
            throw new ArgumentNullException(nameof(parameters));

        // Every bit of option must be set; a zero option is therefore always reported present.
        return (parameters.Options & option) == option;
    }
}
