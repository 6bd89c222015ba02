/// <summary>
/// Immutable pair of a success flag and a value, both fixed at construction.
/// </summary>
internal class FlaggedValue<T>
{
    private readonly bool success;

    private readonly T value;

    public FlaggedValue(bool success, T value)
    {
        this.success = success;
        this.value = value;
    }

    public bool Success => success;

    public T Value => value;
}
