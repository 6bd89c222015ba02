/// <summary>
/// Holds seventeen optional slots for services and resources, one per type from the AEAD transform
/// provider to the PSK binder deriver, plus a static Instance built once when the type is
/// initialized. Each slot starts as None in the constructor and is filled by assigning its
/// property. Only EighthHandle cannot be set from outside the class, because its setter is private.
/// DisposeAll goes through the slots it lists and disposes the object in each slot that currently
/// has a value, leaving the Optional wrappers themselves as they are.
/// </summary>
internal class ResourceBundle
{
    /// <summary>
    /// Checked at the start of DisposeAll, which returns without disposing anything when it is
    /// true.
    /// </summary>
    private readonly bool _disposed;

    /// <summary>
    /// Each backing field below holds an Optional, so an unset slot is represented by None rather
    /// than null. The properties read and write these fields directly, with no checks.
    /// </summary>
    private Optional<AeadTransformProvider> _primaryHandle;

    private Optional<ICertificateHandler> _secondaryHandle;

    private Optional<CertificateHandlerBase> _tertiaryHandle;

    private Optional<ClientHelloNotifyService> _fourthHandle;

    private Optional<FifthResource> _fifthHandle;

    private Optional<HashServiceProvider> _sixthHandle;

    private Optional<KeyScheduleService> _seventhHandle;

    private Optional<Deriver> _eighthHandle;

    private Optional<KeyExchangeFactoryBase> _ninthHandle;

    private Optional<TenthResource> _tenthHandle;

    private Optional<ServerVerifyFinishedDataService> _eleventhHandle;

    private Optional<IMessageSerializer> _twelfthHandle;

    private Optional<IHandshakeValidator> _thirteenthHandle;

    private Optional<FourteenthResource> _fourteenthHandle;

    private Optional<IServerPskService> _fifteenthHandle;

    private Optional<IConnectionSettings> _sixteenthHandle;

    private Optional<PskBinderDeriverBase> _seventeenthHandle;

    /// <summary>
    /// コンストラクター
    /// </summary>
    public ResourceBundle()
    {
        // Each of the seventeen slots is set to None here, so HasValue stays false until a caller
        // assigns a service. The assignment order differs from the declaration order, but each
        // slot is assigned exactly once.
        PrimaryHandle = Optional<AeadTransformProvider>.None;
        SecondaryHandle = Optional<ICertificateHandler>.None;
        TertiaryHandle = Optional<CertificateHandlerBase>.None;
        FourthHandle = Optional<ClientHelloNotifyService>.None;
        FifthHandle = Optional<FifthResource>.None;
        SixthHandle = Optional<HashServiceProvider>.None;
        SeventhHandle = Optional<KeyScheduleService>.None;
        EighthHandle = Optional<Deriver>.None;
        NinthHandle = Optional<KeyExchangeFactoryBase>.None;
        TenthHandle = Optional<TenthResource>.None;
        TwelfthHandle = Optional<IMessageSerializer>.None;
        ThirteenthHandle = Optional<IHandshakeValidator>.None;
        SeventeenthHandle = Optional<PskBinderDeriverBase>.None;
        FourteenthHandle = Optional<FourteenthResource>.None;
        EleventhHandle = Optional<ServerVerifyFinishedDataService>.None;
        FifteenthHandle = Optional<IServerPskService>.None;
        SixteenthHandle = Optional<IConnectionSettings>.None;
        _disposed = false;
    }

    /// <summary>
    /// A setter replaces the Optional wholesale. Assigning a new value does not dispose the object
    /// that slot held before.
    /// </summary>
    public Optional<AeadTransformProvider> PrimaryHandle { get => _primaryHandle; set => _primaryHandle = value; }

    public Optional<ICertificateHandler> SecondaryHandle { get => _secondaryHandle; set => _secondaryHandle = value; }

    public Optional<CertificateHandlerBase> TertiaryHandle { get => _tertiaryHandle; set => _tertiaryHandle = value; }

