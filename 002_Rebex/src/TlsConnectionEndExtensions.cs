using System;
using Rebex.Net;

static class TlsConnectionEndExtensions
{
    /// <summary>
    /// Maps each connection end to its role (Kind0 for none); any value outside the three listed throws
    /// instead of picking a default.
    /// </summary>
    public static AlertLevel ToConnectionRole(this TlsConnectionEnd tlsConnectionEnd)
    {
        switch (tlsConnectionEnd)
        {
            case TlsConnectionEnd.None:
                return AlertLevel.Kind0;
            case TlsConnectionEnd.Server:
                return AlertLevel.Server;
            case TlsConnectionEnd.Client:
                return AlertLevel.Client;
            default:
                throw new ArgumentOutOfRangeException("tlsConnectionEnd", tlsConnectionEnd.ToString());
        }
    }
}
