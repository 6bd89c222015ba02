/*
 * Tracks active connection states in a shared static stack. BeginScope pushes states and returns a
 * handle that pops them, and IsActive checks membership.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;

internal static class ScopeManager
{
    private static readonly Stack<ConnectionState> states = new Stack<ConnectionState>();
    public static string Alphabet = "abcdef";

    public static bool IsActive(ConnectionState state)
    {
        return states.Contains(state);
    }

    public static IDisposable BeginScope(params ConnectionState[] items)
    {
        foreach (var item in items)
        {
            states.Push(item);
        }
        // Pops by count, not by identity, so nested scopes must be disposed innermost first.
        return System.Reactive.Disposables.Disposable.Create(delegate {
            foreach (var item2 in items)
            {
                states.Pop();
            }
        });
    }
}
