/*
 * Builds names from three parts: a runtime type name, an id taken from a shared counter when that
 * type's builder is created, and a count of names already issued for that type. Builders are
 * cached by runtime type in a concurrent dictionary, so later calls for the same type reuse the
 * builder and its id. For example, two calls with a Foo and then one with a Bar pass Foo,1,1, then
 * Foo,1,2, then Bar,2,1 to the name pattern.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

internal class UniqueNameGenerator : IVfsFactory
{
    private readonly ConcurrentDictionary<Type, NameBuilderBase> _partsByImplementorTypes;

    private int _generatedObjectsCount;

    public UniqueNameGenerator()
    {
        _generatedObjectsCount = 0;
        _partsByImplementorTypes = new ConcurrentDictionary<Type, NameBuilderBase>();
    }

    public string GetUniqueName<TImplementor>(TImplementor implementor)
    {
        if (implementor is null) throw new ArgumentNullException(nameof(implementor));

        Type implementorType = implementor.GetType();
        NameBuilderBase generatorsPart;
        if (!_partsByImplementorTypes.TryGetValue(implementorType, out generatorsPart))
        {
            generatorsPart = new TypeNameBuilder<TImplementor>(this, implementorType.Name);
            // Caches the new builder so that later calls for this runtime type find it through
            // TryGetValue.
            _partsByImplementorTypes.GetOrAdd(implementorType, generatorsPart);
        }

        return generatorsPart.GetName();
    }

    /// <summary>
    /// Shared by all builders of this generator; the counter starts at zero, so the first id handed
    /// out is 1.
    /// </summary>
    protected int NextId() => Interlocked.Increment(ref _generatedObjectsCount);

    private abstract class NameBuilderBase
    {
        protected abstract string BuildName();

        public string GetName() => this.BuildName();
    }

    private class TypeNameBuilder<TImplementor> : NameBuilderBase
    {
        private const string GeneratedNamePattern = "{0}_{1}_{2}";

        private readonly int _processUniqueId;
        private readonly string _implementorTypeName;

        private int _typeSpecificInstanceNumber;

        public TypeNameBuilder(UniqueNameGenerator nameGenerator, string implementorTypeName = null)
        {
            _processUniqueId = nameGenerator.NextId();
            _implementorTypeName = string.IsNullOrEmpty(implementorTypeName) ? typeof(TImplementor).Name : implementorTypeName;

            _typeSpecificInstanceNumber = 0;
        }

        protected override string BuildName()
        {
            int typeSpecificInstanceNumber = this.GetNextTypeUniqueId();

            return StringFormatter.Format(GeneratedNamePattern, new object[] { _implementorTypeName, _processUniqueId, typeSpecificInstanceNumber });
        }

        private int GetNextTypeUniqueId()
        {
            int typeInstanceNumber = Interlocked.Increment(ref _typeSpecificInstanceNumber);

            // Interlocked.Increment wraps from int.MaxValue to int.MinValue, so this throws when
            // one type's name count goes past int.MaxValue.
            if (typeInstanceNumber == int.MinValue)
            {
                throw new OverflowException();
            }

            return typeInstanceNumber;
        }
    }
}
