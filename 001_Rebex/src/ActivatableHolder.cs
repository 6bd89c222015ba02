/// <summary>
/// Wraps a ChangeArgs value with a flag that starts false and, from outside, can only be switched
/// on through Activate.
/// </summary>
internal class ActivatableHolder<TValue> : ChangeArgs<TValue>
{
    private bool _isActive;

    public ActivatableHolder(TValue value)
        : base(value)
    {
        this.IsActive = false;
    }

    public bool IsActive
    {
        get => _isActive;
        private set => _isActive = value;
    }

    public void Activate() => this.IsActive = true;
}
