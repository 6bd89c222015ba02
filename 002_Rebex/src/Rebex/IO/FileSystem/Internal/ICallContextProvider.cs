/*
 * Declares a disposable key-value store with typed reads and untyped writes.
 */
using System;

namespace Rebex.IO.FileSystem.Internal
{
	internal interface ICallContextProvider : IDisposable
	{
		T GetValue<T>(string key);

		void SetValue(string key, object value);
	}
}
