/*
 * Holds one revoked-certificate entry (serial number, revocation date and optional extensions) and
 * decodes it from or encodes it to an ASN.1 SEQUENCE. The reason-code extension is handled
 * specially. After decoding, End lifts a lone well-formed reason code into reasonCode and, if it
 * is non-critical, drops the extension collection. The Extensions getter rebuilds a collection
 * holding that code on demand. GetReasonCode reads whichever place currently holds the code, and
 * Accept goes through Extensions, so writing moves a held code back into the collection.
 */
using Rebex.Security;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Cryptography.Asn1;
using System;
using System.Security.Cryptography;

public partial class RevokedCertificate : IAsn1Node
{
    // Fields
    private IntegerValue serialNumber;
    private TimeValue revocationDate;
    private Rebex.Security.Certificates.CertificateExtensionCollection extensions;
    /// <summary>
    /// Holds the reason code while no collection carries it; the public constructors and End set
    /// it, and the Extensions getter clears it after rebuilding.
    /// </summary>
    private ErrorCode? reasonCode;
    private const string ReasonCodeOid = "2.5.29.21";

    // Methods
    internal RevokedCertificate()
    {
    }

    /// <summary>
    /// The int serial is turned into INTEGER content bytes by IntegerValue and then takes the
    /// byte-array path.
    /// </summary>
    public RevokedCertificate(int serialNumber, DateTime revocationDate, ErrorCode reason) : this(new IntegerValue(serialNumber).Data, revocationDate, reason)
    {
    }

    /// <summary>
    /// The serial is the contents of its ASN.1 INTEGER (two's complement), as GetSerialNumber
    /// returns it.
    /// </summary>
    public RevokedCertificate(byte[] serialNumber, DateTime revocationDate, ErrorCode reason)
    {
        this.serialNumber = new IntegerValue(serialNumber, true);
        this.revocationDate = new TimeValue(revocationDate);
        this.reasonCode = reason;
    }

    public byte[] GetSerialNumber()
    {
        return this.serialNumber.Data;
    }

    // Properties
    public DateTime RevocationDate
    {
        get
        {
            return this.revocationDate.ToDateTime();
        }
    }

    public Rebex.Security.Certificates.CertificateExtensionCollection Extensions
    {
        get
        {
            // The collection is built lazily so that a non-critical reason code pulled out in
            // End reappears on demand.
            if (this.extensions == null)
            {
                this.extensions = new Rebex.Security.Certificates.CertificateExtensionCollection();
                if (this.reasonCode.HasValue)
                {
                    // Builds the extension value as DER ENUMERATED: tag 10, length 1, then the
                    // code as one byte. For example, code 1 gives {10, 1, 1}, the exact shape
                    // ReadReasonCode accepts.
                    byte[] value = new byte[] { 10, 1, (byte)this.reasonCode.Value };
                    CertificateExtension extension = new CertificateExtension(ReasonCodeOid, false, value);
                    this.extensions.Add(extension);
                    // Once cleared, the collection is the only copy, so later GetReasonCode calls
                    // parse the code back through ReadReasonCode.
                    this.reasonCode = null;
                }
            }
            return this.extensions;
        }
    }

    public ErrorCode GetReasonCode()
    {
        if (this.reasonCode.HasValue)
        {
            return this.reasonCode.Value;
        }
        bool critical;
        ErrorCode? code = this.ReadReasonCode(out critical);
        // With neither a held code nor a matching extension, Ok is returned.
        return code.GetValueOrDefault(ErrorCode.Ok);
    }

    private ErrorCode? ReadReasonCode(out bool critical)
    {
        critical = false;
        if (this.extensions == null)
        {
            return null;
        }
        CertificateExtension extension = this.extensions[ReasonCodeOid];
        if (extension == null)
        {
            return null;
        }
        byte[] value = extension.Value;
        critical = extension.Critical;
        // Only the exact three-byte encoding counts. Anything else is treated as no reason code
        // and is also reported as non-critical.
        if (value == null || value.Length != 3 || value[0] != 10 || value[1] != 1)
        {
            critical = false;
            return null;
        }
        return (ErrorCode)value[2];
    }

    void IAsn1Node.Begin(Asn1Type type, bool tagged, int tag)
    {
        Asn1Codec.CheckType(Asn1Type.Sequence, type, tagged);
        // Clearing the decoded fields lets End detect missing ones; reasonCode is not reset here.
        this.serialNumber = null;
        this.revocationDate = null;
        this.extensions = null;
    }

    IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool tagged, int tag)
    {
        // Children are chosen by the tag argument: 0 for the serial, 1 for the date, 2 for the
        // extensions; any other tag returns null.
        switch (tag)
        {
            case 0:
                this.serialNumber = new IntegerValue();
                return this.serialNumber;

            case 1:
                this.revocationDate = new TimeValue();
                return this.revocationDate;

            case 2:
                this.extensions = new Rebex.Security.Certificates.CertificateExtensionCollection();
                return this.extensions;
        }
        return null;
    }

    void IAsn1Node.ReadValue(byte[] data, int startIndex, int length)
    {
    }

    void IAsn1Node.End()
    {
        if (this.serialNumber == null)
        {
            throw new CryptographicException("Serial number not found in revoked certificate.");
        }
        if (this.revocationDate == null)
        {
            throw new CryptographicException("Revocation date not found in revoked certificate.");
        }
        if (this.extensions == null)
        {
            return;
        }
        // Only a collection with exactly one extension is examined. With more, the code stays in
        // the collection and GetReasonCode parses it from there.
        if (this.extensions.Count != 1)
        {
            return;
        }
        bool critical;
        this.reasonCode = this.ReadReasonCode(out critical);
        if (!this.reasonCode.HasValue)
        {
            return;
        }
        // A critical reason code keeps the collection, so it is written back unchanged, while
        // GetReasonCode still returns the held value.
        if (!critical)
        {
            this.extensions = null;
        }
    }

    void IAsn1Node.Accept(Asn1Visitor writer)
    {
        // Reading Extensions here may create the collection and move a held reason code into it;
        // an empty collection is left out of the output.
        Rebex.Security.Certificates.CertificateExtensionCollection collection = this.Extensions;
        if (collection.Count != 0)
        {
            writer.WriteSequence(new IAsn1Node[] { this.serialNumber, this.revocationDate, collection });
        }
        else
        {
            writer.WriteSequence(new IAsn1Node[] { this.serialNumber, this.revocationDate });
        }
    }
}
