/*
 * Supplies a Func<Extension, UnknownExtensionFactory> in the same shape as the typed extensions'
 * FromExtensionFactory. Every call of that delegate throws InvalidOperationException instead of
 * producing a value.
 */
using System;

/// <summary>
/// This implementation simply throws an <see cref="InvalidOperationException"/>.
/// </summary>
internal readonly struct UnknownExtensionFactory
{
    private const string InvalidCreateCallMessage = "Could not create typed unknown extension {0}.";

    private static UnknownExtensionFactory GenericCreateFromRawDataFunc(Extension extension)
        => throw new InvalidOperationException(InvalidCreateCallMessage);

    public static Func<Extension, UnknownExtensionFactory> Factory { get; } = GenericCreateFromRawDataFunc;
}
