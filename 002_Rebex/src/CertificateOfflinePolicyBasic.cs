using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

using Rebex.Security.Certificates;
using Rebex.Security.Cryptography.Pkcs;

// ReSharper disable InheritdocConsiderUsage
// ReSharper disable ReturnTypeCanBeNotNullable
// ReSharper disable ParameterHidesMember
// ReSharper disable PossibleNullReferenceException
// ReSharper disable ConditionIsAlwaysTrueOrFalse
// ReSharper disable ConstantConditionalAccessQualifier
// ReSharper disable ConstantNullCoalescingCondition

/// <summary>
/// Options used when validating a certificate chain.
/// </summary>
internal class ValidationPolicy
{
	public ValidationOptions Options { get; set; }
	internal ParseState Store { get; set; }
	public string Name { get; set; }

	internal ValidationPolicy(ValidationOptions options, string name, ParseState store)
	{
		this.Options = options;
		this.Name = name;
		this.Store = store;
	}

	public ValidationPolicy()
		: this(ValidationOptions.None, null, ParseState.Writing)
	{
	}
}

/// <summary>
/// A context for binding a private key to a certificate.
/// </summary>
internal class KeyBindingContext
{
}

/// <summary>
/// Builds and validates certificate chains and binds private keys to certificates.
/// </summary>
internal sealed class CertificateProcessor : CertificateProcessorBase
{
	/// <summary>
	/// When true, Bind asks for a permanent key binding. The two shared instances differ only in
	/// this flag.
	/// </summary>
	private readonly bool _permanent;
	private static readonly CertificateProcessorBase _instance = new CertificateProcessor(false);
	private static readonly CertificateProcessorBase _instancePermanent = new CertificateProcessor(true);

	/// <summary>
	/// Gets the instance that binds keys ephemerally.
	/// </summary>
	public static CertificateProcessorBase GetEphemeral() => _instance;

	/// <summary>
	/// Gets the instance that binds keys permanently.
	/// </summary>
	public static CertificateProcessorBase GetPermanent() => _instancePermanent;
	private CertificateProcessor(bool permanent)
	{
		_permanent = permanent;
	}

	/// <inheritdoc/>
	public override void Bind(Certificate certificate, PrivateKeyInfo keyInfo, KeyBindingContext context)
	{
		// When CNG is available it binds the key. Otherwise binding works only on Core and throws
		// on other platforms.
		if (CngNative.IsCngSupported)
		{
			EphemeralKeyBinder.Bind(certificate, keyInfo, _permanent);
		}
		else
		{
			if (ArgumentValidator.IsCore)
				AlgorithmKeyBase2.BindPermanent(keyInfo, certificate.GetRawCertData(), _permanent);
			else
				throw new CryptographicException("Permanent bind is not supported on this platform.");
		}
	}

	/// <inheritdoc/>
	public override CertificateChain BuildChain(Certificate certificate, IEnumerable<Certificate> extraStore)
	{
		if (certificate == null) throw new ArgumentNullException(nameof(certificate));

		// The extra certificates are wrapped in a temporary store handle. The finally block
		// disposes it even if chain building throws.
		CertificateStoreHandle bridge = (extraStore != null) ? new CertificateStoreHandle(extraStore) : null;
		try
		{
			return BuildChain(certificate, bridge);
		}
		finally
		{
			if (bridge != null) bridge.Dispose();
		}
	}

	internal override CertificateChain BuildChain(Certificate certificate, CertificateStoreHandle extraStore)
	{
		if (certificate == null) throw new ArgumentNullException(nameof(certificate));

		OnBuildingChain(certificate);

		CertificateChain defChainInfo;
		// The offline engine is tried first. On Windows, if it finds no root, the current-user
		// engine is tried as well, and the chain with more certificates is kept. On a tie the
		// offline chain is kept.
		var chainInfo = CertificateChain.Acquire(certificate, extraStore, CertificateChain.GetOfflineEngine());
		if (ArgumentValidator.IsWindows && chainInfo.RootCertificate == null)
		{
			defChainInfo = CertificateChain.Acquire(certificate, extraStore, CertificateChainEngine.CurrentUser);
			if (defChainInfo.Count > chainInfo.Count)
				chainInfo = defChainInfo;
		}

		OnChainBuilt(certificate, chainInfo);

		return chainInfo;
	}

	/// <inheritdoc/>
	public override ValidationResult Validate(CertificateChain chain, ValidationPolicy policy)
	{
		if (chain == null) throw new ArgumentNullException(nameof(chain));

		OnValidating(chain);

		ValidationResult result;
		// A null policy validates with ValidationOptions.None. Validation always uses the offline
		// engine, never the user store.
		var options = policy != null ? policy.Options : ValidationOptions.None;
		result = chain.Validate(null, options, CertificateChain.GetOfflineEngine());

		OnValidated(chain, result);

		return result;
	}
}
