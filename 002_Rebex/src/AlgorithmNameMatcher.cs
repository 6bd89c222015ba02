/*
 * Exposes string predicates that classify algorithm names by a case-insensitive ordinal prefix.
 * The static constructor builds them once, before first use, by combining a non-empty test with
 * each prefix test through And.
 */
using System;
using Rebex.Utils.Functional;

internal static class AlgorithmNameMatcher {
    public static Func<string, bool> IsNonEmpty { get; private set; }
    public static Func<string, bool> IsRsa { get; private set; }
    public static Func<string, bool> IsDsa { get; private set; }
    public static Func<string, bool> IsDh { get; private set; }

    static AlgorithmNameMatcher() => Initialize();

    private static void Initialize() {
        IsNonEmpty = HasText;
        IsDsa = IsNonEmpty.And(StartsWithDsa);
        IsRsa = IsNonEmpty.And(StartsWithRsa);
        // For example, "RSA-SHA2" passes IsRsa while "" and null fail IsNonEmpty.
        IsDh = IsNonEmpty.And(StartsWithDh);
    }

    private static bool StartsWithDsa(string name) => name.StartsWith("dsa", StringComparison.OrdinalIgnoreCase);
    private static bool StartsWithRsa(string name) => name.StartsWith("rsa", StringComparison.OrdinalIgnoreCase);
    private static bool HasText(string name) => !string.IsNullOrEmpty(name);
    /// <summary>
    /// Unlike IsDh, this has no emptiness test of its own.
    /// </summary>
    public static bool StartsWithDh(string name) => name.StartsWith("dh", StringComparison.OrdinalIgnoreCase);
}
