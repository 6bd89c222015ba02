using System.Collections.Generic;
using System.Runtime.CompilerServices;

/// <summary>
///  Encapsulates a reference equality method for a specified type that a client can use to test whether two objects of that type are equal based on reference.
/// </summary>
/// <typeparam name="T">The type of objects to compare.</typeparam>
/// <remarks>
/// This comparer only uses reference comparison and does not compare contents based on IEquatable or Equals method.
/// </remarks>
internal class NodeEqualityComparer<T> : IEqualityComparer<T> where T : class
{
    /// <summary>
    /// Determines whether the specified objects are equal.
    /// </summary>
    /// <param name="x">The first object of type <tt>T</tt> to compare.</param>
    /// <param name="y">The second object of type <tt>T</tt> to compare.</param>
    /// <returns>true if the specified objects are equal; otherwise, false.</returns>
    public bool Equals(T x, T y) => ReferenceEquals(x, y);

    /// <summary>
    /// Returns a hash code for the specified object.
    /// </summary>
    /// <param name="obj">The <see cref="T:System.Object" /> for which a hash code is to be returned.</param>
    /// <returns>A hash code for the specified object.</returns>
    public int GetHashCode(T obj) => RuntimeHelpers.GetHashCode(obj);

    /// <summary>
    /// Shared stateless instance; the field is public and writable, so callers share whatever it
    /// holds.
    /// </summary>
    public static NodeEqualityComparer<T> Instance = new NodeEqualityComparer<T>();
}
