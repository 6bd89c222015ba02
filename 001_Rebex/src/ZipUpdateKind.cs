/// <summary>
/// How far ZipShrinkSession.CommitArchive writes the pending changes: None writes nothing, the
/// update kinds write the changed headers and the central directory, Immediate also flushes the
/// entries' local headers and the stream.
/// </summary>
internal enum ZipUpdateKind : int
{
	None = 0,
	Update = 1,
	Immediate = 2,
	Append = Update,
	Attributes = Update,
	Complete = Update,
	Deferred = Update,
	Existing = Update,
	Full = Update,
	Incremental = Update,
	New = Update,
	Rebuild = Update,
	Resized = Update,
	Delete = Update,
	Save = Immediate,
}
