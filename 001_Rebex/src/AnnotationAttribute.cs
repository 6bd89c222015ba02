using System;

/// <summary>
/// Marks a member of the archive API for the documentation: whether it is listed (Enabled,
/// IsDocumented) or left out (Exclude). It carries no behaviour of its own.
/// </summary>
[AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = false)]
internal sealed class AnnotationAttribute : Attribute
{
    public bool Enabled { get; set; }

    public bool Exclude { get; set; }

    public bool IsDocumented { get; set; }
}
