/*
 * Registers SCP as a shell module, reusing SshShellProtocol with the "shell" identifier and Scp
 * protocol.
 */
using System.ComponentModel;
using Rebex.Net.Servers;
#pragma warning disable 618

[EditorBrowsable(EditorBrowsableState.Never), Browsable(false)]
internal class ScpProtocol : SshShellProtocol
{
	// constructors
	public ScpProtocol() : base ("SCP", "shell", FileServerProtocol.Scp) { }
}
