/*
 * Holds one archive entry's settings, method, flags and encoding, with StartOffset and EndOffset
 * left for the caller to set.
 */
using System;

using Rebex.IO.Compression;
using Rebex.Security.Cryptography;

class EntryHeader {
	public BufferSettings Entry;
	public CompressionMethod Method;
	public int Flags;
	public ILogWriter2 Encoding;
	public int StartOffset;
	public int EndOffset;

	public EntryHeader(BufferSettings entry, CompressionMethod method, int flags, ILogWriter2 encoding) {
		this.Entry = entry;
		this.Method = method;
		this.Flags = flags;
		// A null encoding is replaced by ArchiveLogger.fdo.
		this.Encoding = encoding ?? ArchiveLogger.fdo;
	}
}
