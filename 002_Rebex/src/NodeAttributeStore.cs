using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

/// <summary>
/// Get/set attributes of the node.
/// </summary>
/// <remarks>
///     Often used attribute is defined aa constants:
///     <see cref="AttributesKey"/>
///     <see cref="DateTimeInfoKey"/>
///     <see cref="IsRootDirectoryKey"/>
///     <see cref="MountContextKey"/>
/// </remarks>
internal class NodeAttributeStore : IEnumerable, IPropertyBag2
{
    #region Constants

    /// <summary>
    /// The reserved keys use a distinctive underscore-wrapped form so they don't collide with
    /// custom attribute names.
    /// </summary>
    public const string AttributesKey = "___Rebex.Vfs_Attributes___";

    public const string DateTimeInfoKey = "___Rebex.Vfs____DateTimeInfo";

    public const string IsRootDirectoryKey = "___Rebex.Vfs___IsRootDirectory";

    public const string MountContextKey = "___Rebex.MountContext";

    #endregion Constants

    /// <summary>
    /// ConcurrentDictionary lets several threads read and write a node's attributes without extra
    /// locking.
    /// </summary>
    private readonly ConcurrentDictionary<string, object> m_innerDictionary;

    public NodeAttributeStore() => m_innerDictionary = new ConcurrentDictionary<string, object>();

    /// <summary>
    /// Gets the number of elements actually contained in the <see cref="NodeAttributeStore"/>.
    /// </summary>
    /// <remarks> Equivalent to <see cref="ConcurrentDictionary{TKey,TValue}.Count"/>.</remarks>
    public int Count => m_innerDictionary.Count;

    /// <summary>
    /// Gets an <see cref="ICollection{T}"/> containing the keys of the <see cref="NodeAttributeStore"/>.
    /// </summary>
    /// <remarks> Equivalent to <see cref="ConcurrentDictionary{TKey,TValue}.Keys"/>.</remarks>
    public ICollection<string> Keys => m_innerDictionary.Keys;

    /// <summary>
    /// Gets an <see cref="ICollection{T}"/> containing the value of the <see cref="NodeAttributeStore"/>.
    /// </summary>
    /// <remarks> Equivalent to <see cref="ConcurrentDictionary{TKey,TValue}.Values"/>.</remarks>
    public ICollection<object> Values => m_innerDictionary.Values;

    /// <summary>
    /// The getter throws KeyNotFoundException for a missing key; use TryGet or Contains when
    /// absence is expected.
    /// </summary>
    public object this[string key]
    {
        get => m_innerDictionary[key];
        set => m_innerDictionary[key] = value;
    }

    #region GetEnumerator

    IEnumerator IEnumerable.GetEnumerator() => ((IEnumerable)m_innerDictionary).GetEnumerator();

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator() => m_innerDictionary.GetEnumerator();

    #endregion GetEnumerator

    /// <summary>
    /// Set or update attribute.
    /// </summary>
    /// <param name="key">Name of the attribute. (Custom types must not use keys that are defined as constants in this class.)</param>
    /// <param name="value">Object that is identified by name.</param>
    /// <remarks><paramref name="key"/> should be a constant value for framework internal types.</remarks>
    public void Set(string key, object value) => m_innerDictionary.AddOrUpdate(key, value, (s, registeredAttribute) => value);

    public bool Contains(string attributeName) => m_innerDictionary.ContainsKey(attributeName);

    /// <summary>
    /// Remove attribute.
    /// </summary>
    /// <param name="key">Name of the attribute.</param>
    /// <returns>True if attribute is exist and removed; otherwise, false.</returns>
    public bool Remove(string key) => m_innerDictionary.TryRemove(key, out _);

    /// <summary>
    /// Item1 reports whether the key was found; when it is false, Item2 is null.
    /// </summary>
    public Tuple<bool, object> TryGet(string key) => Tuple.Create(m_innerDictionary.TryGetValue(key, out object value), value);
}
