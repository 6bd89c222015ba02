using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Text;
using Rebex.Utils.Functional;

/// <summary>
/// A value produced by a data flow node.
/// </summary>
internal class NodeValue
{
    private const string NullText = "<null>";

    private const string EmptyEnumerableText = "<empty IEnumerable>";

    /// <summary>
    /// Built at most once per instance through memoization, so repeated Description reads do not
    /// re-enumerate Value.
    /// </summary>
    private readonly Func<string> description;

    public NodeValue(IDataFlowNode node, object value)
    {
        if (node == null)
        {
            throw new ArgumentNullException(nameof(node));
        }

        Node = node;
        Value = value;
        description = Describe;
        description = FuncUtils.Memoize<string>(description);
    }

    /// <summary>
    /// Gets the node.
    /// </summary>
    public IDataFlowNode Node { get; private set; }

    /// <summary>
    /// Gets the value.
    /// </summary>
    public object Value { get; private set; }

    /// <summary>
    /// Gets the description of the value.
    /// </summary>
    public string Description => description();

    private string Describe()
    {
        if (Value == null)
        {
            return NullText;
        }

        IEnumerable enumerable = Value as IEnumerable;
        // Strings are IEnumerable of chars; they are excluded so they print as text rather than
        // per character.
        if (enumerable != null && enumerable.GetType() != typeof(string))
        {
            return DescribeItems(enumerable);
        }

        return Value.ToString();
    }

    private static string DescribeItems(IEnumerable enumerable)
    {
        // Materialized once so the source is enumerated only one time for counting and formatting.
        object[] items = enumerable.Cast<object>().ToArray();
        if (!items.Any())
        {
            return EmptyEnumerableText;
        }

        if (items.Length == 1)
        {
            // A single item prints bare; a null item here prints as the null text.
            return items[0] == null ? NullText : items[0].ToString();
        }

        int index = 0;
        // Example: items 7 and 9 give "Result 0: 7;Result 1: 9;".
        return items.Aggregate(new StringBuilder(), (builder, item) =>
            builder.AppendFormat(CultureInfo.InvariantCulture, "Result {0}: {1};", index++, item)).ToString();
    }
}
