/*
 * Describes a tunneling request (host, port, session and channel) for handlers that decide through
 * Handled whether it may proceed.
 */
using System;

class TunnelEventArgs : EventArgs
{
	string host;
	int port;
	SessionContext session;
	VirtualRootLocation channel;
	bool handled;

	public string Host { get => host; private set => host = value; }
	public int Port { get => port; private set => port = value; }
	public SessionContext Session { get => session; private set => session = value; }
	public VirtualRootLocation Channel { get => channel; private set => channel = value; }
	public bool Handled { get => handled; set => handled = value; }

	internal TunnelEventArgs(ServerUser user, SessionContext session, string host, int port)
	{
		// The user becomes Channel only if it is a VirtualRootLocation; otherwise Channel is null.
		this.Channel = (object)user as VirtualRootLocation;
		this.Port = port;
		this.Host = host;
		this.Session = session;
		// Requests are allowed by default; a handler must set Handled to false to refuse one.
		this.Handled = true;
	}
}
