using System;
using System.Collections.Generic;

/// <summary>
///     Represents the key shares, one for each named group.
/// </summary>
internal class KeyShareCollection {
    /// <summary>
    ///     The key shares by named group.
    /// </summary>
    private readonly IDictionary<NamedGroup, KeyExchange> _KeyShares;

    /// <summary>
    ///     Value indicating whether the collection has been released.
    /// </summary>
    private bool _IsReleased;

    /// <summary>
    ///     Initializes a new instance of the
    ///     <see cref="KeyShareCollection" />
    ///     class.
    /// </summary>
    public KeyShareCollection() => _KeyShares = new Dictionary<NamedGroup, KeyExchange>();

    /// <summary>
    ///     The key shares.
    /// </summary>
    public IEnumerable<KeyExchange> KeyShares {
        get {
            // Check state
            EnsureNotDisposed();

            // This returns the live values collection rather than a copy, so later adds or clears
            // show through to anyone still enumerating it.
            return _KeyShares.Values;
        }
    }

    /// <summary>
    ///     Adds a key share.
    /// </summary>
    /// <param name="keysForNamedGroup">
    ///     The key share.
    /// </param>
    /// <exception cref="ArgumentNullException">
    ///     <paramref name="keysForNamedGroup" /> is <see langword="null" />.
    /// </exception>
    public void AddKeyShare(KeyExchange keysForNamedGroup) {
        // Check state
        EnsureNotDisposed();

        // The null check comes before the key is read, because reading NamedGroup from a null
        // share would fail with a less clear exception.
        if (keysForNamedGroup == null) throw new ArgumentNullException(nameof(keysForNamedGroup));

        // Dictionary.Add throws on a duplicate key, so each named group can hold at most one key
        // share.
        _KeyShares.Add(keysForNamedGroup.NamedGroup, keysForNamedGroup);
    }

    /// <summary>
    ///     Gets the key share for a named group.
    /// </summary>
    /// <param name="namedGroup">
    ///     The named group.
    /// </param>
    /// <returns>
    ///     The key share, or <see langword="null" /> if there is none.
    /// </returns>
    public KeyExchange GetKeyShare(NamedGroup namedGroup) {
        // Check state
        EnsureNotDisposed();

        // TryGetValue leaves the out value at its default when the key is missing, so the method
        // returns null instead of throwing.
        _KeyShares.TryGetValue(namedGroup, out var keyShare);
        return keyShare;
    }

    /// <summary>
    ///     Determines whether there is a key share for a named group.
    /// </summary>
    /// <param name="namedGroup">
    ///     The named group.
    /// </param>
    /// <returns>
    ///     <see langword="true" /> if there is a key share; otherwise, <see langword="false" />.
    /// </returns>
    public bool HasKeyShare(NamedGroup namedGroup) {
        // Check state
        EnsureNotDisposed();

        return _KeyShares.ContainsKey(namedGroup);
    }

    /// <summary>
    ///     Disposes all key shares and clears the collection.
    /// </summary>
    public void DisposeAndClear() {
        // Check state
        EnsureNotDisposed();

        // Every share is disposed before the clear, so no disposable is lost without being
        // released.
        EnumerableExtensions.ForEach(_KeyShares.Values, keyShare => keyShare.Dispose());
        _KeyShares.Clear();
    }

    /// <summary>
    ///     Releases the collection.
    /// </summary>
    public void Release() {
        // The resources are released first, while EnsureNotDisposed still passes, and the flag is
        // set afterwards. Setting the flag first would make DisposeAndClear throw.
        ReleaseResources(true);
        // After this point every member throws, including a second call to Release.
        _IsReleased = true;
    }

    /// <summary>
    ///     Throws an exception if the collection has been released.
    /// </summary>
    protected virtual void EnsureNotDisposed() {
        // Check state
        if (_IsReleased) ThrowHelper.ThrowObjectDisposed(GetType());
    }

    /// <summary>
    ///     Releases the resources.
    /// </summary>
    /// <param name="releasing">
    ///     Indicates whether the resources are released.
    /// </param>
    protected void ReleaseResources(bool releasing) {
        if (releasing) DisposeAndClear();
    }
}
