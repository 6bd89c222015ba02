/*
 * Event data for the deprecated TLS debug event: type, source, target callback and an optional
 * byte payload fixed at construction. The group is the event type shifted right by 16 bits, so
 * 0x30002 gives 3.
 */
using System;
using Rebex.Net;

[System.Obsolete("TlsDebug event API has been deprecated and will be removed. Use LogWriter instead.",false)]
[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
[System.ComponentModel.Browsable(false)]
public class TlsDebugEventArgs:EventArgs {
	/// <summary>
	/// Gets the debug event type.
	/// </summary>
	public TlsDebugEventType EventType { get {return eventType;} }
	/// <summary>
	/// Gets the event category.
	/// </summary>
	public TlsDebugEventGroup EventGroup { get {return (TlsDebugEventGroup) ((long) eventType >> 16);} }
	public TlsDebugSource Source { get {return source;} }
	public DebugCallback Target { get {return target;} }
	/// <summary>
	/// Gets the related data (the payload).
	/// </summary>
	public byte[] GetPayload() { return payload; }

	public TlsDebugEventArgs(TlsDebugEventType eventType,TlsDebugSource source,DebugCallback target) {
		this.eventType=eventType;
		this.source=source;
		this.target=target;
		// The payload stays null, so GetPayload returns null for events built this way.
		this.payload=null;
	}
	internal TlsDebugEventArgs(TlsDebugEventType eventType,TlsDebugSource source,DebugCallback target,Fragment data) {
		this.eventType=eventType;
		this.source=source;
		this.target=target;
		// The payload is whatever gog returns for the fragment.
		this.payload=data.gog();
	}
	public TlsDebugEventArgs(TlsDebugEventType eventType,TlsDebugSource source,DebugCallback target,byte[] buffer,int offset,int length) {
		this.eventType=eventType;
		this.source=source;
		this.target=target;
		// Copies the range, so later writes to the caller's buffer do not change the payload;
		// GetPayload hands out this same array.
		payload=new byte[length];
		Array.Copy(buffer,offset,payload,0,length);
	}

	private readonly TlsDebugEventType eventType;
	private readonly TlsDebugSource source;
	private readonly DebugCallback target;
	private readonly byte[] payload;
}
