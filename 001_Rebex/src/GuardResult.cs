using System;

/// <summary>
/// A recursion breaker for one key: each call through it enters and exits, and a depth above one
/// means the call came back into itself.
/// </summary>
internal interface GuardResult<TR>
{
    void Enter();

    void Exit();

    int GetDepth();

    /// <summary>
    /// On recursion, the breaker's result with Success set; otherwise a result without Success.
    /// </summary>
    FlaggedValue<TR> GetResult();

    void ThrowIfRecursive();

    void ThrowIfRecursive(string recursionVerifiedObjectId);

    bool IsRecursive();
}
