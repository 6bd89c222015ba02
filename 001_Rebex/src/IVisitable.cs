using System.Threading.Tasks;

/// <summary>
/// An item the TLS channel's actor takes (a received flight, a send request, a step): it hands
/// itself to the visitor's AcceptVisitor overload for its kind.
/// </summary>
internal interface IVisitable
{
	Task AcceptVisitor(IVisitor visitor);
}
