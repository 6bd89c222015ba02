namespace Rebex.CmdParse
{
	/// <summary>
	/// A verb was selected and all its arguments bound without error.
	/// </summary>
	public sealed class Parsed : ParserResult
	{
		public Parsed(object instance, BindingResult bindingResult)
			: base(instance, bindingResult)
		{
		}
	}
}
