/*
 * Turns a callback-style asynchronous operation into a Task. AsyncState2 holds the archive, the
 * current Step, an optional Transform and a TaskCompletionSource. HandleAsyncCompletion ends the
 * operation through EndOperation, then completes the task with a result, a cancellation or an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rebex.IO.Compression;

internal partial class ZipArchive : IDisposable, IEnumerable<ZipItem>, System.Collections.IEnumerable
{
	private enum AsyncOperation
	{
		Step0,
		Step1,
		Step2,
		Step3,
		Step4,
		Step5,
		Step6,
		Step7,
		Step8,
		Step9,
		Step10,
	}

	private delegate TResult AsyncOperationHandler<out TResult, T>(T arg);

	#region Synchronous and asynchronous task processing

	private sealed class AsyncState2<TResult, T>
	{
		#region Client fields

		public ZipArchive Archive;
		public AsyncOperation Step;
		/// <summary>
		/// When null, the raw result is cast to TResult; a result of the wrong type makes that cast
		/// throw, and the catch below faults the task.
		/// </summary>
		public AsyncOperationHandler<TResult, T> Transform;

		public TaskCompletionSource<TResult> Completion;

		public bool ObserveException;

		#endregion
		internal void HandleAsyncCompletion(IAsyncResult result)
		{
			try
			{
				Exception e;
				// Errors can come back in e or be thrown; both paths turn an
				// OperationCanceledException into cancellation and anything else into a faulted
				// task.
				object syncResult = EndOperation(result, Archive, null, out e, new Enum[] { Step });

				if (e != null)
				{
					if (e is OperationCanceledException)
						Completion.TrySetCanceled();
					else
						Completion.TrySetException(e);
				}
				else
					Completion.TrySetResult(Transform != null ? Transform((T)syncResult) : (TResult)syncResult);
			}
			catch (OperationCanceledException)
			{
				Completion.TrySetCanceled();
			}
			catch (Exception ex)
			{
				Completion.TrySetException(ex);
			}

			// when ObserveException is set, the Task Exception is read so that
			// the Task is treated as "observed".
			if (ObserveException)
				_ = Completion.Task.Exception;
		}
	}
	#endregion

}
