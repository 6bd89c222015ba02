/*
 * Exposes a factory delegate of the usual Extension-to-typed shape whose target always throws
 * InvalidOperationException, so no raw extension can be turned into this type.
 */
using System;

internal struct UnknownExtensionFactory
{
    private const string CouldNotCreateTypedUnknownExtensionFormatString = "Could not create typed unknown extension {0}.";

    [Sensitive] private static readonly Func<Extension, UnknownExtensionFactory> _converter = FromExtension;

    public static Func<Extension, UnknownExtensionFactory> Factory => _converter;

    private static UnknownExtensionFactory FromExtension(Extension _)
    {
        throw new InvalidOperationException(CouldNotCreateTypedUnknownExtensionFormatString);
    }
}
