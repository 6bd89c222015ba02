namespace Rebex.Net.Protocols.Ssh
{
	/// <summary>
	/// A message that writes itself, type byte first, into a packet buffer.
	/// </summary>
	internal interface IPacketWritable
	{
		void Write(BigEndianWriter writer);
	}
}
