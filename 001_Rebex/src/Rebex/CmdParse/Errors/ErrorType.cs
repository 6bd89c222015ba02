namespace Rebex.CmdParse.Errors
{
	/// <summary>
	/// Kinds of command line errors found while binding a verb.
	/// </summary>
	public enum ErrorType
	{
		MissingRequiredOption,
		MissingRequiredValue,
		MissingOptionValue,
		UnknownOption,
		UnexpectedValue,
		BadFormat,
		InvalidValue
	}
}
