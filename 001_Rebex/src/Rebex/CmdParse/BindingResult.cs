using System;
using System.Collections.Generic;
using Rebex.CmdParse.Errors;

namespace Rebex.CmdParse
{
	/// <summary>
	/// The verb type that the arguments selected and the errors found while binding them.
	/// </summary>
	public class BindingResult
	{
		public BindingResult(Type type, IList<Error> errors)
		{
			Type = type;
			Errors = errors;
		}

		public Type Type { get; }

		public IList<Error> Errors { get; }
	}
}
