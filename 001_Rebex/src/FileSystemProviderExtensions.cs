/*
 * Gets the recursion breaker storage for a file system provider by asking the provider, as an
 * IInstanceFactory, to create one.
 */
using System;

internal static class FileSystemProviderExtensions
{
    public static IRecursionBreakerStorage GetRecursionBreakers(this FileSystemBase2 fileSystemProvider)
    {
        if (fileSystemProvider == null) throw new ArgumentNullException(nameof(fileSystemProvider));
        // The explicit cast throws InvalidCastException if the provider does not implement
        // IInstanceFactory.
        return ((IInstanceFactory)fileSystemProvider).Create<IRecursionBreakerStorage>();
    }
}
