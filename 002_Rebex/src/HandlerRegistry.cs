using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Provides a registry of events that can be exposed as thread-safe events, and manages the event handlers.
/// </summary>
internal class HandlerRegistry : IDisposable
{
  private readonly ConcurrentDictionary<object, Delegate> storage;

  /// <summary>
  /// Creates a new <see cref="HandlerRegistry"/> instance.
  /// </summary>
  public HandlerRegistry()
  {
    storage = new ConcurrentDictionary<object, Delegate>();
  }

  /// <summary>
  /// A method that can be used to implement the add-accessor for events that are exposed by a <see cref="HandlerRegistry"/>.
  /// </summary>
  /// <param name="eventKey">The key for the event to be added.</param>
  /// <param name="addHandler">Specifies the event handler to be added.</param>
  /// <param name="firstHandlerAdded">Invoked if the event handler is the first handler for the event.</param>
  public void AddHandler(object eventKey, Delegate addHandler, Action firstHandlerAdded = null)
  {
    // ReSharper disable once JoinNullCheckWithUsage
    if (firstHandlerAdded == null)
      firstHandlerAdded = delegate { };

    if (eventKey == null)
      throw new ArgumentNullException(nameof(eventKey));

    if (addHandler == null)
      throw new ArgumentNullException(nameof(addHandler));

    // Runs the callback outside the dictionary update, so it can run after another thread has
    // already removed the handler again.
    if (Add(eventKey, addHandler))
      firstHandlerAdded();
  }

  /// <summary>
  /// A method that can be used to implement the remove-accessor for events that are exposed by a <see cref="HandlerRegistry"/>.
  /// </summary>
  /// <param name="eventKey">The key for the event to be removed.</param>
  /// <param name="removeHandler">Specifies the event handler to be removed.</param>
  /// <param name="lastHandlerRemoved">Invoked if the event handler is the last handler for the event.</param>
  public void RemoveHandler(object eventKey, Delegate removeHandler, Action lastHandlerRemoved = null)
  {
    // ReSharper disable once JoinNullCheckWithUsage
    if (lastHandlerRemoved == null)
      lastHandlerRemoved = delegate { };

    if (eventKey == null)
      throw new ArgumentNullException(nameof(eventKey));

    if (removeHandler == null)
      throw new ArgumentNullException(nameof(removeHandler));

    if (Remove(eventKey, removeHandler))
      lastHandlerRemoved();
  }

  /// <summary>
  /// Returns the event handler assigned to an event.
  /// </summary>
  /// <typeparam name="T">Type of the event handler.</typeparam>
  /// <param name="eventKey">Identifies the event whose handler is returned.</param>
  /// <returns>The event handler associated with the identified event.</returns>
  public T GetHandler<T>(object eventKey) where T : class
  {
    if (eventKey == null)
      throw new ArgumentNullException(nameof(eventKey));

    // Returns null both for an unknown key and for a stored delegate of another type.
    return GetValue(eventKey) as T;
  }

  /// <summary>
  /// Returns an enumerable sequence of event handlers associated with this instance. 
  /// </summary>
  /// <returns>The sequence of event handlers registered with this <see cref="HandlerRegistry"/>.</returns>
  public IEnumerable<KeyValuePair<object, Delegate>> GetEntries()
  {
    // A snapshot copy, so callers can enumerate while other threads add or remove handlers.
    return storage.ToArray();
  }

  private bool Add(object key, Delegate handler)
  {
    var added = true;
    // The update delegate may run more than once under contention, so added is reassigned on each
    // run rather than accumulated; it stays true when the key was new.
    storage.AddOrUpdate(key, handler, (k, v) =>
      {
        // A key can hold null after its last handler was removed, so a null value here still
        // counts as the first handler.
        added = v == null;
        return Delegate.Combine(v, handler);
      });

    return added;
  }

  private Delegate GetValue(object key)
  {
    storage.TryGetValue(key, out var result);
    return result;
  }

  private bool Remove(object key, Delegate handler)
  {
    var removed = false;
    // A missing key is stored with a null value, so removing from an event that never had handlers
    // leaves an entry and reports no last-handler removal.
    storage.AddOrUpdate(key, null, (k, v) =>
      {
        var localResult = Delegate.Remove(v, handler);
        // Delegate.Remove returns null only when no handler remains, e.g. removing the single
        // handler of a one-entry list.
        removed = v != null && localResult == null;

        return localResult;
      });

    return removed;
  }

  /// <summary>
  /// Releases resources associated with this <see cref="HandlerRegistry"/> instance.
  /// </summary>
  public void Dispose()
  {
    // Clears the entries without invoking the last-handler callbacks.
    storage.Clear();
  }
}
