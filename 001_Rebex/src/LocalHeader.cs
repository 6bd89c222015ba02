using System;

internal class LocalHeader
{
	private readonly int version;

	private readonly string name;

	private readonly string longName;

	private readonly FileEntry entry;

	/// <summary>
	/// Versions below 4 carry the long name after the name. Without an entry, a zero flags word is
	/// written, plus a type byte of 5 from version 4 on.
	/// </summary>
	public void WriteHeader(BigEndianWriter writer)
	{
		writer.WriteString(this.name);
		if (this.version < 4)
		{
			writer.WriteString(this.longName);
		}
		if (this.entry != null)
		{
			this.entry.WriteFields(writer);
			return;
		}
		writer.WriteUInt32(0u);
		if (this.version >= 4)
		{
			writer.WriteByte(5);
		}
	}

	/// <summary>
	/// Without an entry, as after the version-and-name constructor, counts the flags-only header
	/// that WriteHeader writes. With one, the 48 comes from BaseSize, not from the bytes written.
	/// </summary>
	public int TotalLength
	{
		get
		{
			int num = this.name.Length + (this.entry != null ? this.entry.BaseSize : (this.version >= 4 ? 5 : 4));
			if (this.version < 4)
			{
				num += this.longName.Length;
			}
			return num;
		}
	}

	public LocalHeader(string name, string longName, FileEntry entry)
	{
		this.version = entry.Version;
		this.name = name;
		this.longName = longName;
		this.entry = entry;
	}

	public LocalHeader(int version, string name)
	{
		this.version = version;
		this.name = name;
		this.longName = name;
	}

	/// <summary>
	/// Reads the long name only below version 4, matching WriteHeader; otherwise the name is used.
	/// </summary>
	public LocalHeader(BigEndianWriter reader, int version)
	{
		this.version = version;
		this.name = reader.ReadString();
		this.longName = version < 4 ? reader.ReadString() : this.name;
		this.entry = new FileEntry(reader, version);
	}
}
