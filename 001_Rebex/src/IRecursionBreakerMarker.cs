/// <summary>
/// Marks a recursion breaker of any result type, so one store can keep breakers of several types.
/// </summary>
internal interface IRecursionBreakerMarker
{
}
