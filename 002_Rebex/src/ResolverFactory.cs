using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Exposes a simple method that can help initialize standard Func representations.
/// </summary>
internal static class ResolverFactory
{
    /// <summary>
    /// Initializes a new instance of the <see cref="FactoryResolver{TFactoryObject}"/> class.
    /// </summary>

    public static FactoryResolver<TFactoryObject> Create<TFactoryObject>(IEnumerable<Func<string, Func<string, TFactoryObject>>> factories)
        => new FactoryResolver<TFactoryObject>(factories);
}
/// <summary>
/// Represents a factory of functions where a function provides access to another function.
/// </summary>
internal class FactoryResolver<TFactoryObject>
{

    /// <summary>
    /// This is a snapshot array, so later changes to the source sequence do not affect resolution,
    /// and the sequence is enumerated only once.
    /// </summary>
    private readonly IEnumerable<Func<string, Func<string, TFactoryObject>>> factories;

    private readonly Func<string, Func<string, TFactoryObject>> resolveFactory;
    /// <summary>
    /// Initializes a new instance of the <see cref="FactoryResolver{TFactoryObject}"/> class.
    /// </summary>
    public FactoryResolver(IEnumerable<Func<string, Func<string, TFactoryObject>>> factories)
    {
        if (factories == null)
        {
            throw new ArgumentNullException(nameof(factories));
        }

        this.factories = factories.ToArray();

        // Create a "Func<string, Func<string, TFactoryObject>>".
        resolveFactory = FindFactory;

        // Each name is resolved once, and the result is cached for the lifetime of this resolver.
        // This includes the fallback, so a provider that later supports a name is not seen.
        resolveFactory = Rebex.Utils.Functional.FuncUtils.Memoize(resolveFactory);
        
    }

    /// <summary>
    /// Returns a factory method for a specified name.
    /// </summary>
    public Func<string, TFactoryObject> Resolve(string name)
    {
        return resolveFactory.Invoke(name);
    }

    private Func<string, TFactoryObject> FindFactory(string name)
    {
        // Providers are tried in order, and the first one that returns a non-null factory wins. If
        // none does, the fallback factory returns default for every input, such as null for
        // reference types.
        var factoryGetter = factories
                                .Select(getFactoryMethod => getFactoryMethod.Invoke(name))
                                .FirstOrDefault(factoryMethod => factoryMethod != null)
                                    ?? (_ => default(TFactoryObject));

        return factoryGetter;
    }
}
