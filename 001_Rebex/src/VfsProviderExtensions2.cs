/*
 * Wraps a node container in optional layers chosen by ProviderOptions: the strict provider layer
 * first, then logging, so the log writer ends up outermost. With neither option set, the input is
 * returned unchanged.
 */
using System;

internal static class VfsProviderExtensions2
{
    internal static INodeContainer WrapVfsProvider(this ProviderOptions factory, INodeContainer vfsProvider)
    {
        if (vfsProvider == null)
        {
            throw new ArgumentNullException(nameof(vfsProvider));
        }

        INodeContainer result = vfsProvider;

        if (factory.UseStrictNodeProvider)
        {
            result = VfsProviderExtensions.WrapProviderLayer3(result);
        }

        if (factory.EnableLogging)
        {
            result = VfsProviderExtensions.WrapWithLogWriter(result, factory.LogWriter);
        }

        return result;
    }
}
