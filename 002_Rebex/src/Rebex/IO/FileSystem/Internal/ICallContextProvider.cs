using System;

namespace Rebex.IO.FileSystem.Internal
{
	internal interface ICallContextProvider : IDisposable
	{
		/// <summary>
		/// Reads are typed through T, while writes take any object.
		/// </summary>
		T GetContextValue<T>(string key);

		void SetContextValue(string key, object value);
	}
}
