using System;

/// <summary>
/// Implementation of generic <see cref="Disposable"/> concept, which is always bound to some specific <typeparamref name="T">objects's</typeparamref> lifetime.
/// </summary>
/// <typeparam name="T">Object's type</typeparam>
internal class Disposable<T> : Disposable where T : class
{
    private readonly T _resource;
    private readonly Action<T> _destroyAction;

    /// <summary>
    /// Constructor to be used from derived class constructor. 
    /// The instance itself has to be of type <typeparamref name="T"/>.
    /// </summary>
    /// <param name="initialCount">Initial reference count for this instance.</param>
    /// <param name="destroyAction">Action to do on destroy in case of reaching 0 refs. When <see langword="null"/>, nothing is done.
    /// </param>
    /// <exception cref="ArgumentException">This instance is not of type <typeparamref name="T"/>.</exception> 
    protected Disposable(int initialCount, Action<T> destroyAction = null) : base(initialCount)
    {
        // Derived types may omit the action; the no-op keeps Release from needing a null check.
        _destroyAction = destroyAction ?? NoDestroyer;
        // This form is for a type deriving from Disposable<T> that is itself the T, e.g. class Foo
        // : Disposable<Foo>; otherwise the cast yields null.
        _resource = this as T;
         if (_resource == null)
        {
            throw new ArgumentException("This instance should be base class for TResource.");
        }
    }

    /// <summary>
    /// Standard constructor.
    /// </summary>
    /// <param name="initialCount">Initial reference count.</param>
    /// <param name="resource">Resource to bing dispose pattern with.</param>
    /// <param name="destroyAction">Action to execute on destroy.</param>
    /// <exception cref="ArgumentNullException">Either <paramref name="resource"/> or <paramref name="destroyAction"/> is <see langword="null" />.</exception>
    public Disposable(int initialCount, T resource, Action<T> destroyAction) : base(initialCount)
    {
        // The public constructor demands both arguments, unlike the protected one, which
        // substitutes a no-op action.
        if (resource == null)
        {
            throw new ArgumentNullException(nameof(resource));
        }

        if (destroyAction == null)
        {
            throw new ArgumentNullException(nameof(destroyAction));
        }

        _resource = resource;
        _destroyAction = destroyAction;
    }

    protected override void Release()
    {
        _destroyAction(_resource);
    }

    private static readonly Action<T> NoDestroyer = _ => { };
}
