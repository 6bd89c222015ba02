/// <summary>
/// Holds two shared HandlerOptions: ReadPolicy uses BestEffort and WritePolicy Guaranteed, both
/// Sequential with the same flag true; the private constructor blocks instances.
/// </summary>
internal class FlowPolicies
{
    private FlowPolicies()
    { }

    private static readonly HandlerOptions readPolicy = new HandlerOptions(
        GuaranteeMode.BestEffort, ExecutionMode.Sequential, true);

    private static readonly HandlerOptions writePolicy = new HandlerOptions(
        GuaranteeMode.Guaranteed, ExecutionMode.Sequential, true);

    public static HandlerOptions ReadPolicy => readPolicy;

    public static HandlerOptions WritePolicy => writePolicy;
}
