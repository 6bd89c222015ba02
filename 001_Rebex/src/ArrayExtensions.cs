using System;
using System.Linq;

internal static class ArrayExtensions {
    public static T[] Flatten<T>( this T[][] xss )
    {
        // The total is computed before copying, so the result is allocated once with its exact
        // length.
        if( xss == null ) throw new ArgumentNullException( "xss" );

        // Throws on a null inner array; use FlattenNonNull when inner arrays may be null.
        var result = new T[xss.Sum( xs => xs.Length )];
        var index = 0;
        foreach( var xs in xss )
        {
            for( var i = 0; i < xs.Length; i++ )
            {
                result[index++] = xs[i];
            }
        }

        return result;
    }


    public static T[] FlattenNonNull<T>( this T[][] xss )
    {
        if( xss == null ) throw new ArgumentNullException( "xss" );

        // Null inner arrays count as zero length and are skipped below, so { {1}, null, {2,3} }
        // gives { 1, 2, 3 }.
        var result = new T[xss.Sum( xs => xs == null ? 0 : xs.Length )];
        var index = 0;
        foreach( var xs in xss.Where( xs => xs != null ) )
        {
            for( var i = 0; i < xs.Length; i++ )
            {
                result[index++] = xs[i];
            }
        }

        return result;
    }


    /// <summary>
    /// Yields an array or <c>empty</c>, if the array instance is <c>null</c>.
    /// </summary>
    public static T[] EmptyIfNull<T>( this T[] array )
    {
        // Array.Empty returns a shared instance, so callers must not rely on a fresh array.
        return ( array == null ) ? Array.Empty<T>() : array;
    }
    public static TOut[] SelectOrEmpty<T, TOut>( this T[] array, Func<T, TOut> converter )
    {
        // Unlike Select, a null input gives an empty array instead of throwing.
        return ( array == null ) ? Array.Empty<TOut>() : Select( array, converter );
    }

    /// <summary>
    /// Yields <c>null</c> in case the array is <c>null</c> or does not have elements.
    /// </summary>
    public static T[]? NullIfEmpty<T>( this T[] array )
    {
        // Example: an empty array gives null, so callers can treat empty and missing the same way.
        if( array == null || array.Length == 0) return null;
        
        return array;
    }


    /// <summary>
    /// Maps each element to another type via a map function.
    /// </summary>
    public static TOut[] Select<TIn, TOut>( this TIn[] array, Func<TIn, TOut> map )
    {
        if( array == null ) throw new ArgumentNullException( "array" );

        // Returns the shared empty array without calling map.
        if( array.Length == 0 ) return Array.Empty<TOut>();

        var result = new TOut[array.Length];
        for( var i = 0; i < array.Length; i++ )
        {
            result[i] = map( array[i] );
        }

        return result;
    }


    /// <summary>
    /// <see cref="Select{TIn, TOut}"/> under the name the web administration calls.
    /// </summary>
    public static TOut[] SelectArray<TIn, TOut>( this TIn[] array, Func<TIn, TOut> map ) => Select( array, map );


    /// <summary>
    /// Maps each element and its index to another type via a map function.
    /// </summary>
    public static TOut[] SelectWithIndex<TIn, TOut>( this TIn[] array, Func<TIn, int, TOut> map )
    {
        if( array == null ) throw new ArgumentNullException( "array" );

        // Returns the shared empty array without calling map.
        if( array.Length == 0 ) return Array.Empty<TOut>();

        var result = new TOut[array.Length];
        for( var i = 0; i < array.Length; i++ )
        {
            result[i] = map( array[i], i );
        }

        return result;
    }
}
