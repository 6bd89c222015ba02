using System;
using System.Collections.Generic;
using System.Net;

/// <summary>
/// Represents a composite type consisting of an <see cref="EndPoint"/> class
/// and associated <see cref="ProtocolModule"/> class.
/// </summary>
internal class ServerBinding
{
	private EndPoint endpoint;
	private ProtocolModule module;

	/// <summary>
	/// Gets the server endpoint value.
	/// </summary>
	public EndPoint BindEndPoint
	{
		get { return endpoint; }
		private set { endpoint = value; }
	}

	/// <summary>
	/// Gets the protocol module.
	/// </summary>
	public ProtocolModule Module
	{
		get { return module; }
		private set { module = value; }
	}

	internal ServerBinding(EndPoint endPoint, ProtocolModule module)
	{
		this.BindEndPoint = endPoint;
		this.Module = module;
	}

	internal IPAddress Address
	{
		// Null when the endpoint is not an IPEndPoint, so such bindings never match an address
		// filter.
		get { return (endpoint as IPEndPoint)?.Address; }
	}

	internal int Port
	{
		// Zero for a non-IP endpoint; GetSubset only matches positive ports, so these never match
		// a port filter.
		get { return (endpoint as IPEndPoint)?.Port ?? 0; }
	}
}

/// <summary>
/// Exposed as read-only through ICollection; only AddBinding and RemoveBinding, both internal,
/// change the contents.
/// </summary>
internal class BindingCollection : ICollection<ServerBinding>
{
	private readonly List<ServerBinding> list;

	/// <summary>
	/// Initializes a new instance of the <see cref="BindingCollection"/> class.
	/// </summary>
	internal BindingCollection()
	{
		this.list = new List<ServerBinding>();
	}

	/// <summary>
	/// Adds the specified <see cref="EndPoint"/>/<see cref="ProtocolModule"/> pair to this list.
	/// </summary>
	/// <param name="endpoint">The <see cref="EndPoint"/>.</param>
	/// <param name="module">The <see cref="ProtocolModule"/>.</param>
	internal void AddBinding(EndPoint endpoint, ProtocolModule module)
	{
		this.list.Add(new ServerBinding(endpoint, module));
	}

	/// <summary>
	/// Removes the specified <see cref="ServerBinding"/> from this list.
	/// </summary>
	/// <param name="item">The binding to remove.</param>
	internal bool RemoveBinding(ServerBinding item)
	{
		return this.list.Remove(item);
	}

	/// <summary>
	/// Gets the number of items contained in this list.
	/// </summary>
	public int Count => list.Count;

	/// <summary>
	/// Returns an enumerator that iterates through this list.
	/// </summary>
	public IEnumerator<ServerBinding> GetEnumerator()
	{
		return list.GetEnumerator();
	}

	/// <summary>
	/// Returns all items that match the IP address and port of the endpoint from this list.
	/// </summary>
	/// <param name="endPoint">The endpoint to search for.</param>
	public BindingCollection WithEndPoint(EndPoint endPoint)
	{
		if (endPoint == null)
			throw new ArgumentNullException("endPoint");

		IPEndPoint ipEndPoint = endPoint as IPEndPoint;
		// A non-IP endpoint has no address or port to compare, so the result is empty rather than
		// an error.
		if (ipEndPoint == null)
			return new BindingCollection();

		// The filters are ANDed in GetSubset, so this returns only bindings sharing both the
		// address and the port.
		return GetSubset(ipEndPoint.Address, ipEndPoint.Port, null);
	}

	/// <summary>
	/// Returns all items that match the port number from this list.
	/// </summary>
	/// <param name="port">The port value to search by.</param>
	public BindingCollection WithPort(int port)
	{
		if (port <= 0 || port > 65535)
			throw ArgumentHelper.ArgumentOutOfRange("port", port, "Invalid port.");

		return GetSubset(null, port, null);
	}

	/// <summary>
	/// Returns all items that match the IP address from this list.
	/// </summary>
	/// <param name="address">The address to search for.</param>
	public BindingCollection WithAddress(IPAddress address)
	{
		if (address == null)
			throw new ArgumentNullException("address");

		// Passing -1 turns off the port test, because GetSubset only compares ports greater than
		// zero.
		return GetSubset(address, -1, null);
	}

	/// <summary>
	/// Returns all items that match the protocol module from this list.
	/// </summary>
	/// <param name="module">The module to search for.</param>
	public BindingCollection WithModule(ProtocolModule module)
	{
		if (module == null)
			throw new ArgumentNullException("module");

		return GetSubset(null, -1, module);
	}

	/// <summary>
	/// Returns a clone of this list.
	/// </summary>
	internal BindingCollection Clone()
	{
		// Shallow copy: the new list holds the same ServerBinding instances, so later adds or
		// removes on one list do not affect the other.
		BindingCollection clone = new BindingCollection();
		foreach (ServerBinding item in list)
			clone.list.Add(item);
		return clone;
	}

	// Gets a subset of this instance.
	private BindingCollection GetSubset(IPAddress address, int port, ProtocolModule module)
	{
		BindingCollection clone = new BindingCollection();
		foreach (ServerBinding item in list)
		{
			IPAddress itemAddress = item.Address;
			int itemPort = item.Port;
			ProtocolModule itemModule = item.Module;

			// A binding is kept if every supplied criterion matches; null or non-positive arguments
			// are ignored. With no criteria every binding is kept.
			if ((address == null || address.Equals(itemAddress))
				&& (port <= 0 || port == itemPort)
				&& (module == null || module == itemModule))
			{
				clone.list.Add(item);
			}
		}
		return clone;
	}

	#region ICollection<T> interface implementation.

	// Adds an item to this list.
	void ICollection<ServerBinding>.Add(ServerBinding item)
	{
		ThrowReadOnlyException();
	}

	// Clears this list.
	void ICollection<ServerBinding>.Clear()
	{
		ThrowReadOnlyException();
	}

	// Determines whether this list contains the binding.
	bool ICollection<ServerBinding>.Contains(ServerBinding item)
	{
		return list.Contains(item);
	}

	// Copies this list to the existing array at the specified index.
	void ICollection<ServerBinding>.CopyTo(ServerBinding[] array, int arrayIndex)
	{
		list.CopyTo(array, arrayIndex);
	}

	// Returns True since this collection is read-only.
	bool ICollection<ServerBinding>.IsReadOnly => true;

	// Removes the specified item from this list.
	bool ICollection<ServerBinding>.Remove(ServerBinding item)
	{
		ThrowReadOnlyException();
		// Never reached, since ThrowReadOnlyException always throws; it is here only to satisfy
		// the return type.
		return false;
	}

	// Throws the 'read-only' exception.
	void ThrowReadOnlyException()
	{
		throw new NotSupportedException(
			"The Bindings collection is read-only. Use Server object's Bind and Unbind methods to modify server bindings.");
	}

	// Gets the enumerator.
	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
	{
		return GetEnumerator();
	}

	#endregion
}
