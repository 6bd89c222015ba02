/*
 * Keeps one KeyExchangeContext per group, keyed by each context's Group, and owns their disposal.
 * Each lookup and change first checks the closed flag. Close disposes all stored contexts and
 * empties the store before marking it closed.
 */
using System;
using System.Collections.Generic;

internal class KeyShareStore
{
    private readonly System.Collections.Generic.IDictionary<ExtensionKind, KeyExchangeContext> keys;
    private bool closed;

    public KeyShareStore()
    {
        this.keys = new System.Collections.Generic.Dictionary<ExtensionKind, KeyExchangeContext>();
    }

    public System.Collections.Generic.IEnumerable<KeyExchangeContext> Keys
    {
        get
        {
            EnsureNotClosed();
            // Returns the dictionary's live value collection, so it reflects later additions and
            // the clear in DisposeAllKeys.
            return keys.Values;
        }
    }

    public void AddKey(KeyExchangeContext keysForNamedGroup)
    {
        EnsureNotClosed();
        if (keysForNamedGroup == null)
            throw new System.ArgumentNullException("keysForNamedGroup");
        // Dictionary.Add throws ArgumentException if a context for the same group is already
        // stored.
        keys.Add(keysForNamedGroup.Group, keysForNamedGroup);
    }

    public KeyExchangeContext GetKey(ExtensionKind group)
    {
        EnsureNotClosed();
        KeyExchangeContext key;
        // A missing group leaves key at its default, so the result is null rather than an
        // exception.
        keys.TryGetValue(group, out key);
        return key;
    }

    public bool ContainsGroup(ExtensionKind group)
    {
        EnsureNotClosed();
        return keys.ContainsKey(group);
    }

    public void DisposeAllKeys()
    {
        EnsureNotClosed();
        System.Collections.Generic.ICollection<KeyExchangeContext> values = keys.Values;
        EnumerableExtensions.ForEach<KeyExchangeContext>(values, key => key.Dispose());
        keys.Clear();
    }

    public void Close()
    {
        ReleaseResources(true);
        closed = true;
    }

    protected virtual void EnsureNotClosed()
    {
        if (closed)
            ExceptionHelper.ThrowDisposed(GetType());
    }

    protected void ReleaseResources(bool disposing)
    {
        if (disposing)
            DisposeAllKeys();
    }
}
