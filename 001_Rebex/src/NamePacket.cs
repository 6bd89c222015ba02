using System;
using System.Collections.Generic;

internal class NamePacket : RecordBase
{
	private readonly List<LocalHeader> entries;

	public override void Write(BigEndianWriter writer)
	{
		// The count prefix must match the number of entries written after it, or the reader
		// desynchronises.
		writer.WriteInt32(this.entries.Count);
		for (int i = 0; i < this.entries.Count; i++)
		{
			this.entries[i].WriteHeader(writer);
		}
	}

	public NamePacket(List<LocalHeader> entries) : base(SftpPacketType.Name)
	{
		this.entries = entries;
	}

	public NamePacket(LocalHeader entry) : base(SftpPacketType.Name)
	{
		// A single entry is wrapped in a one-item list so one listing format serves both cases.
		this.entries = new List<LocalHeader>(1);
		this.entries.Add(entry);
	}
}
