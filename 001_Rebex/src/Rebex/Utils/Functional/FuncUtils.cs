using System;

namespace Rebex.Utils.Functional
{
	/// <summary>
	/// Helpers over delegates.
	/// </summary>
	internal static partial class FuncUtils
	{
		/// <summary>
		/// Runs the function on the first call only and returns that result on every call after.
		/// </summary>
		public static Func<T> Memoize<T>(Func<T> func)
		{
			if (func == null) throw new ArgumentNullException(nameof(func));
			var lazy = new Lazy<T>(func);
			return () => lazy.Value;
		}
	}
}
