/*
 * Sets or clears CompletedTasks.qyu and then calls pyz or pza, all under one static lock, so the
 * two updates never interleave.
 */
using System.Diagnostics;

[DebuggerStepThrough]
internal class FlagLock
{
	private static readonly object lockObject = new object();

	public static void EnableFlag()
	{
		object obj = lockObject;
		lock (obj)
		{
			CompletedTasks.qyu = true;
			CompletedTasks.pyz();
		}
	}

	public static void DisableFlag()
	{
		object obj = lockObject;
		lock (obj)
		{
			CompletedTasks.qyu = false;
			CompletedTasks.pza();
		}
	}
}
