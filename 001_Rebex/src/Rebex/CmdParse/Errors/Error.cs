namespace Rebex.CmdParse.Errors
{
	/// <summary>
	/// One command line error; <see cref="ToString"/> gives the text shown to the user.
	/// </summary>
	public class Error
	{
		public Error(ErrorType type, string name, string message)
		{
			Type = type;
			Name = name;
			Message = message;
		}

		public ErrorType Type { get; }

		/// <summary>
		/// The option, value or token the error is about.
		/// </summary>
		public string Name { get; }

		public string Message { get; }

		public override string ToString() => Message;
	}
}
