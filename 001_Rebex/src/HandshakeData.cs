using System;

/// <summary>
///     Represents a resumption secret.
/// </summary>
internal struct ResumptionSecret
    : IEquatable<ResumptionSecret> {
    /// <summary>
    ///     The secret.
    /// </summary>
    [Sensitive]
    private Secret _Secret;

    /// <summary>
    ///     The hash algorithm.
    /// </summary>
    [Sensitive]
    private HashAlgorithm2 _HashAlgorithm;

    /// <summary>
    ///     Indicates whether the structure has been initialized.
    /// </summary>
    [Sensitive]
    private bool _IsValid;

    /// <summary>
    ///     Initializes a new instance of the
    ///     <see cref="ResumptionSecret" />
    ///     structure.
    /// </summary>
    /// <param name="secret">
    ///     The secret.
    /// </param>
    /// <param name="hashAlgorithm">
    ///     The hash algorithm.
    /// </param>
    /// <exception cref="ArgumentException">
    ///     The length of <paramref name="secret" /> does not match the hash algorithm.
    /// </exception>
    public ResumptionSecret(Secret secret, HashAlgorithm2 hashAlgorithm) {
        // Sanity check

        secret.EnsureValid();

        // Arguemnt validation

        hashAlgorithm.EnsureDefined();

        // Store inputs

        _Secret = secret;
        // The secret and algorithm are stored before the length check, but on failure the
        // constructor throws, so no caller ever sees a partly stored value.
        _HashAlgorithm = hashAlgorithm;

        // The secret length must equal the integer value of the hash algorithm, so the enum value
        // is read as a size in bytes; for example, a value of 32 requires a 32-byte secret.
        var bytes = secret.Bytes;
        if (bytes.Count != (int)hashAlgorithm)
            throw new ArgumentException("secret");

        // This is set only after every check has passed, so a default-constructed struct stays
        // invalid and its conversions throw.
        _IsValid = true;
    }

    /// <summary>
    ///     Gets a value indicating whether the structure has been
    ///     initialized.
    /// </summary>
    /// <value>
    ///     <see langword="true" /> if the structure has been initialized;
    ///     otherwise,
    ///     <see langword="false" />
    ///     .
    /// </value>
    public bool IsValid => _IsValid;

    /// <summary>
    ///     Throws an exception if the structure is uninitialized.
    /// </summary>
    public void EnsureValid() {
        // Checkj invariant
        if (!IsValid) ThrowHelper.ThrowInvalidOperationException<ResumptionSecret>();
    }

    /// <summary>
    ///     The secret bytes.
    /// </summary>
    public Segment<byte> SecretBytes => _Secret.Bytes;

    /// <summary>
    ///     The hash algorithm.
    /// </summary>
    public HashAlgorithm2 HashAlgorithm => _HashAlgorithm;

    /// <summary>
    ///     Determines whether the specified
    ///     <see cref="object" />
    ///     is equal to the current
    ///     <see cref="object" />
    ///     .
    /// </summary>
    /// <param name="other">
    ///     The other object to compare this object with.
    /// </param>
    /// <returns>
    ///     <see langword="true" />
    ///     if the two objects are equal.
    /// </returns>
    public bool Equals(ResumptionSecret other)
        => _Secret.Equals(other._Secret) && _HashAlgorithm.Equals(other._HashAlgorithm);

    /// <summary>
    ///     Determines whether the specified
    ///     <see cref="object" />
    ///     is equal to the current
    ///     <see cref="object" />
    ///     .
    ///     <para>
    ///         Overrides
    ///         <see cref="object.Equals(object)" />
    ///         .
    ///     </para>
    /// </summary>
    /// <param name="obj">
    ///     The object to compare with the current object.
    /// </param>
    /// <returns>
    ///     <see langword="true" />
    ///     if the specified
    ///     <see cref="object" />
    ///     is equal to the current
    ///     <see cref="object" />
    ///     .
    /// </returns>
    public override bool Equals(object obj) {
        // Check for null.
        if (obj == null
            || !(obj is ResumptionSecret))
            return false;

        // Call strongly typed version of Equals.
        return Equals((ResumptionSecret)obj);
    }

    /// <summary>
    ///     Generates a hash code for the current
    ///     <see cref="object" />
    ///     instance.
    ///     <para>
    ///         Overrides
    ///         <see cref="object.GetHashCode()" />
    ///         .
    ///     </para>
    /// </summary>
    /// <returns>A hash-code for the current object.</returns>
    public override int GetHashCode() => _Secret.GetHashCode() * 397 ^ _HashAlgorithm.GetHashCode();

    /// <summary>
    ///     Returns a
    ///     <see cref="string" />
    ///     representing the object.
    ///     <para>
    ///         Overrides
    ///         <see cref="object.ToString()" />
    ///         .
    ///     </para>
    /// </summary>
    /// <returns>
    ///     A
    ///     <see cref="string" />
    ///     representing the object.
    /// </returns>
    public override string ToString()
        => StringFormatter.Format("ResumptionSecret: HashHashSizeInBytes: {0}, Secret: {1}", new object[] { _HashAlgorithm, _Secret });

    /// <summary>
    ///     Returns the resumption master secret.
    /// </summary>
    /// <param name="resumptionSecret">
    ///     The resumption secret.
    /// </param>
    /// <returns>
    ///     The resumption master secret.
    /// </returns>
    public static implicit operator Secret(ResumptionSecret resumptionSecret) {
        // Check state

        resumptionSecret.EnsureValid();

        // A default instance fails EnsureValid above, so this conversion never hands out an unset
        // secret.
        return resumptionSecret._Secret;
    }

    /// <summary>
    ///     Returns the resumption master secret.
    /// </summary>
    /// <param name="resumptionSecret">
    ///     The resumption secret.
    /// </param>
    /// <returns>
    ///     The resumption master secret.
    /// </returns>
    public static implicit operator Segment<byte>(ResumptionSecret resumptionSecret) {
        // Check state

        resumptionSecret.EnsureValid();

        // The same validity check as the Secret conversion applies, so both conversions fail alike
        // on a default instance.
        return resumptionSecret.SecretBytes;
    }
}

