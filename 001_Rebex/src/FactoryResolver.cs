/*
 * Picks, for a given name, the first factory that accepts it from an ordered list of factory
 * lookups, and caches that pick per name. ResolverFactory2.Create only wraps the constructor. The
 * resolver snapshots the list, and GetFactory goes through a memoized Resolve, so each name's
 * lookups run once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Utils.Functional;


internal static class ResolverFactory2
{
    public static FactoryResolver<TFactoryObject> Create<TFactoryObject>(IEnumerable<Func<string, Func<string, TFactoryObject>>> factories)
    {
        return new FactoryResolver<TFactoryObject>(factories);
    }
}


internal class FactoryResolver<TFactoryObject>
{
    private readonly IEnumerable<Func<string, Func<string, TFactoryObject>>> factories;
    private readonly Func<string, Func<string, TFactoryObject>> memoizedResolver;


    public FactoryResolver(IEnumerable<Func<string, Func<string, TFactoryObject>>> factories)
    {
        if (ReferenceEquals(factories, null))
            throw new ArgumentNullException("factories");

        // Copied to an array so that later changes to the caller's sequence, or lazy
        // re-enumeration, do not alter resolution.
        this.factories = factories.ToArray();

        this.memoizedResolver = this.Resolve;
        this.memoizedResolver = FuncUtils.Memoize(this.memoizedResolver);
    }


    /// <summary>
    /// Gets the factory resolved for the specified name.
    /// </summary>
    /// <param name="restrictedAlgorithm">Name to resolve.</param>
    /// <returns>The first factory found, or one that returns the default value.</returns>
    public Func<string, TFactoryObject> GetFactory(string restrictedAlgorithm)
    {
        return this.memoizedResolver(restrictedAlgorithm);
    }


    private Func<string, TFactoryObject> Resolve(string restrictedAlgorithm)
    {
        var resolver =
            this.factories
                .Select(x => x.Invoke(restrictedAlgorithm))
                .FirstOrDefault(x => !ReferenceEquals(x, null));

        // A name that no lookup accepts gets a factory yielding default(TFactoryObject), e.g. null
        // for reference types, so callers never receive a null factory.
        return resolver ?? (x => default(TFactoryObject));
    }
}
