using System.IO;

/// <summary>
/// Base of streams that have work to do when they are closed: the first Close or Dispose runs
/// OnClose (only on an explicit close) and then ReleaseResources; later calls do nothing.
/// </summary>
internal abstract class OutputStreamBase : Stream
{
	private bool closed;

	/// <summary>
	/// Runs once, on the first explicit Close or Dispose.
	/// </summary>
	protected virtual void OnClose()
	{
	}

	/// <summary>
	/// Runs once, after OnClose, also when the stream is finalized.
	/// </summary>
	protected virtual void ReleaseResources()
	{
	}

	protected override void Dispose(bool disposing)
	{
		try
		{
			if (!this.closed)
			{
				this.closed = true;
				if (disposing)
					OnClose();
				ReleaseResources();
			}
		}
		finally
		{
			base.Dispose(disposing);
		}
	}
}