/// <summary>
///     Represents a secret.
/// </summary>
internal struct Secret
    : IEquatable<Secret> {
    /// <summary>
    ///     The secret.
    /// </summary>
    [Sensitive]
    private Segment<byte> _Value;

    /// <summary>
    ///     Indicates whether the structure has been initialized.
    /// </summary>
    [Sensitive]
    private bool _IsValid;

    /// <summary>
    ///     Initializes a new instance of the
    ///     <see cref="Secret" />
    ///     structure.
    /// </summary>
    /// <param name="secret">
    ///     The secret.
    /// </param>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="secret" /> is <see langword="null" /> or empty.
    /// </exception>
    public Secret(Segment<byte> secret) {
        // Argument validation

        if (secret.IsEmpty) throw new ArgumentNullException(nameof(secret));

        // Store input

        _Value = secret;
        // An empty segment is rejected above, so a valid Secret always holds at least one byte.
        _IsValid = true;
    }

    /// <summary>
    ///     Gets a value indicating whether the structure has been
    ///     initialized.
    /// </summary>
    /// <value>
    ///     <see langword="true" /> if the structure has been initialized;
    ///     otherwise,
    ///     <see langword="false" />
    ///     .
    /// </value>
    public bool IsValid => _IsValid;

    /// <summary>
    ///     The secret.
    /// </summary>
    public Segment<byte> Bytes => _Value;

    /// <summary>
    ///     Throws an exception if the structure is uninitialized.
    /// </summary>
    public void EnsureValid() {
        // Checkj invariant
        if (!IsValid) ThrowHelper.ThrowInvalidOperationException<Secret>();
    }

    /// <summary>
    ///     Determines whether the specified
    ///     <see cref="object" />
    ///     is equal to the current
    ///     <see cref="object" />
    ///     .
    /// </summary>
    /// <param name="other">
    ///     The other object to compare this object with.
    /// </param>
    /// <returns>
    ///     <see langword="true" />
    ///     if the two objects are equal.
    /// </returns>
    public bool Equals(Secret other) => Bytes.Equals(other.Bytes);

    /// <summary>
    ///     Determines whether the specified
    ///     <see cref="object" />
    ///     is equal to the current
    ///     <see cref="object" />
    ///     .
    ///     <para>
    ///         Overrides
    ///         <see cref="object.Equals(object)" />
    ///         .
    ///     </para>
    /// </summary>
    /// <param name="obj">
    ///     The object to compare with the current object.
    /// </param>
    /// <returns>
    ///     <see langword="true" />
    ///     if the specified
    ///     <see cref="object" />
    ///     is equal to the current
    ///     <see cref="object" />
    ///     .
    /// </returns>
    public override bool Equals(object obj) {
        // Check for null.
        if (obj == null
            || !(obj is Secret))
            return false;

        // Call strongly typed version of Equals.
        return Equals((Secret)obj);
    }

    /// <summary>
    ///     Generates a hash code for the current
    ///     <see cref="object" />
    ///     instance.
    ///     <para>
    ///         Overrides
    ///         <see cref="object.GetHashCode()" />
    ///         .
    ///     </para>
    /// </summary>
    /// <returns>A hash-code for the current object.</returns>
    public override int GetHashCode() => Bytes.GetHashCode();

    /// <summary>
    ///     Returns the secret bytes.
    /// </summary>
    /// <param name="secret">
    ///     The secret.
    /// </param>
    /// <returns>
    ///     The secret bytes.
    /// </returns>
    public static implicit operator Segment<byte>(Secret secret) {
        // Check state

        secret.EnsureValid();

        // The conversion checks validity first, so a default Secret cannot silently turn into an
        // empty segment.
        return secret.Bytes;
    }

    /// <summary>
    ///     Returns the secret as a pseudo-random key.
    /// </summary>
    /// <param name="secret">
    ///     The secret.
    /// </param>
    /// <returns>
    ///     The pseudo-random key.
    /// </returns>
    public static implicit operator PseudoRandomKey(Secret secret) {
        // Check state

        secret.EnsureValid();

        // The same validity rule applies before the bytes are wrapped as a pseudo-random key.
        return new PseudoRandomKey(secret.Bytes);
    }

    /// <summary>
    ///     Returns the secret made from a pseudo-random key.
    /// </summary>
    /// <param name="pseudoRandomKey">
    ///     The pseudo-random key.
    /// </param>
    /// <returns>
    ///     The secret.
    /// </returns>
    public static implicit operator Secret(PseudoRandomKey pseudoRandomKey) => new Secret(pseudoRandomKey.PseudoRandomKeyBytes);

    /// <summary>
    ///     Returns the secret made from an output key.
    /// </summary>
    /// <param name="outputKeyingMaterial">
    ///     The output key.
    /// </param>
    /// <returns>
    ///     The secret.
    /// </returns>
    public static implicit operator Secret(OutputKey outputKeyingMaterial) => new Secret(outputKeyingMaterial.OutputKeyBytes);

    /// <summary>
    ///     Returns a
    ///     <see cref="string" />
    ///     representing the object.
    ///     <para>
    ///         Overrides
    ///         <see cref="object.ToString()" />
    ///         .
    ///     </para>
    /// </summary>
    /// <returns>
    ///     A
    ///     <see cref="string" />
    ///     representing the object.
    /// </returns>
    public override string ToString() => StringFormatter.Format("Value: {0}", new object[] { _Value });
}

