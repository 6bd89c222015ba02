using System;

/// <summary>
///     Represents the base of a TLS extension handler.
/// </summary>
internal class ExtensionHandlerBase
    : Digest {
    /// <summary>
    ///     Specific implementation required.
    /// </summary>
    private const string SpecificImplementationRequired = @"Specific implementation required.";

    /// <summary>
    ///     Handles the extension.
    /// </summary>
    /// <param name="settings">
    ///     The connection settings.
    /// </param>
    public virtual void HandleExtension(ConnectionSettings settings) => throw new InvalidOperationException(SpecificImplementationRequired);
}
