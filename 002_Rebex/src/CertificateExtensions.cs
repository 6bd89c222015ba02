/*
 * Extension methods that return a certificate's native handle and the encoded bytes of its issuer
 * name.
 */
using System;
using System.Security.Cryptography.X509Certificates;

// ReSharper disable once CheckNamespace
internal static class CertificateExtensions
{
	[System.Security.SecuritySafeCritical]
	public static IntPtr GetHandle(this X509Certificate certificate)
	{
		return certificate.Handle;
	}

	public static byte[] GetIssuerRawData(this X509Certificate2 certificate2)
	{
		// The issuer name comes back as encoded bytes, not as text.
		return certificate2.IssuerName.RawData;
	}
}
