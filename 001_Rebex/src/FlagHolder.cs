/// <summary>
/// Holds a single boolean switch that starts out disabled.
/// </summary>
internal class FlagHolder
{
	public FlagHolder()
	{
		this.Enabled = false;
	}
	public bool Enabled
	{
		get
		{
			return this.enabled;
		}
		set
		{
			this.enabled = value;
		}
	}
	private bool enabled;
}
