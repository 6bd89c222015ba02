/// <summary>
/// Abstract decision whether a presented SSH host public key is accepted.
/// </summary>
internal abstract class HostKeyVerifier
{
	public abstract bool VerifyHostKey(Rebex.Net.SshPublicKey hostkey);
}
