/// <summary>
/// Immutable bundle of a guarantee mode, an execution mode and an enabled flag; the properties are
/// set only in constructors. The shared Default uses GuaranteeMode.None, whereas the parameterless
/// constructor gives GuaranteeMode.Full.
/// </summary>
internal class HandlerOptions 
{
    public HandlerOptions() 
    {
        State = ExecutionMode.SharedBudget;
        Mode = GuaranteeMode.Full;
        Enabled = false;
    }

    public HandlerOptions(GuaranteeMode mode, ExecutionMode state, bool enabled) 
    {
        Mode = mode;
        State = state;
        Enabled = enabled;
    }

    public GuaranteeMode Mode { get; private set; }
    public ExecutionMode State { get; private set; }
    public bool Enabled { get; private set; }

    public static HandlerOptions Default => _default;
    /// <summary>
    /// One instance shared by every caller of Default.
    /// </summary>
    private static readonly HandlerOptions _default = new HandlerOptions(GuaranteeMode.None, ExecutionMode.SharedBudget, false);
}
