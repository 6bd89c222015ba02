/*
 * Stands in for connection settings until a real implementation is registered. Every property
 * accessor and both methods throw an InvalidOperationException carrying one fixed message. Because
 * the constructor is private, the shared Instance is the only object of this type.
 */
using System;

/// <summary>
/// Placeholder connection info used when no implementation was registered; every member throws.
/// </summary>
internal class UnregisteredConnectionInfo : IConnectionSettings
{
	private const string NotRegisteredMessage = "You should register ITlsConnectionInfo implementation in the TLS connection scoped services.";

	private UnregisteredConnectionInfo()
	{
	}

	public Optional<CertificatePair> Options
	{
		get => throw CreateNotRegisteredException();
		set => throw CreateNotRegisteredException();
	}

	public Optional<Rebex.Net.TlsCipher> CipherSuites
	{
		get => throw CreateNotRegisteredException();
		set => throw CreateNotRegisteredException();
	}

	public ThreadSafeList<PskSessionTicket> Entries
	{
		get => throw CreateNotRegisteredException();
	}

	public bool IsEnabled
	{
		get => throw CreateNotRegisteredException();
	}

	public string HostName
	{
		get => throw CreateNotRegisteredException();
		set => throw CreateNotRegisteredException();
	}

	public bool Validate() => throw CreateNotRegisteredException();

	public bool IsClosed() => throw CreateNotRegisteredException();

	/// <summary>
	/// Creates a new exception object for each failing access, so no exception instance is shared
	/// between throws, though all carry the same text.
	/// </summary>
	private static InvalidOperationException CreateNotRegisteredException() => new InvalidOperationException(NotRegisteredMessage);

	/// <summary>
	/// Shared instance.
	/// </summary>
	public static readonly UnregisteredConnectionInfo Instance = new UnregisteredConnectionInfo();
}
