/*
 * Finds a type's public parameterless constructor, or null when it has none.
 */
using System;
using System.Reflection;

internal static class Extensions
{
    public static ConstructorInfo GetDefaultConstructor(this Type type)
    {
        ArgumentValidator.CheckNotNull(type, nameof(type));
        return type.GetConstructor(new Type[0]);
    }
}
