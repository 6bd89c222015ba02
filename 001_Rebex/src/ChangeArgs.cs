using System;

/// <summary>
/// Event data that carries a value a handler may replace. <see cref="IsChanged"/> tells whether a
/// handler set a new value, and a handler that supplies the result itself sets
/// <see cref="Handled"/>.
/// </summary>
internal class ChangeArgs<T> : EventArgs
{
    private T value;
    private bool isChanged;

    public ChangeArgs(T value)
    {
        this.value = value;
    }

    public T Value
    {
        get { return value; }
        set
        {
            this.value = value;
            isChanged = true;
        }
    }

    public bool IsChanged => isChanged;

    public bool Handled { get; set; }
}
