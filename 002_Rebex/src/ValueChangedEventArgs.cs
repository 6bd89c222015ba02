using System;

/// <summary>
/// Event arguments holding a value which may be changed.
/// </summary>
/// <typeparam name="T"> Type of the event arguments value. </typeparam>
internal class ValueChangedEventArgs<T> : EventArgs
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ValueChangedEventArgs{T}" /> class.
    /// </summary>
    /// <param name="value"> Raw event value. </param>
    public ValueChangedEventArgs(T value)
    {
        // Assigning the field rather than Value keeps Changed false after construction.
        _value = value;
        // Only a later assignment through Value, or a direct call to OnChanged, sets this; it
        // never returns to false.
        this.Changed = false;
    }

    /// <summary>
    /// Gets a value indicating whether the value was changed.
    /// </summary>
    /// <value>
    /// <b>true</b> after the <see cref="OnChanged" /> method was called;
    /// otherwise, <b>false</b>.
    /// </value>
    public bool Changed { get => _changed; private set => _changed = value; }

    /// <summary>
    /// Event raw argument.
    /// </summary>
    public T Value { get => _value; set { _value = value; this.OnChanged(); } }

    /// <summary>
    /// Marks the value as changed.
    /// </summary>
    public virtual void OnChanged() => Changed = true;

    /// <summary>
    /// Raw event value.
    /// </summary>
    private T _value;

    /// <summary>
    /// A value indicating whether the value was changed.
    /// </summary>
    private bool _changed;
}
