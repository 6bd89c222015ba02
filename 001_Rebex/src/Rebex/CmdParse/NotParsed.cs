namespace Rebex.CmdParse
{
	/// <summary>
	/// No verb was selected, or binding its arguments gave errors (<see cref="BindingResult"/>).
	/// </summary>
	public sealed class NotParsed : ParserResult
	{
		public NotParsed(object instance, BindingResult bindingResult)
			: base(instance, bindingResult)
		{
		}
	}
}
