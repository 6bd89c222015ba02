namespace Rebex.SftpServer.AdminWeb
{
	/// <summary>
	/// Body of an answer that reports an error instead of the requested data.
	/// </summary>
	public class ErrorResponse<T>
	{
		public ErrorResponse(T error)
		{
			Error = error;
		}

		public T Error { get; }
	}
}
