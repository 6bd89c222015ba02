using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Represents the settings of the TLS 1.3 negotiation.
/// </summary>
internal class ConnectionOptions
{
    /// <summary>
    /// Fields are set once in the constructor through private setters, so the options do not change
    /// after construction.
    /// </summary>
    private TimeoutSettings timeouts;
    private IEnumerable<ProtocolVersion> allowedVersions;
    private ResourceBundle scopedServices;
    private ReadPhase endPointRole;

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionOptions"/> class.
    /// </summary>
    /// <param name="endPointRole">The <see cref="EndPointRole"/> value.</param>
    public ConnectionOptions(ReadPhase endPointRole) : this(endPointRole, TimeoutSettings.Infinite, new[] { ProtocolVersion.Tls13 }, ResourceBundle.Instance) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionOptions"/> class.
    /// </summary>
    /// <param name="endPointRole">The <see cref="EndPointRole"/> value.</param>
    /// <param name="timeouts">The timeouts of the TLS negotiation.</param>
    public ConnectionOptions(ReadPhase endPointRole, TimeoutSettings timeouts) : this(endPointRole, timeouts, new[] { ProtocolVersion.Tls13 }, ResourceBundle.Instance) { }

    /// <summary>
    /// Initializes a new instance of the <see cref="ConnectionOptions"/> class.
    /// </summary>
    /// <param name="endPointRole">The <see cref="EndPointRole"/> value.</param>
    /// <param name="timeouts">The timeouts of the TLS negotiation.</param>
    /// <param name="allowedVersions">The allowed versions.</param>
    /// <param name="scopedServices">The TLS negotiation scoped services.</param>
    public ConnectionOptions(ReadPhase endPointRole, TimeoutSettings timeouts, IEnumerable<ProtocolVersion> allowedVersions, ResourceBundle scopedServices)
    {
        // The shorter constructors always pass a non-null timeout and bundle, so these checks
        // guard only direct calls to this overload.
        if (timeouts == null) throw new System.ArgumentNullException("timeouts");
        if (scopedServices == null) throw new System.ArgumentNullException("scopedServices");
        // The default value of the role is rejected, so every instance carries an explicitly
        // chosen role.
        if (endPointRole == default(ReadPhase)) throw new System.ArgumentException("endPointRole");
        // Tls13 must be among the allowed versions; a null sequence throws here from Any rather
        // than with an argument-null message, and an empty one is rejected as invalid.
        if (!allowedVersions.Any(version => version == ProtocolVersion.Tls13)) throw new System.ArgumentException("allowedVersions");

        this.EndPointRole = endPointRole;
        this.Timeouts = timeouts;
        // The sequence is stored as given, not copied, so a lazy or mutable sequence is evaluated
        // again on each enumeration by the caller.
        this.AllowedVersions = allowedVersions;
        this.ScopedServices = scopedServices;
    }

    /// <summary>
    /// Gets the timeouts and limits applicable the TLS negotiation.
    /// </summary>
    public TimeoutSettings Timeouts
    {
        get { return this.timeouts; }

        private set { this.timeouts = value; }
    }

    /// <summary>
    /// Gets the allowed TLS versions for the TLS negotiation.
    /// </summary>
    public IEnumerable<ProtocolVersion> AllowedVersions
    {
        get { return this.allowedVersions; }

        private set { this.allowedVersions = value; }
    }

    /// <summary>
    /// Provides access to the TLS negotiation scoped services that are guaranteed to be present.
    /// </summary>
    public ResourceBundle ScopedServices
    {
        get { return this.scopedServices; }

        private set { this.scopedServices = value; }
    }

    /// <summary>
    /// Gets the <see cref="EndPointRole"/> of the TLS negotiation.
    /// </summary>
    public ReadPhase EndPointRole
    {
        get { return this.endPointRole; }

        private set { this.endPointRole = value; }
    }
}
