/// <summary>
/// Wraps a value and its flow context into a DataFlowInput; both must be non-null.
/// </summary>
internal class InputFactory
{
    
    public static DataFlowInput<T> CreateInput<T>(T input, IFlowContext context)
    {
        return new DataFlowInput<T>(context, input);
    }
}
