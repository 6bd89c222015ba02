/// <summary>
/// Holds a switch that is off by default.
/// </summary>
internal class FlagHolder
{
    /// <summary>
    /// Initializes a new instance of the FlagHolder class.
    /// </summary>
    public FlagHolder()
    {
        // The switch starts off; a new holder never reports enabled until a caller sets it.
        this.IsEnabled = false;
    }

    /// <summary>
    /// Gets or sets a value indicating whether the switch is on.
    /// </summary>
    public bool IsEnabled { get; set; }
}
