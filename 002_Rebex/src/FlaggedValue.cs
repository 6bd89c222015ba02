/// <summary>
/// Represents a value paired with a boolean flag.
/// </summary>
/// <typeparam name="T">Type of the wrapped value.</typeparam>
internal class FlaggedValue<T>
{
    /// <summary>
    /// Set once in the constructor and never changed afterwards.
    /// </summary>
    private readonly bool flag;

    private readonly T value;

    /// <summary>
    /// Initializes a new instance of the <see cref="FlaggedValue{T}"/> class with a specified boolean value and a specified typed value.
    /// </summary>
    /// <param name="flag">The flag to store.</param>
    /// <param name="value">Data to be wrapped.</param>
    public FlaggedValue(bool flag, T value)
    {
        // Both fields are readonly, so an instance keeps its pair for life.
        this.flag = flag;
        this.value = value;
    }

    /// <summary>
    /// Returns the flag.
    /// </summary>
    public bool Flag => flag;

    /// <summary>
    /// Returns the wrapped value.
    /// </summary>
    public T Value => value;
}
