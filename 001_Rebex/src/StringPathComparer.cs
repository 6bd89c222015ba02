/*
 * Compares path strings with ordinal rules, case-sensitive or ignoring case, switchable after
 * construction.
 */
using System;
using System.Collections.Generic;

internal class StringPathComparer : IEqualityComparer<string>
{
	private IEqualityComparer<string> _comparer;
	private IEqualityComparer<string> InternalComparer { get => _comparer; set => _comparer = value; }

	public StringPathComparer(bool CaseSensitive) => SetCaseSensitivity(CaseSensitive);

	/// <summary>
	/// Switching while this comparer keys a populated dictionary or set would leave stored keys
	/// hashed under the old rule.
	/// </summary>
	public void SetCaseSensitivity(bool CaseSensitive) =>
		InternalComparer = CaseSensitive ? StringComparer.Ordinal : StringComparer.OrdinalIgnoreCase;
	public bool Equals(string x, string y) => InternalComparer.Equals(x, y);
	public int GetHashCode(string obj) => InternalComparer.GetHashCode(obj);
}
