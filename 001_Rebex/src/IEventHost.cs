using System;

/// <summary>
/// A provider that wraps another: EventHost is the wrapped provider when it is one too, else null,
/// so a chain of wrappers can be walked and disposed from the outside in.
/// </summary>
internal interface IEventHost : IDisposable
{
	IEventHost EventHost { get; }
}
