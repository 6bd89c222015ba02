/// <summary>
/// Receives the progress of a long copy, in bytes processed.
/// </summary>
internal interface ItemCallback<T>
{
	void ReportProgress(T args, long bytes);
}
