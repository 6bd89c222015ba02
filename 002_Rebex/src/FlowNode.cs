/*
 * Supplies three shared inert flow contexts, Default, Alternate and Fallback, built once by the
 * static constructor. They differ only in the direction of the DataRequest each carries: None,
 * Send and Receive. Every other member reports an empty state: label "none", priority -1, no
 * messages, nothing pending, capacity 0, and always able to accept. Offer, Clear and Link do
 * nothing. Reading Properties throws.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;


internal class FlowNode : IFlowContext
{
    
    private static readonly FlowNode defaultInstance;
    
    private static readonly FlowNode alternateInstance;
    
    private static readonly FlowNode fallbackInstance;
    
    private int priority = -1;
    
    private string label = NoneLabel;
    
    private ILogWriter2 mode = FlowModeValues.None;
    
    private AsyncState2 request;
    
    private bool isLinked = false;
    
    private const string NoneLabel = "none";
    
    private FlowNode()
        : 
            this(MessageDirection.None)
    {
    }
    
    private FlowNode(MessageDirection direction)
    {
        // Each instance gets its own request with an empty buffer, -1 for connection id and id, no
        // cancellation token, an infinite timeout and its own CancellationTokenSource.
        this.request = new DataRequest(direction, DataBuffer<byte>.Empty, new TaskCompleter<int>(), -1, -1, CancellationToken.None, new CancellationTokenSource(), -1);
    }
    
    public static FlowNode Default
    {
        get
        {
            return defaultInstance;
        }
    }
    
    public static FlowNode Alternate
    {
        get
        {
            return alternateInstance;
        }
    }
    
    public static FlowNode Fallback
    {
        get
        {
            return fallbackInstance;
        }
    }
    
    public void Offer(ValueDescriptor descriptor)
    {
    }
    
    public void Offer(ChannelCloser node, object value)
    {
    }
    
    /// <summary>
    /// Returns the constant itself, not the Label property.
    /// </summary>
    public string GetLabel()
    {
        return NoneLabel;
    }
    
    public int Priority
    {
        get
        {
            return priority;
        }
        
        private set
        {
            priority = value;
        }
    }
    
    public string Label
    {
        get
        {
            return label;
        }
        
        private set
        {
            label = value;
        }
    }
    
    public ILogWriter2 Mode
    {
        get
        {
            return mode;
        }
        
        private set
        {
            mode = value;
        }
    }
    
    public AsyncState2 Request
    {
        get
        {
            return request;
        }
        
        private set
        {
            request = value;
        }
    }
    
    public bool IsLinked
    {
        get
        {
            return isLinked;
        }
        
        private set
        {
            isLinked = value;
        }
    }
    
    /// <summary>
    /// Any read throws InvalidOperationException, so code holding one of these shared contexts
    /// cannot use it to store properties.
    /// </summary>
    public ConcurrentDictionary<object, object> Properties
    {
        get
        {
            throw new System.InvalidOperationException();
        }
    }
    
    public IEnumerable<ValueDescriptor> Messages
    {
        get
        {
            return System.Linq.Enumerable.Empty<ValueDescriptor>();
        }
    }
    
    public bool HasPending
    {
        get
        {
            return false;
        }
    }
    
    public void Clear()
    {
    }
    
    /// <summary>
    /// Ignores every argument; a shared instance stays unlinked with its initial values.
    /// </summary>
    public void Link(int priority, string label, AsyncState2 request, bool isLinked, ILogWriter2 mode, int capacity, ItemList<DataflowNode> nodes)
    {
    }
    
    public int GetPendingCount()
    {
        return 0;
    }
    
    public int GetCapacity()
    {
        return 0;
    }
    
    /// <summary>
    /// Always true, so these contexts never refuse input even though they store nothing.
    /// </summary>
    public bool CanAccept
    {
        get
        {
            return true;
        }
    }
    
    static FlowNode()
    {
        defaultInstance = new FlowNode();
        alternateInstance = new FlowNode(MessageDirection.Send);
        fallbackInstance = new FlowNode(MessageDirection.Receive);
    }
}
