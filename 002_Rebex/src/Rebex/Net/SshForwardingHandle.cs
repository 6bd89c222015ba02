/*
 * Describes one forwarding endpoint by address and port, with a caller-owned Tag. It buffers
 * ForwardedConnection items in a queue guarded by a lock on the queue itself.
 */
using System.Collections.Generic;

namespace Rebex.Net
{
	/// <summary>
	/// Represents a forwarding handle.
	/// </summary>
	public class SshForwardingHandle
	{
		private string address;
		private int port;
		private object tag;
		private Queue<ForwardedConnection> _queue;

		public string Address
		{
			get => address;
			internal set => address = value;
		}

		public int Port
		{
			get => port;
			internal set => port = value;
		}

		public object Tag
		{
			get => tag;
			set => tag = value;
		}

		internal SshForwardingHandle()
		{
			_queue = new Queue<ForwardedConnection>();
		}

		internal void EnqueueItem(ForwardedConnection item)
		{
			lock (_queue)
			{
				_queue.Enqueue(item);
			}
		}

		internal ForwardedConnection DequeueItem()
		{
			lock (_queue)
			{
				// An empty queue returns null instead of letting Dequeue throw.
				if (_queue.Count == 0)
					return null;
				return _queue.Dequeue();
			}
		}
	}
}
