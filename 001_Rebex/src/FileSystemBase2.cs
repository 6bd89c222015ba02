using System;

/// <summary>
/// Base of the virtual file system providers a user's session can be rooted in. The server reaches
/// the provider's parts (its tree, its file system) through IInstanceFactory.
/// </summary>
public abstract class FileSystemBase2 : IInstanceFactory
{
	T IInstanceFactory.Create<T>() => GetPart(typeof(T)) as T;

	/// <summary>
	/// The part of the given type, or null.
	/// </summary>
	internal abstract object GetPart(Type type);
}
