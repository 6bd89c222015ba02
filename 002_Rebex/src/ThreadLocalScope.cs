/*
 * Sets a ThreadLocal value for the span of a using block and resets it to default on dispose.
 */
using System;
using System.Threading;


internal struct ThreadLocalScope<T>: IDisposable
{
	public ThreadLocalScope(T value, ThreadLocal<T> threadLocal)
	{
		this.threadLocal = threadLocal;
		threadLocal.Value = value;
	}

	void IDisposable.Dispose() => threadLocal.Value = default(T);

	private readonly ThreadLocal<T> threadLocal;
}
