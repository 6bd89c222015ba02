/*
 * Base for deciding whether a server's public host key is accepted.
 */
using Rebex.Net;

internal abstract class HostKeyVerifier
{
	public abstract bool VerifyHostKey(SshPublicKey key);
}
