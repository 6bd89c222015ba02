using System;

/// <summary>
/// Version greeting record. Extensions are written flat as name/value pairs after the version
/// number, so the array must hold an even count.
/// </summary>
internal class VersionPacket : RecordBase
{
	private readonly int version;
	private readonly string[] extensions;

	public override void Write(BigEndianWriter writer)
	{
		writer.WriteInt32(this.version);
		for (int i = 0; i < this.extensions.Length; i++)
		{
			// A null slot is written as an empty string so the pair layout is preserved.
			writer.WriteString(this.extensions[i] ?? "");
		}
	}

	public int Version
	{
		get { return this.version; }
	}

	public VersionPacket(int version, string[] extensions) : base(SftpPacketType.Version)
	{
		this.version = version;
		// An odd length would leave a name without its value and misalign every pair after it.
		if (extensions.Length % 2 != 0)
			throw new ArgumentException("Invalid extensions", "extensions");
		this.extensions = extensions;
	}
}
