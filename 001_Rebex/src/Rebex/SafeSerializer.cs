using System;
using System.Collections.Generic;

namespace Rebex
{
	/// <summary>
	/// Named values of an object's saved state: AddValue stores a value under its name, GetValue gives it back
	/// as the type asked for.
	/// </summary>
	internal class SafeSerializer
	{
		private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

		public void AddValue(string name, object value)
		{
			_values[name] = value;
		}

		public object GetValue(string name, Type type)
		{
			object value;
			if (!_values.TryGetValue(name, out value))
				throw new KeyNotFoundException("No value named '" + name + "'.");
			if (value != null && !type.IsInstanceOfType(value))
				throw new InvalidCastException("Value '" + name + "' is not of type " + type + ".");
			return value;
		}
	}
}
