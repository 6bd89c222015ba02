using System;
using System.Net.Sockets;

/// <summary>
/// Represents a protocol module supported by an <see cref="SshServer"/>.
/// </summary>
public abstract class ProtocolBase
{
	// properties
	/// <summary>
	/// The name of the Module.
	/// </summary>
	public string Name { get; private set; }

	// constructors
	/// <summary>
	/// Initializes a new instance of the <see cref="ProtocolBase"/> class.
	/// </summary>
	/// <param name="name">The name of the module.</param>
	protected ProtocolBase(string name)
	{
		// The name is required because every module is identified by it in logs and lookups.
		if (name == null) throw new ArgumentNullException("name");
		this.Name = name;
	}

	// methods
	/// <summary>
	/// Gets the default port of the module. Can be overridden.
	/// </summary>
	/// <returns>The default port.</returns>
	public virtual int GetDefaultPort()
	{
		// The module does not have a default port!
		throw new InvalidOperationException("This module does not have a default port.");
	}
	
	/// <summary>
	/// Creates a new instance of a SubsystemBase.
	/// </summary>
	/// <returns>
	/// A <see cref="SubsystemBase"/>.
	/// </returns>
	/// <param name='context'>The server that uses the module.</param>
	protected internal virtual SubsystemBase CreateSubsystem(SshServer context)
	{
		// Modules that do not override this cannot be hosted by a server at all.
		throw new NotSupportedException("Host-less modules are not supported yet.");
	}
}
