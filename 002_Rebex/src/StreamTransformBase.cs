/// <summary>
/// Shared base that keeps the packet sequence number and computes a MAC over each packet using it.
/// The number continues from the previous engine, so counting does not restart when transforms
/// change.
/// </summary>
internal abstract class StreamTransformBase : CipherEngine {
	private int _sequenceNumber;
	private readonly IHashAlgorithm _mac;
	private readonly byte[] _sequenceBytes = new byte[4];

	public override int SequenceNumber => _sequenceNumber;

	public StreamTransformBase(CipherEngine previous, IHashAlgorithm mac) {
		_sequenceNumber = previous.SequenceNumber;
		_mac = mac;
	}

	protected void AdvanceSequence() => _sequenceNumber++;

	protected byte[] ReceivePacket(byte[] buffer, int offset, int count) {
		// The number is incremented before use, so the first packet after construction uses
		// previous.SequenceNumber + 1.
		_sequenceNumber++;
		BufferUtil.WriteUInt32(_sequenceBytes, 0, _sequenceNumber);
		// Reset clears the state left by the last packet before the sequence bytes and then the
		// packet bytes are hashed.
		_mac.Reset();
		_mac.Update(_sequenceBytes, 0, 4);
		_mac.Update(buffer, offset, count);
		return _mac.Finish2();
	}

	public override void ReleaseResources() {
		// The MAC may be null, because AuthenticatedEncryptionTransform passes none.
		if (_mac != null)
			_mac.Dispose();
		base.ReleaseResources();
	}
}
