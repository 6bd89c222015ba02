/*
 * Base handler whose Handle always throws InvalidOperationException, so each usable handler must
 * override Handle.
 */
using System;

internal class AbstractMessageHandler : ClientHelloNotifyService
{
    private const string SpecificImplementationRequired = "Specific implementation required.";

    public virtual void Handle(MessageVisitor visitor)
    {
        throw new System.InvalidOperationException(SpecificImplementationRequired);
    }
}
