/*
 * Stores named values in a thread-safe dictionary with string keys. The constants are reserved key
 * names for attributes, time data, the root-directory flag and the mount context.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;

internal class PropertyStore : IEnumerable, IPropertyBag2
{
    public const string AttributesKey = "___Rebex.Vfs_Attributes___";

    public const string DateTimeInfoKey = "___Rebex.Vfs____DateTimeInfo";
    public const string IsRootDirectoryKey = "___Rebex.Vfs___IsRootDirectory";
    public const string MountContextKey = "___Rebex.MountContext";

    private readonly ConcurrentDictionary<string, object> items;

    public PropertyStore()
    {
        items = new ConcurrentDictionary<string, object>();
    }

    public int Count => items.Count;

    public ICollection<string> Keys => items.Keys;

    public ICollection<object> Values => items.Values;

    public object this[string key]
    {
        // Reading a key that is not present throws KeyNotFoundException, while writing one adds it
        // or replaces its value.
        get { return items[key]; }
        set { items[key] = value; }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return items.GetEnumerator();
    }

    public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
    {
        return items.GetEnumerator();
    }

    public void Set(string key,
        object value)
    {
        // An existing value is replaced without being checked, and a new key is added.
        items.AddOrUpdate(key, value, (existingKey,
                existingValue) => value);
    }

    public bool Contains(string key) => items.ContainsKey(key);

    public bool Remove(string key) => items.TryRemove(key, out var any);

    /// <summary>
    /// When the key is absent, the tuple is (false, null).
    /// </summary>
    public Tuple<bool, object> TryGet(string key)
        => Tuple.Create(items.TryGetValue(key, out var value), value);
}