    public Optional<ClientHelloNotifyService> FourthHandle { get => _fourthHandle; set => _fourthHandle = value; }

    public Optional<FifthResource> FifthHandle { get => _fifthHandle; set => _fifthHandle = value; }

    public Optional<HashServiceProvider> SixthHandle { get => _sixthHandle; set => _sixthHandle = value; }

    public Optional<KeyScheduleService> SeventhHandle { get => _seventhHandle; set => _seventhHandle = value; }

    /// <summary>
    /// Because the setter is private, code outside this class can only read this slot, and the
    /// constructor leaves it as None.
    /// </summary>
    public Optional<Deriver> EighthHandle { get => _eighthHandle; private set => _eighthHandle = value; }

    public Optional<KeyExchangeFactoryBase> NinthHandle { get => _ninthHandle; set => _ninthHandle = value; }

    public Optional<TenthResource> TenthHandle { get => _tenthHandle; set => _tenthHandle = value; }

    public Optional<ServerVerifyFinishedDataService> EleventhHandle { get => _eleventhHandle; set => _eleventhHandle = value; }

    public Optional<IMessageSerializer> TwelfthHandle { get => _twelfthHandle; set => _twelfthHandle = value; }

    public Optional<IHandshakeValidator> ThirteenthHandle { get => _thirteenthHandle; set => _thirteenthHandle = value; }

    public Optional<FourteenthResource> FourteenthHandle { get => _fourteenthHandle; set => _fourteenthHandle = value; }

    public Optional<IServerPskService> FifteenthHandle { get => _fifteenthHandle; set => _fifteenthHandle = value; }

    public Optional<IConnectionSettings> SixteenthHandle { get => _sixteenthHandle; set => _sixteenthHandle = value; }

    public Optional<PskBinderDeriverBase> SeventeenthHandle { get => _seventeenthHandle; set => _seventeenthHandle = value; }

    /// <summary>
    /// Returns the bundle created by the static field initializer below. The public constructor
    /// still allows other, independent bundles to be created.
    /// </summary>
    public static ResourceBundle Instance { get => _instance; }

    public void DisposeAll()
    {
        if (_disposed) return;

        // A slot's object is disposed only when HasValue is true, so None slots are skipped and
        // GetValue is not called on an empty Optional. The checks run in this fixed order, so a
        // Dispose that throws stops the remaining slots from being reached.
        if (PrimaryHandle.HasValue) PrimaryHandle.GetValue().Dispose();
        if (SecondaryHandle.HasValue) SecondaryHandle.GetValue().Dispose();
        if (TertiaryHandle.HasValue) TertiaryHandle.GetValue().Dispose();
        if (FifthHandle.HasValue) FifthHandle.GetValue().Dispose();
        if (SixthHandle.HasValue) SixthHandle.GetValue().Dispose();
        if (SeventhHandle.HasValue) SeventhHandle.GetValue().Dispose();
        if (EighthHandle.HasValue) EighthHandle.GetValue().Dispose();
        if (NinthHandle.HasValue) NinthHandle.GetValue().Dispose();
        if (TenthHandle.HasValue) TenthHandle.GetValue().Dispose();
        if (FourteenthHandle.HasValue) FourteenthHandle.GetValue().Dispose();
        if (FifteenthHandle.HasValue) FifteenthHandle.GetValue().Dispose();
        if (SeventeenthHandle.HasValue) SeventeenthHandle.GetValue().Dispose();
        if (FourteenthHandle.HasValue) FourteenthHandle.GetValue().Dispose();
        if (EleventhHandle.HasValue) EleventhHandle.GetValue().Dispose();
        if (FifteenthHandle.HasValue) FifteenthHandle.GetValue().Dispose();
    }

    /// <summary>
    /// Set once when the type is initialized, so Instance returns the same bundle on every read.
    /// </summary>
    private static readonly ResourceBundle _instance = new ResourceBundle();
}
