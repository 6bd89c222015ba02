/*
 * Pairs a flow node with a value and gives a text Description of that value. The description is
 * built on first request through BuildDescription wrapped by FuncUtils.Memoize. A null value reads
 * "<null>". Strings and other non-sequence values use ToString. Any other IEnumerable is
 * enumerated: an empty one reads "<empty IEnumerable>", a single element gives that element's
 * text, and several become numbered "Result n: x;" entries. Node must be non-null, and both Node
 * and Value are set only by the constructor.
 */
using Rebex.Utils.Functional;
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;


internal class ValueDescriptor
{
    
    private const string NullText = "<null>";
    
    private const string EmptySequenceText = "<empty IEnumerable>";
    
    private readonly Func<string> describe;
    
    private ChannelCloser node;
    
    private object value;
    
    public ValueDescriptor(ChannelCloser node, object value)
    {
        if ((node == null))
        {
            throw new System.ArgumentNullException("node");
        }
        this.Node = node;
        this.describe = new System.Func<string>(this.BuildDescription);
        this.Value = value;
        // The raw delegate is assigned first and then replaced by its memoized wrapper, which is
        // the one Description calls.
        this.describe = FuncUtils.Memoize(this.describe);
    }
    
    public ChannelCloser Node
    {
        get
        {
            return node;
        }
        
        private set
        {
            node = value;
        }
    }
    
    public object Value
    {
        get
        {
            return value;
        }
        
        private set
        {
            this.value = value;
        }
    }
    
    public string Description
    {
        get
        {
            return this.describe();
        }
    }
    
    private string BuildDescription()
    {
        if ((this.Value == null))
        {
            return NullText;
        }
        System.Collections.IEnumerable sequence = (this.Value as IEnumerable);
        // A string is IEnumerable of chars; this check keeps it as one value. Because string is
        // sealed, an exact type comparison is enough.
        if (((sequence != null) 
                    && (sequence.GetType() != typeof(string))))
        {
            return DescribeSequence(sequence);
        }
        return this.Value.ToString();
    }
    
    private static string DescribeSequence(IEnumerable sequence)
    {
        object[] items = sequence.Cast<object>().ToArray();
        if (!items.Any())
        {
            return EmptySequenceText;
        }
        if ((items.Length == 1))
        {
            return items[0] == null ? NullText : items[0].ToString();
        }
        int index = 0;
        // The captured index numbers the entries from 0, formatted with the invariant culture.
        // Example: [1, null, "x"] gives "Result 0: 1;Result 1: ;Result 2: x;", since a null
        // argument formats as empty text.
        return items.Aggregate(new StringBuilder(), (StringBuilder builder, object item) => builder.AppendFormat(CultureInfo.InvariantCulture, "Result {0}: {1};", index++, item)).ToString();
    }
}
