/*
 * Holds the extensions of a handshake message as a segment and answers lookups by type and by
 * total encoded length. Both queries run through delegates that the constructor wraps with
 * FuncUtils.Memoize, so GetExtensions, HasExtension and GetExtensionsLength go through those
 * wrappers rather than scanning directly. Create returns one shared empty collection for an empty
 * segment, and that collection answers with empty results and zero without a segment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Utils.Functional;

internal class ExtensionCollection : IExtensionCollection
{
	[Sensitive]
	private Segment<Extension> _extensions;
	private readonly Func<ExtensionType, IEnumerable<Extension>> _getExtensions;
	private readonly Func<int> _getTotalLength;

	public ExtensionCollection(Segment<Extension> extensions)
	{
		this._extensions = extensions;
		this._getExtensions = new Func<ExtensionType, IEnumerable<Extension>>(FindExtensions);
		// The wrapped delegates read _extensions as assigned here; the field is set nowhere else
		// in this class.
		this._getExtensions = FuncUtils.Memoize(this._getExtensions);
		this._getTotalLength = new Func<int>(ComputeTotalLength);
		this._getTotalLength = FuncUtils.Memoize(this._getTotalLength);
	}

	public Segment<Extension> Extensions
	{
		get { return this._extensions; }
	}

	public static IExtensionCollection Empty
	{
		get { return NoneExtensions; }
	}

	public IEnumerable<Extension> GetExtensions(ExtensionType extensionType)
	{
		return _getExtensions(extensionType);
	}

	public int GetExtensionsLength()
	{
		return _getTotalLength();
	}

	public bool HasExtension(ExtensionType type)
	{
		return GetExtensions(type).Any();
	}

	public IEnumerable<Extension> FindExtensions(ExtensionType extensionType)
	{
		// ToArray materializes the matches, so enumerating the returned sequence again does not
		// rerun the filter.
		return _extensions.Where(e => e.Type == extensionType).ToArray();
	}

	public static IExtensionCollection Create(Segment<Extension> extensions)
	{
		// Every empty input maps to the single shared NoneExtensions instance rather than a new
		// collection.
		if (extensions.IsEmpty)
			return NoneExtensions;

		return new ExtensionCollection(extensions);
	}

	private int ComputeTotalLength()
	{
		// Sums GetLength over every extension; an empty segment gives 0.
		return _extensions.Aggregate(0, (acc, next) => acc + next.GetLength());
	}

	private static readonly IExtensionCollection NoneExtensions = new EmptyExtensionCollection();

	private class EmptyExtensionCollection : IExtensionCollection
	{
		public Segment<Extension> Extensions
		{
			get { return Segment<Extension>.Empty; }
		}

		public IEnumerable<Extension> GetExtensions(ExtensionType extensionType)
		{
			return Enumerable.Empty<Extension>();
		}

		public int GetExtensionsLength()
		{
			return 0;
		}

		public bool HasExtension(ExtensionType type)
		{
			return false;
		}
	}
}
