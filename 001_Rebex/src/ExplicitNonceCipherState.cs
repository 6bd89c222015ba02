/// <summary>
/// Keeps the given IV array as is, with 12-byte nonce and 13-byte additional-data buffers reused
/// for every record.
/// </summary>
internal abstract class ExplicitNonceCipherState:CipherStateBase {
	public ExplicitNonceCipherState(byte[] iv) {
		this.baseNonce=iv;
		this.additionalData=new byte[13];
		this.nonce=new byte[12];
	}

	protected readonly byte[] baseNonce;
	protected readonly byte[] nonce;
	protected readonly byte[] additionalData;
}
