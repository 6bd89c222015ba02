/*
 * Adapts a pooling base class to caller-supplied delegates: the factory builds each new item, and
 * the optional callbacks run inside the base's reset and dispose hooks.
 */
using System;

internal class DelegatePool<T> : ExecutionOptions<T> {
    private readonly Func<T> create;
    private readonly Action<T> onRent;
    private readonly Action<T> onReturn;

    public DelegatePool(int poolSize, Func<T> create) : base(poolSize) {
        if (create == null) throw new ArgumentNullException(nameof(create));

        this.create = create;
    }

    public DelegatePool(int poolSize, Func<T> create, Action<T> onRent, Action<T> onReturn) : this(poolSize, create) {
        this.onRent = onRent;
        this.onReturn = onReturn;
    }

    protected override void ResetItem(T obj) {
        // A null onRent, as left by the two-argument constructor, makes resetting do nothing.
        if (onRent != null) onRent(obj);
    }

    protected override T Create() => create();

    protected override void DisposeItem(T obj) {
        if (onReturn != null) onReturn(obj);
    }
}
