/*
 * Immutable pair of a protocol and a resolver that compares and hashes by both values through the
 * default equality comparers, so it can serve as a dictionary or set key. A different generic
 * instantiation never equals it. ToString renders null parts as empty text, as in { protocol = x,
 * resolver =  }.
 */
using System;
using System.Collections.Generic;

internal sealed class ProtocolResolverPair<V1, V2>
{
	private readonly V1 _v1;
	private readonly V2 _v2;

	public V1 Protocol
	{
		get { return _v1; }
	}

	public V2 Resolver
	{
		get { return _v2; }
	}

	public ProtocolResolverPair( V1 v1, V2 v2 )
	{
		_v1 = v1;
		_v2 = v2;
	}

	public override bool Equals( object value )
	{
		ProtocolResolverPair<V1, V2> compositeKey = value as ProtocolResolverPair<V1, V2>;
		if( compositeKey == null )
		{
			return false;
		}

		return EqualityComparer<V1>.Default.Equals( _v1, compositeKey._v1 ) && EqualityComparer<V2>.Default.Equals( _v2, compositeKey._v2 );
	}

	/// <summary>
	/// Both component hashes are folded in with the same multiply-and-add step over a fixed seed; a
	/// null component adds the default comparer's hash for null.
	/// </summary>
	public override int GetHashCode()
	{
		int num = -2062028990;
		num = ( num * -1521134295 + EqualityComparer<V1>.Default.GetHashCode( _v1 ) );
		return num * -1521134295 + EqualityComparer<V2>.Default.GetHashCode( _v2 );
	}

	public override string ToString()
	{
		return string.Format( "{{ protocol = {0}, resolver = {1} }}", Protocol == null ? null : Protocol.ToString(), Resolver == null ? null : Resolver.ToString() );
	}
}
