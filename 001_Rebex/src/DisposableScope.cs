using System;
using System.Collections.Generic;

/// <summary>
/// Shared static state with no locking, so scopes must be opened and disposed on one logical flow
/// and in nested order.
/// </summary>
internal static class DisposableScope
{
    private static readonly Stack<AccessLevel> _levels = new Stack<AccessLevel>();

    /// <summary>
    /// What a console read gives back inside a read-only scope, in place of the typed text.
    /// </summary>
    public const string DefaultLetters = "abcdefghijklmnopqrstuvwxyz";

    public static bool IsTracked(AccessLevel level)
    {
        return _levels.Contains(level);
    }

    public static IDisposable BeginScope(params AccessLevel[] levels)
    {
        foreach (var level in levels)
            _levels.Push(level);

        return System.Reactive.Disposables.Disposable.Create(() =>
        {
            // Pops as many entries as were pushed, assuming no other scope pushed in between;
            // disposing twice pops twice.
            for (var i = 0; i < levels.Length; i++)
                _levels.Pop();
        });
    }
}
