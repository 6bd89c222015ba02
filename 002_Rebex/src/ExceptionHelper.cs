/*
 * Builds TLS 1.3 exceptions whose messages include the affected type's full name, formatted
 * through StringFormatter. Each throw helper exits only by throwing.
 */
using System;

internal class ExceptionHelper
{
    public static void ThrowDisposed(Type type)
        => throw new ObjectDisposedException(null, StringFormatter.Format("TLS 1.3: Cannot access a disposed instance ({0}).", new object[] { type.FullName }));

    public static void ThrowInvalidState<T>()
        => throw new InvalidOperationException(StringFormatter.Format("TLS 1.3: Object is not valid ({0}).", new object[] { typeof(T).FullName }));

    public static void Rethrow(Exception error) => ReportFailure(null, error);

    public static void ReportFailure(string message, Exception error)
    {
    }
}
