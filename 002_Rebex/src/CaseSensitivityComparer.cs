/*
 * Wraps one of two ordinal string comparers that can be swapped at runtime. Passing true selects
 * exact Ordinal comparison, and false selects OrdinalIgnoreCase. GetHashCode goes through the same
 * comparer, so hashing stays consistent with equality.
 */
using System;
using System.Collections.Generic;

internal class CaseSensitivityComparer : IEqualityComparer<string>
{
    IEqualityComparer<string> _innerComparer;

    public CaseSensitivityComparer(bool caseSensitive)
    {
        this.SetIgnoreCase(caseSensitive);
    }

    public void SetIgnoreCase(bool caseSensitive)
    {
        this._innerComparer = caseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
    }

    public bool Equals(string x, string y)
    {
        return this._innerComparer.Equals(x, y);
    }

    public int GetHashCode(string obj)
    {
        return this._innerComparer.GetHashCode(obj);
    }
}
