using System;

/// <summary>
/// Marks a field that holds protocol or key material. It carries no behaviour of its own.
/// </summary>
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false, Inherited = false)]
internal sealed class SensitiveAttribute : Attribute
{
}
