/*
 * Lets callers subscribe to an IObservable with plain delegates: Subscribe checks its arguments,
 * then hands the source an ObserverWrapper that forwards each notification to the matching
 * delegate.
 */
using System;

internal static class MyExtensions
{
	public static IDisposable Subscribe<T>(this IObservable<T> source, Action<T> onNext, Action<Exception> onError = null, Action onCompleted = null)
	{
		if (source == null)
			throw new ArgumentNullException(nameof(source));
		if (onNext == null)
			throw new ArgumentNullException(nameof(onNext));
		return source.Subscribe(new ObserverWrapper<T>(onNext, onError, onCompleted));
	}

	private class ObserverWrapper<T> : IObserver<T>
	{
		private readonly Action<T> onNext;
		private readonly Action<Exception> onError;
		private readonly Action onCompleted;

		public ObserverWrapper(Action<T> onNext, Action<Exception> onError, Action onCompleted)
		{
			this.onNext = onNext;
			this.onError = onError;
			this.onCompleted = onCompleted;
		}

		public void OnNext(T value)
		{
			onNext(value);
		}

		public void OnError(Exception error)
		{
			// A null onError or onCompleted makes that notification do nothing, so an error is
			// ignored when no handler was given.
			if (onError != null)
				onError(error);
		}

		public void OnCompleted()
		{
			if (onCompleted != null)
				onCompleted();
		}
	}
}
