/*
 * Keeps one combined delegate per event key in a concurrent dictionary and reports when a key
 * gains its first handler or loses its last one. AddHandler and RemoveHandler check their
 * arguments, then merge or split the stored invocation list through the private Exists and Remove
 * helpers. When a helper reports such a change, the caller's optional action runs. That is the
 * point where the caller can hook or unhook the underlying event. GetHandler reads the current
 * delegate for one key, and GetHandlers returns a copy of all entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

[UsedImplicitly(ImplicitUseTargetFlags.WithMembers)]
internal class EventHandlerRegistry : IDisposable
{
    /// <summary>
    /// Maps each event key to its combined invocation list. A key can remain mapped to null after
    /// its last handler is removed, or after a remove for a key that was never added.
    /// </summary>
    readonly ConcurrentDictionary<object, Delegate> events = new ConcurrentDictionary<object, Delegate>();

    public void Dispose() => events.Clear();

    public void AddHandler(object eventKey, Delegate addHandler, Action action = null)
    {
        action ??= () => { };
        if (eventKey == null) throw new ArgumentNullException(nameof(eventKey));
        if (addHandler == null) throw new ArgumentNullException(nameof(addHandler));
        // The action runs only when this handler is the first for the key, for example when the
        // key is new or its stored delegate is null.
        if (Exists(eventKey, addHandler)) action?.Invoke();
    }

    public void RemoveHandler(object eventKey, Delegate removeHandler, Action action = null)
    {
        action ??= () => { };
        if (eventKey == null) throw new ArgumentNullException(nameof(eventKey));
        if (removeHandler == null) throw new ArgumentNullException(nameof(removeHandler));
        // The action runs only when this removal empties a list that was not already empty.
        if (Remove(eventKey, removeHandler)) action?.Invoke();
    }

    public T GetHandler<T>(object eventKey) where T : class
    {
        if (eventKey == null) throw new ArgumentNullException(nameof(eventKey));
        return Get(eventKey) as T;
    }

    /// <summary>
    /// Copies the entries to an array, so callers can enumerate while other threads add or remove
    /// handlers.
    /// </summary>
    public IEnumerable<KeyValuePair<object, Delegate>> GetHandlers() => events.ToArray();

    private bool Exists(object eventKey, Delegate addMethodHandler)
    {
        // The default is true because a missing key takes the add path, which stores the handler
        // without calling the update lambda. ConcurrentDictionary may run that lambda more than
        // once under contention; the flag keeps the value from the last run.
        var exists = true;
        events.AddOrUpdate(
            eventKey,
            addMethodHandler,
            (key, currentHandler) =>
            {
                exists = currentHandler == null; // Was there a handler there before? Do we have to hook the event?
                return Delegate.Combine(currentHandler, addMethodHandler); // And store the client handler at the end of the event's invocation list.
            }
        );
        return exists;
    }

    private Delegate Get(object eventKey)
    {
        events.TryGetValue(eventKey, out var handler);
        return handler;
    }

    private bool Remove(object eventKey, Delegate removeMethodHandler)
    {
        // The default is false because a missing key is stored with a null delegate, which counts
        // as nothing to unhook.
        var exists = false;
        events.AddOrUpdate(
            eventKey,
            (Delegate)null,
            (key, currentHandler) =>
            {
                var newHandler = Delegate.Remove(currentHandler, removeMethodHandler);
                exists = currentHandler != null && newHandler == null; // We removed the last handler for this event and have to unhook it.
                return newHandler;
            }
        );
        return exists;
    }
}
