using System;

/// <summary>
/// Enter and Exit are expected in pairs; GetDepth reports the current nesting, and ThrowIfRecursive
/// exists so that re-entry can be rejected.
/// </summary>
internal interface IRecursionBreakerMarker : IDisposable
{
    void Enter();
    void Exit();
    int GetDepth();
    void ThrowIfRecursive();
    void ThrowIfRecursive(string message);
    bool IsRecursive();
}
