using System;
using Rebex.Net;

static class TlsConnectionEndExtensions
{
    /// <summary>
    /// Maps each connection end to a fixed read phase; any value outside the three listed throws
    /// instead of picking a default.
    /// </summary>
    public static ReadPhase ToConnectionRole(this TlsConnectionEnd tlsConnectionEnd)
    {
        switch (tlsConnectionEnd)
        {
            case TlsConnectionEnd.None:
                return ReadPhase.Initial;
            case TlsConnectionEnd.Server:
                return ReadPhase.Body;
            case TlsConnectionEnd.Client:
                return ReadPhase.Header;
            default:
                throw new ArgumentOutOfRangeException("tlsConnectionEnd", tlsConnectionEnd.ToString());
        }
    }
}
