/*
 * Defers building a string until ToString calls the stored factory.
 */
using System;

internal struct LazyString
{
	private Func<string> factory;

	public LazyString(Func<string> factory)
	{
		this.factory = factory;
	}

	public override string ToString()
	{
		return factory();
	}
}
