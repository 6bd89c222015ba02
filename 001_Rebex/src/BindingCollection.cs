/*
 * Holds a read-only view of endpoint and protocol pairs that only the internal AddBinding and
 * RemoveBinding change. Each public Bind overload checks its argument and then calls Filter, which
 * builds a new collection of the matching entries and leaves this one unchanged. The ICollection
 * methods that would change the list throw NotSupportedException, while Contains and CopyTo read
 * the inner list.
 */
using System.Collections;
using System.Collections.Generic;
using System.Net;

public class BindingCollection : ICollection<RemoteEndpoint>, IEnumerable<RemoteEndpoint>, IEnumerable
{
  private readonly List<RemoteEndpoint> bindings;

  internal BindingCollection() => bindings = new List<RemoteEndpoint>();
  /// <summary>
  /// No duplicate check is made, so the same endpoint and protocol can be added twice.
  /// </summary>
  internal void AddBinding(EndPoint endPoint, ProtocolBase protocol) => bindings.Add(new RemoteEndpoint(endPoint, protocol));
  /// <summary>
  /// List.Remove drops only the first equal entry and returns false when none matches.
  /// </summary>
  internal bool RemoveBinding(RemoteEndpoint binding) => bindings.Remove(binding);
  public int Count { get => bindings.Count; }

  public IEnumerator<RemoteEndpoint> GetEnumerator() =>
    (IEnumerator<RemoteEndpoint>) bindings.GetEnumerator();

  public BindingCollection Bind(EndPoint endPoint)
  {
    if (endPoint == null) throw new System.ArgumentNullException("endPoint");
    // An IPEndPoint with port 0 becomes an address-only match, because Filter skips the port test
    // for zero. An endpoint that is not an IPEndPoint matches nothing and gets an empty
    // collection.
    if (endPoint is IPEndPoint ep) return Filter(ep.Address, ep.Port, null);
    return new BindingCollection();
  }

  public BindingCollection Bind(int port)
  {
    // Port 0 is rejected here because Filter treats a port of zero or below as no port test.
    if (port <= 0 || port > 65535)
      throw ArgumentChecks.OutOfRange("port",
          port, "Invalid port.");
    return Filter(null, port, null);
  }

  public BindingCollection Bind(IPAddress address)
  {
    if (address == null) throw new System.ArgumentNullException("address");
    // Passing -1 turns off the port test, so only the address decides.
    return Filter(address, -1, null);
  }

  public BindingCollection Bind(ProtocolBase module)
  {
    if (module == null) throw new System.ArgumentNullException("module");
    return Filter(null, -1, module);
  }

  /// <summary>
  /// The copy has its own list, so adding to or removing from either collection leaves the other
  /// unchanged.
  /// </summary>
  internal BindingCollection Clone()
  {
    BindingCollection res = new BindingCollection();
    foreach (var item in bindings)
      res.bindings.Add(item);
    return res;
  }

  /// <summary>
  /// The tests are joined by AND, so an endpoint is kept only if every given test matches; a null
  /// address or module, or a port of zero or below, is no test. Addresses are compared by value.
  /// </summary>
  private BindingCollection Filter(IPAddress address, int port, ProtocolBase module)
  {
    BindingCollection res = new BindingCollection();
    foreach (RemoteEndpoint x in bindings)
    {
      // For example, Bind(8080) passes a null address and a null module, so only x.Port == 8080
      // decides.
      if ((module == null || x.Channel == module) && (address == null || address.Equals(x.Address)) &&
          (port <= 0 || x.Port == port))
        res.bindings.Add(x);
    }
    return res;
  }

  private void ThrowReadOnly() =>
    throw new System.NotSupportedException("The Bindings collection is " +
        "read-only. Use Server object's Bind and Unbind methods to modify " +
        "server bindings.");

  void ICollection<RemoteEndpoint>.Add(RemoteEndpoint item) => ThrowReadOnly();
  void ICollection<RemoteEndpoint>.Clear() => ThrowReadOnly();
  bool ICollection<RemoteEndpoint>.Contains(RemoteEndpoint item) => bindings.Contains(item);
  void ICollection<RemoteEndpoint>.CopyTo(RemoteEndpoint[] array, int arrayIndex) => bindings.CopyTo(array, arrayIndex);
  bool ICollection<RemoteEndpoint>.IsReadOnly { get => true; }
  /// <summary>
  /// The return is there only because the compiler cannot tell that ThrowReadOnly always throws.
  /// </summary>
  bool ICollection<RemoteEndpoint>.Remove(RemoteEndpoint item) { ThrowReadOnly(); return false; }
  IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
