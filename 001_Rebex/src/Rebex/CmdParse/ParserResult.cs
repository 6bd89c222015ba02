namespace Rebex.CmdParse
{
	/// <summary>
	/// Result of <see cref="Parser.Parse"/>: <see cref="Parsed"/> or <see cref="NotParsed"/>.
	/// <see cref="Instance"/> is null when no verb was selected; otherwise it holds the verb options
	/// bound as far as the arguments allowed (so a <c>--help</c> is seen even when binding failed).
	/// </summary>
	public abstract class ParserResult
	{
		protected ParserResult(object instance, BindingResult bindingResult)
		{
			Instance = instance;
			BindingResult = bindingResult;
		}

		public object Instance { get; }

		public BindingResult BindingResult { get; }
	}
}