/// <summary>
///     Represents a server secret.
/// </summary>
internal struct ServerSecret
    : IEquatable<ServerSecret> {
    /// <summary>
    ///     The secret.
    /// </summary>
    [Sensitive]
    private Secret _Secret;

    /// <summary>
    ///     The hash algorithm.
    /// </summary>
    [Sensitive]
    private HashAlgorithm2 _HashAlgorithm;

    /// <summary>
    ///     Indicates whether the structure has been initialized.
    /// </summary>
    [Sensitive]
    private bool _IsValid;

    /// <summary>
    ///     Initializes a new instance of the
    ///     <see cref="ServerSecret" />
    ///     structure.
    /// </summary>
    /// <param name="secret">
    ///     The secret.
    /// </param>
    /// <param name="hashAlgorithm">
    ///     The hash algorithm.
    /// </param>
    /// <exception cref="ArgumentException">
    ///     The length of <paramref name="secret" /> does not match the hash algorithm.
    /// </exception>
    public ServerSecret(Secret secret, HashAlgorithm2 hashAlgorithm) {
        // Sanity check

        secret.EnsureValid();

        // Arguemnt validation

        hashAlgorithm.EnsureDefined();

        // Store inputs

        _Secret = secret;
        // The secret and algorithm are stored before the length check, but a mismatch throws, so
        // no partly built value escapes.
        _HashAlgorithm = hashAlgorithm;

        // The length rule is the same as for ResumptionSecret: the secret's byte count must equal
        // the algorithm's integer value.
        var bytes = secret.Bytes;
        if (bytes.Count != (int)hashAlgorithm)
            throw new ArgumentException("secret");

        // This is reached only after every check has passed, so the default struct stays invalid.
        _IsValid = true;
    }

    /// <summary>
    ///     Gets a value indicating whether the structure has been
    ///     initialized.
    /// </summary>
    /// <value>
    ///     <see langword="true" /> if the structure has been initialized;
    ///     otherwise,
    ///     <see langword="false" />
    ///     .
    /// </value>
    public bool IsValid => _IsValid;

    /// <summary>
    ///     Throws an exception if the structure is uninitialized.
    /// </summary>
    /// <exception cref="InvalidOperationException">
    ///     The structure is uninitialized.
    /// </exception>
    public void EnsureValid() {
        // Checkj invariant
        if (!IsValid) ThrowHelper.ThrowInvalidOperationException<ServerSecret>();
    }

    /// <summary>
    ///     The secret bytes.
    /// </summary>
    public Segment<byte> SecretBytes => _Secret.Bytes;

    /// <summary>
    ///     The hash algorithm.
    /// </summary>
    public HashAlgorithm2 HashAlgorithm => _HashAlgorithm;

    /// <summary>
    ///     Determines whether the specified
    ///     <see cref="object" />
    ///     is equal to the current
    ///     <see cref="object" />
    ///     .
    /// </summary>
    /// <param name="other">
    ///     The other object to compare this object with.
    /// </param>
    /// <returns>
    ///     <see langword="true" />
    ///     if the two objects are equal.
    /// </returns>
    public bool Equals(ServerSecret other)
        => _Secret.Equals(other._Secret) && _HashAlgorithm.Equals(other._HashAlgorithm);

    /// <summary>
    ///     Determines whether the specified
    ///     <see cref="object" />
    ///     is equal to the current
    ///     <see cref="object" />
    ///     .
    ///     <para>
    ///         Overrides
    ///         <see cref="object.Equals(object)" />
    ///         .
    ///     </para>
    /// </summary>
    /// <param name="obj">
    ///     The object to compare with the current object.
    /// </param>
    /// <returns>
    ///     <see langword="true" />
    ///     if the specified
    ///     <see cref="object" />
    ///     is equal to the current
    ///     <see cref="object" />
    ///     .
    /// </returns>
    public override bool Equals(object obj) {
        // Check for null.
        if (obj == null
            || !(obj is ServerSecret))
            return false;

        // Call strongly typed version of Equals.
        return Equals((ServerSecret)obj);
    }

    /// <summary>
    ///     Generates a hash code for the current
    ///     <see cref="object" />
    ///     instance.
    ///     <para>
    ///         Overrides
    ///         <see cref="object.GetHashCode()" />
    ///         .
    ///     </para>
    /// </summary>
    /// <returns>A hash-code for the current object.</returns>
    public override int GetHashCode() => _Secret.GetHashCode() * 397 ^ _HashAlgorithm.GetHashCode();

    /// <summary>
    ///     Returns a
    ///     <see cref="string" />
    ///     representing the object.
    ///     <para>
    ///         Overrides
    ///         <see cref="object.ToString()" />
    ///         .
    ///     </para>
    /// </summary>
    /// <returns>
    ///     A
    ///     <see cref="string" />
    ///     representing the object.
    /// </returns>
    public override string ToString()
        => StringFormatter.Format("ServerSecret: HashHashSizeInBytes: {0}, Secret: {1}", new object[] { _HashAlgorithm, _Secret });

    /// <summary>
    ///     Returns the secret.
    /// </summary>
    /// <param name="serverSecret">
    ///     The server secret.
    /// </param>
    /// <returns>
    ///     The server secret.
    /// </returns>
    public static implicit operator Secret(ServerSecret serverSecret) {
        // Check state

        serverSecret.EnsureValid();

        // The conversion throws on a default instance instead of returning an uninitialized
        // Secret.
        return serverSecret._Secret;
    }

    /// <summary>
    ///     Returns the server secret bytes.
    /// </summary>
    /// <param name="serverSecret">
    ///     The server secret.
    /// </param>
    /// <returns>
    ///     The server secret.
    /// </returns>
    public static implicit operator Segment<byte>(ServerSecret serverSecret) {
        // Check state

        serverSecret.EnsureValid();

        // The same validity check is applied before the raw bytes are exposed.
        return serverSecret.SecretBytes;
    }
}
