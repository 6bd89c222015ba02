using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;
using Rebex.Utils.Functional;

/// <summary>
/// A container for Handshake Protocol extensions.
/// </summary>
internal class ExtensionList : IExtensionCollection
{
	/// <summary>
	/// Empty list.
	/// </summary>
	private static IExtensionCollection _empty = new EmptyExtensionList();

	/// <summary>
	/// Shared instance returned by Create for an empty buffer, so every empty list answers zero and
	/// false without holding a buffer.
	/// </summary>
	private class EmptyExtensionList : IExtensionCollection
	{
		/// <inheritdoc />
		public DataBuffer<Extension> Extensions
		{
			get { return DataBuffer<Extension>.Empty; }
		}

		/// <inheritdoc />
		public IEnumerable<Extension> FindExtensions(ExtensionType type)
		{
			return Enumerable.Empty<Extension>();
		}

		/// <inheritdoc />
		public int Count()
		{
			return 0;
		}

		/// <inheritdoc />
		public bool Contains(ExtensionType type)
		{
			return false;
		}
	}

	[Persisted]
	private DataBuffer<Extension> _extensions;
	private readonly Func<ExtensionType, IEnumerable<Extension>> _getExtensions;
	private readonly Func<int> _getCount;

	/// <summary>
	/// Initializes a new instance of the <see cref="ExtensionList"/> class.
	/// </summary>
	/// <param name="extensions">Initial list of extensions.</param>
	public ExtensionList(DataBuffer<Extension> extensions)
	{
		_extensions = extensions;

		_getExtensions = FilterByType;
		_getCount = ComputeTotalLength;

		// Memoizing wraps the raw functions, so each type is filtered once and the total length is
		// summed once per instance; the buffer must not change afterwards or cached answers go
		// stale.
		_getExtensions = FuncUtils.Memoize(_getExtensions);
		_getCount = FuncUtils.Memoize(_getCount);
	}

	/// <inheritdoc />
	public DataBuffer<Extension> Extensions
	{
		get { return _extensions; }
	}

	/// <summary>
	/// Gets all extensions of required type.
	/// </summary>
	/// <param name="type">Extension type.</param>
	public IEnumerable<Extension> FindExtensions(ExtensionType type)
	{
		return _getExtensions(type);
	}

	/// <summary>
	/// Filters the extensions of required type.
	/// </summary>
	/// <param name="type">Extension type.</param>
	public IEnumerable<Extension> FilterByType(ExtensionType type)
	{
		// ToArray materializes the result so the memoized value is a fixed snapshot rather than a
		// lazy query re-run on every enumeration.
		return ((IEnumerable<Extension>)_extensions).Where(x => x.Type == type).ToArray();
	}

	/// <inheritdoc />
	public int Count()
	{
		return _getCount();
	}

	/// <summary>
	/// Count returns the summed serialized length of all extensions, not the number of entries; for
	/// two extensions of 8 and 12 bytes it returns 20.
	/// </summary>
	private int ComputeTotalLength()
	{
		return _extensions.Aggregate(0, (l, ext) => l + ext.GetTotalLength());
	}

	/// <summary>
	/// Gets an instance representing empty list.
	/// </summary>
	public static IExtensionCollection Empty
	{
		get { return _empty; }
	}

	/// <summary>
	/// Creates a list of extensions.
	/// </summary>
	public static IExtensionCollection Create(DataBuffer<Extension> extensions)
	{
		// An empty buffer yields the shared empty instance instead of a new list.
		if (extensions.IsEmpty)
			return Empty;

		return new ExtensionList(extensions);
	}

	/// <inheritdoc />
	public bool Contains(ExtensionType type)
	{
		return FindExtensions(type).Any();
	}
}
