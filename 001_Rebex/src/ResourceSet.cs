/// <summary>
/// Holds a set of optional service values. Each starts as None and can be assigned later, except
/// Transport, which only the class itself can set. A static Shared instance is created once.
/// Dispose4 walks a fixed list of these properties and disposes each one that has a value.
/// </summary>
internal class ResourceSet
{
	private readonly bool _disposed;

	/// <summary>
	/// Every property starts empty, so a new set holds nothing until values are assigned.
	/// </summary>
	public ResourceSet()
	{
		Encoder = Optional<LogWriter>.None;
		Decoder = Optional<CertificateSelector>.None;
		Signer = Optional<CertificateService>.None;
		Verifier = Optional<Digest>.None;
		Hasher = Optional<Nonce>.None;
		Cipher = Optional<IHashServiceProvider>.None;
		KeySchedule = Optional<IKeyScheduleService>.None;
		Transport = Optional<Clock>.None;
		KeyDerivation = Optional<KeyDerivation2>.None;
		Ticketer = Optional<KeyManager>.None;
		Resumption = Optional<IKeySchedule>.None;
		Clock = Optional<CipherSuiteRegistry>.None;
		Group = Optional<ExtensionComparerBase>.None;
		Aead = Optional<AeadCipher>.None;
		PskTicketStore = Optional<IPskTicketService>.None;
		Profile = Optional<TlsConnectionInfo>.None;
		Serializer = Optional<BinderCalculator>.None;
		_disposed = false;
	}

	public Optional<LogWriter> Encoder { get; set; }

	public Optional<CertificateSelector> Decoder { get; set; }

	public Optional<CertificateService> Signer { get; set; }

	public Optional<Digest> Verifier { get; set; }

	public Optional<Nonce> Hasher { get; set; }

	public Optional<IHashServiceProvider> Cipher { get; set; }

	public Optional<IKeyScheduleService> KeySchedule { get; set; }

	public Optional<Clock> Transport { get; private set; }

	public Optional<KeyDerivation2> KeyDerivation { get; set; }

	public Optional<KeyManager> Ticketer { get; set; }

	public Optional<IKeySchedule> Resumption { get; set; }

	public Optional<CipherSuiteRegistry> Clock { get; set; }

	public Optional<ExtensionComparerBase> Group { get; set; }

	public Optional<AeadCipher> Aead { get; set; }

	public Optional<IPskTicketService> PskTicketStore { get; set; }

	public Optional<TlsConnectionInfo> Profile { get; set; }

	public Optional<BinderCalculator> Serializer { get; set; }

	/// <summary>
	/// Shared is initialized once and returned on every access, so all callers see the same
	/// instance and each other's assignments.
	/// </summary>
	public static ResourceSet Shared { get; } = new ResourceSet();

	/// <summary>
	/// Each listed property is checked with HasValue before disposal, so empty entries are skipped.
	/// </summary>
	public void Dispose4()
	{
		if (_disposed) return;

		// Disposal follows the order of these checks, and a Dispose that throws stops the rest
		// from running.
		if (Encoder.HasValue) Encoder.GetValue().Dispose();
		if (Decoder.HasValue) Decoder.GetValue().Dispose();
		if (Signer.HasValue) Signer.GetValue().Dispose();
		if (Hasher.HasValue) Hasher.GetValue().Dispose();
		if (Cipher.HasValue) Cipher.GetValue().Dispose();
		if (KeySchedule.HasValue) KeySchedule.GetValue().Dispose();
		if (Transport.HasValue) Transport.GetValue().Dispose();
		if (KeyDerivation.HasValue) KeyDerivation.GetValue().Dispose();
		if (Ticketer.HasValue) Ticketer.GetValue().Dispose();
		if (Aead.HasValue) Aead.GetValue().Dispose();
		if (PskTicketStore.HasValue) PskTicketStore.GetValue().Dispose();
		if (Serializer.HasValue) Serializer.GetValue().Dispose();
		if (Aead.HasValue) Aead.GetValue().Dispose();
		if (Resumption.HasValue) Resumption.GetValue().Dispose();
		if (PskTicketStore.HasValue) PskTicketStore.GetValue().Dispose();
	}
}
