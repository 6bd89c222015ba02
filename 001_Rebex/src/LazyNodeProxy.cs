/*
 * Stands in for a data flow block that is created only when first needed. Every link, completion,
 * fault, send, post and offer call, and every property, goes through the private Node getter,
 * which reads the Lazy value and forwards to that block. The Lazy's factory therefore runs on the
 * first such call, not when the proxy is built. If the factory yields null, each access throws
 * InvalidOperationException rather than failing later.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

internal class LazyNodeProxy<IDENTITY, OUTPUT> : DataFlowBlock<IDENTITY, OUTPUT>, Hook<IDENTITY>, IDataFlowNode
{
    private const string errorMessage = "LazyDataFlowNodeProxy  - real node is null.";

    private readonly Lazy<DataFlowBlock<IDENTITY, OUTPUT>> lazyNode;

    public LazyNodeProxy(Lazy<DataFlowBlock<IDENTITY, OUTPUT>> lazyNode)
    {
        if (lazyNode == null)
        {
            throw new ArgumentNullException(nameof(lazyNode));
        }

        this.lazyNode = lazyNode;
    }

    public void LinkTo(Hook<OUTPUT> nextNode)
    {
        Node.LinkTo(nextNode);
    }

    public void CompleteNode()
    {
        Node.CompleteNode();
    }

    public void OnCompleted()
    {
        Node.OnCompleted();
    }

    public void OnFaulted(Exception err)
    {
        Node.OnFaulted(err);
    }

    public Task SendAsync(IDENTITY input, CallOptions options)
    {
        return Node.SendAsync(input, options);
    }

    public void Post(IDENTITY input, CallOptions options)
    {
        Node.Post(input, options);
    }

    public bool Offer(IDENTITY input, CallOptions options)
    {
        return Node.Offer(input, options);
    }

    public IEnumerable<IDataFlowNode> Targets => Node.Targets;

    public string Name { get => Node.Name; set => Node.Name = value; }

    public Task InnerCompletion => Node.InnerCompletion;

    private DataFlowBlock<IDENTITY, OUTPUT> Node
    {
        get
        {
            DataFlowBlock<IDENTITY, OUTPUT> instance = lazyNode.Value;
            if (instance == null)
            {
                throw new InvalidOperationException(errorMessage);
            }

            return instance;
        }
    }
}
