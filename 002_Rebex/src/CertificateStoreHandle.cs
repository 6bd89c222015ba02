using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Rebex.Security.Certificates;

/// <summary>
/// A named certificate store of the current user, read through the platform's X509Store.
/// </summary>
internal class CertificateStoreHandle
{
	private readonly string _storeName;

	public CertificateStoreHandle(string storeName, BufferSizeMode bufferSize)
	{
		_storeName = storeName ?? throw new ArgumentNullException(nameof(storeName));
	}

	/// <summary>
	/// The store holds its certificates in the user's store folder, so they outlive the process.
	/// </summary>
	public bool IsPersistent => true;

	/// <summary>
	/// Lists the certificates of the store.
	/// </summary>
	public IEnumerable<Certificate> GetCertificates(FeatureFlags2 flags)
	{
		using (var store = new X509Store(_storeName, StoreLocation.CurrentUser))
		{
			store.Open(System.Security.Cryptography.X509Certificates.OpenFlags.ReadOnly | System.Security.Cryptography.X509Certificates.OpenFlags.OpenExistingOnly);
			return store.Certificates.Cast<X509Certificate2>().Select(c => new Certificate(c)).ToList();
		}
	}
}
