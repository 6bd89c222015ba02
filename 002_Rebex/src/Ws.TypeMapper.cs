/*
 * Attribute that takes a source name, though its constructor discards the argument and stores
 * nothing.
 */
using System;

internal class TypeMapAttribute : Attribute
{
	public TypeMapAttribute(string from)
	{
	}
}
