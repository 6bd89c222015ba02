/*
 * Exposes the server's sessions as an enumerable; each GetEnumerator call asks the host's
 * GetSessions anew instead of keeping a list.
 */
using System.Collections;
using System.Collections.Generic;

internal class ServerChannelEnumerable : IEnumerable<ClientSession>
{
	// fields
	private readonly SshServer host;

	// constructors
	public ServerChannelEnumerable(SshServer host)
		=> this.host = host;
	
	// methods
	public IEnumerator<ClientSession> GetEnumerator() => this.host.GetSessions().GetEnumerator();
	IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
}
