/// <summary>
/// Builds a DataFlowInput, passing the options first as its constructor expects.
/// </summary>
internal class InputFactory
{
    public static DataFlowInput<INPUT> CreateInput<INPUT>(INPUT input, CallOptions dataFlowContext)
    {
        return new DataFlowInput<INPUT>(dataFlowContext, input);
    }
}
