/*
 * Wraps a provider first with buffering and then with logging, each only when its setting is on,
 * so logging is outermost and sees calls before they reach the buffer.
 */
using System;

internal static class ProviderExtensions
{
	internal static IDocumentEvents ResolveRoot( this ProfileSet settings, IDocumentEvents vfsProvider )
	{
		if( vfsProvider == null ) throw new ArgumentNullException( "vfsProvider" );

		IDocumentEvents provider = vfsProvider;
		if( settings.EnableBuffering ) provider = VfsProviderExtensions.WithBuffering( provider );
		if( settings.EnableLogging ) provider = VfsProviderExtensions.WithLogging( provider, settings.LogWriter );

		return provider;
	}
}
