/*
 * Pairs a status with an optional revoked-certificate entry. When built from an entry, the status
 * is ServerRole.Relay and the date and reason come from that entry; otherwise both are null.
 */
using Rebex.Security;
using System;

public class RevokedCertificateInfo
{
    // Fields
    private RevokedCertificate certificate;
    private ServerRole status;

    // Methods
    internal RevokedCertificateInfo(ServerRole status)
    {
        this.Status = status;
    }

    internal RevokedCertificateInfo(RevokedCertificate cert)
    {
        this.Status = ServerRole.Relay;
        this.certificate = cert;
    }

    // Properties
    public ServerRole Status
    {
        get
        {
            return this.status;
        }
        private set
        {
            this.status = value;
        }
    }

    public DateTime? RevocationDate
    {
        get
        {
            if (this.certificate != null)
            {
                return new DateTime?(this.certificate.RevocationDate);
            }
            return null;
        }
    }

    public ErrorCode? ReasonCode
    {
        get
        {
            if (this.certificate != null)
            {
                // This is non-null whenever an entry exists, because GetReasonCode falls back to
                // Ok when no reason code is present.
                return new ErrorCode?(this.certificate.GetReasonCode());
            }
            return null;
        }
    }
}
