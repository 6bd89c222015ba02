/*
 * Stands in for a FlowBlock that is built on first use. Each member reads the Lazy's Value and
 * forwards the call unchanged, so the real node is created by the first member call, not by the
 * constructor. If the factory produces null, that call throws InvalidOperationException. Because
 * Lazy caches its result, every later call throws again.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;


internal class LazyNodeProxy<TInput, TOutput> : FlowBlock<TInput, TOutput>, ChannelSource<TInput>, ChannelCloser
{
    
    private const string NullNodeMessage = "LazyDataFlowNodeProxy  - real node is null.";
    
    private readonly Lazy<FlowBlock<TInput, TOutput>> lazyNode;
    
    public LazyNodeProxy(Lazy<FlowBlock<TInput, TOutput>> lazyNode)
    {
        if ((lazyNode == null))
        {
            throw new System.ArgumentNullException("lazyNode");
        }
        this.lazyNode = lazyNode;
    }
    
    public void LinkTo(ChannelSource<TOutput> target)
    {
        this.GetNode().LinkTo(target);
    }
    
    public void Complete()
    {
        this.GetNode().Complete();
    }
    
    public void Reset()
    {
        this.GetNode().Reset();
    }
    
    public void Fault(Exception exception)
    {
        this.GetNode().Fault(exception);
    }
    
    public Task SendAsync(TInput input, IFlowContext context)
    {
        return this.GetNode().SendAsync(input, context);
    }
    
    public void Post(TInput input, IFlowContext context)
    {
        this.GetNode().Post(input, context);
    }
    
    public bool TryPost(TInput input, IFlowContext context)
    {
        return this.GetNode().TryPost(input, context);
    }
    
    public IEnumerable<ChannelCloser> Links
    {
        get
        {
            return this.GetNode().Links;
        }
    }
    
    public string Tag
    {
        get
        {
            return this.GetNode().Tag;
        }
        
        set
        {
            this.GetNode().Tag = value;
        }
    }
    
    public Task Completion
    {
        get
        {
            return this.GetNode().Completion;
        }
    }
    
    /// <summary>
    /// Resolves the node on every call; Lazy returns the cached instance after the first one, so
    /// all calls reach the same node.
    /// </summary>
    private FlowBlock<TInput, TOutput> GetNode()
    {
        FlowBlock<TInput, TOutput> node = this.lazyNode.Value;
        if ((node == null))
        {
            throw new System.InvalidOperationException("LazyDataFlowNodeProxy  - real node is null.");
        }
        return node;
    }
}
