/*
 * Three small message types, each written and parsed as a leading message id byte followed by one
 * field. The request and accept messages carry a service name string, and the unimplemented notice
 * carries a 32-bit sequence number. WritePayload emits the id and then the field, and the
 * byte-array constructor reads them back in the same order, so the two must stay in step.
 */
using System.Text;
using Rebex.Net;

internal class ServiceAcceptPacket : BinaryWriterBase
{
	private string _serviceName;

	public override void WritePayload(EncodingMemoryStream writer)
	{
		PutByte(writer, 6);
		PutString(writer, _serviceName);
	}

	public ServiceAcceptPacket(string serviceName)
	{
		_serviceName = serviceName;
	}

	public ServiceAcceptPacket(byte[] data, int offset, int count, Encoding recordEncoding)
	{
		DataReader reader = new DataReader(data, offset, count, recordEncoding);
		byte b = reader.ReadByte();
		// Any leading byte other than this type's own id is rejected with a protocol-error
		// SshException, so a buffer holding a different message is never half-read into this type.
		if (b != 6)
		{
			throw new SshException(SshErrorCode.ProtocolError, StringFormatter.Format("Unexpected packet {0}.", new object[] { b }));
		}
		_serviceName = reader.ReadString();
	}
}

internal class ServiceRequestPacket : BinaryWriterBase
{
	private string _serviceName;

	public override void WritePayload(EncodingMemoryStream writer)
	{
		PutByte(writer, 5);
		PutString(writer, _serviceName);
	}

	public ServiceRequestPacket(string serviceName)
	{
		_serviceName = serviceName;
	}

	public ServiceRequestPacket(byte[] data, int offset, int count, Encoding recordEncoding)
	{
		DataReader reader = new DataReader(data, offset, count, recordEncoding);
		byte b = reader.ReadByte();
		if (b != 5)
		{
			throw new SshException(SshErrorCode.ProtocolError, StringFormatter.Format("Unexpected packet {0}.", new object[] { b }));
		}
		_serviceName = reader.ReadString();
	}
}

internal class UnimplementedPacket : BinaryWriterBase
{
	private int _sequenceNumber;

	public override void WritePayload(EncodingMemoryStream writer)
	{
		PutByte(writer, 3);
		// The int is cast to uint on write, so a negative stored number goes out as its
		// two's-complement unsigned value; for example, -1 becomes 4294967295.
		PutUInt32(writer, (uint)_sequenceNumber);
	}

	public UnimplementedPacket(int sequenceNumber)
	{
		_sequenceNumber = sequenceNumber;
	}

	public UnimplementedPacket(byte[] data, int offset, int count, Encoding recordEncoding)
	{
		DataReader reader = new DataReader(data, offset, count, recordEncoding);
		byte b = reader.ReadByte();
		if (b != 3)
		{
			throw new SshException(SshErrorCode.ProtocolError, StringFormatter.Format("Unexpected packet {0}.", new object[] { b }));
		}
		_sequenceNumber = reader.ReadInt32();
	}
}
