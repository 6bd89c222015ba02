/// <summary>
/// Sets or clears CompletedTasks.tmd, then calls fhl or fhm, under one lock so the two toggles here
/// never interleave.
/// </summary>
internal class FlagGuard
{
	private static readonly object syncRoot = new object();

	public static void EnableFlag()
	{
		lock (syncRoot)
		{
			CompletedTasks.tmd = true;
			CompletedTasks.fhl();
		}
	}

	public static void DisableFlag()
	{
		lock (syncRoot)
		{
			CompletedTasks.tmd = false;
			CompletedTasks.fhm();
		}
	}
}
