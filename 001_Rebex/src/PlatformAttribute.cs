using System;

/// <summary>
/// Marks a class that works only on the named platform ("windows"), as the CNG key store does.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
internal sealed class PlatformAttribute : Attribute
{
	public PlatformAttribute(string platform)
	{
		Platform = platform;
	}

	public string Platform { get; }
}
