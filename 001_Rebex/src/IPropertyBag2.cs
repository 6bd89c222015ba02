using System.Collections.Generic;

/// <summary>
/// A read-only view: unlike IPropertyBag, it has no setter.
/// </summary>
internal interface IPropertyBag2
{
    object this[string key]
    {
        get;
    }
    ICollection<string> Keys
    {
        get;
    }
    ICollection<object> Values
    {
        get;
    }
    bool Contains(string key);
    IEnumerator<KeyValuePair<string, object>> GetEnumerator();
}
