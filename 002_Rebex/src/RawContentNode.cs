/*
 * Write-only node that emits its ContentData wrapped in a SEQUENCE. All decoding members throw
 * NotSupportedException, so the node is only usable through Accept.
 */
using System;
using Rebex.Security.Cryptography.Asn1;

internal class RawContentNode : IAsn1Node
{
    /// <summary>
    /// Held by reference, so Accept writes whatever the content holds at the time of the call.
    /// </summary>
    private readonly ContentData _content;

    public RawContentNode(ContentData content)
    {
        _content = content;
    }

    void IAsn1Node.Begin(Asn1Type type, bool isConstructed, int length)
    {
        throw new NotSupportedException();
    }

    IAsn1Node IAsn1Node.GetChild(Asn1Type type, bool isConstructed, int index)
    {
        throw new NotSupportedException();
    }

    void IAsn1Node.ReadValue(byte[] buffer, int offset, int count)
    {
        throw new NotSupportedException();
    }

    void IAsn1Node.End()
    {
        throw new NotSupportedException();
    }

    void IAsn1Node.Accept(Asn1Visitor writer)
    {
        writer.WriteSequence(new IAsn1Node[] { _content });
    }
}
