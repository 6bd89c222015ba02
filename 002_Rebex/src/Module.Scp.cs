/// <summary>
/// SCP module: a shell module named SCP using the shell subsystem.
/// </summary>
[System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
[System.ComponentModel.Browsable(false)]
internal class ScpModule : ShellModule
{
	public ScpModule()
		: base("SCP", "shell", ModuleKind.Ftps)
	{ }
}
