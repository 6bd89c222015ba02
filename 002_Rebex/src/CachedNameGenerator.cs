/*
 * Produces names for objects by keeping, per runtime type, a provider that holds the type's name,
 * an id taken from the generator's shared counter, and its own counter of names issued.
 * GenerateName looks the provider up by the object's runtime type, creates and caches one on first
 * use, then asks it for the next name. Both counters advance through Interlocked, so concurrent
 * callers get distinct values.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

/// <summary>
/// Generates unique names for objects, with one cached name sequence per runtime type.
/// </summary>
internal class CachedNameGenerator : ITextFormatter2
{
    #region Private Types

    private abstract class NameProviderBase
    {
        protected abstract string BuildName();

        public string GetName()
        {
            return this.BuildName();
        }
    }

    private class SequencedTypeName<T> : NameProviderBase
    {
        #region Constructor(s)

        /// <summary>
        /// The id is drawn once, at construction, so ids follow the order in which providers are
        /// created: the first gets 1 because lastId starts at 0.
        /// </summary>
        public SequencedTypeName(CachedNameGenerator owner, string typeName = null)
        {
            this.id = owner.NextId();
            // A null or empty typeName falls back to the generic argument's name; GenerateName
            // passes the runtime type's name instead.
            this.name = string.IsNullOrEmpty(typeName) ? typeof(T).Name : typeName;
            this.sequence = 0;
        }

        #endregion //// Constructor(s)

        #region Protected Method(s)

        protected override string BuildName()
        {
            int next = this.NextSequence();

            return StringFormatter.Format(NameFormat, this.name, this.id, next);
        }

        #endregion //// Protected Method(s)

        #region Private Method(s)

        /// <summary>
        /// The first call returns 1. Incrementing past int.MaxValue wraps to int.MinValue, and that
        /// wrap is reported as OverflowException.
        /// </summary>
        private int NextSequence()
        {
            int next = Interlocked.Increment(ref this.sequence);
            if (next == int.MinValue)
                throw new OverflowException();
            return next;
        }

        #endregion //// Private Method(s)

        #region Private Fields

        private const string NameFormat = "{0}_{1}_{2}";

        private int sequence;
        private readonly int id;
        private readonly string name;

        #endregion //// Private Fields
    }

    #endregion //// Private Types

    #region Constructor(s)

    public CachedNameGenerator()
    {
        lastId = 0;
        providers = new ConcurrentDictionary<Type, NameProviderBase>();
    }

    #endregion //// Constructor(s)

    #region Public Method(s)

    /// <summary>
    /// The cache is keyed by the runtime type, not T, so a derived object passed as its base type
    /// gets its own sequence.
    /// </summary>
    public string GenerateName<T>(T implementor)
    {
        NameProviderBase provider = null;

        // Checked first because GetType below would otherwise throw NullReferenceException.
        if (implementor == null)
            throw new ArgumentNullException(nameof(implementor));

        Type type = implementor.GetType();

        providers.TryGetValue(type, out provider);

        if (provider == null)
        {
            provider = new SequencedTypeName<T>(this, type.Name);
            providers.GetOrAdd(type, provider);
        }

        return provider.GetName();
    }

    #endregion //// Public Method(s)

    #region Protected Method(s)

    protected int NextId()
        => Interlocked.Increment(ref this.lastId);

    #endregion //// Protected Method(s)

    #region Private Fields

    private int lastId;
    private readonly ConcurrentDictionary<Type, NameProviderBase> providers;

    #endregion //// Private Fields
}
