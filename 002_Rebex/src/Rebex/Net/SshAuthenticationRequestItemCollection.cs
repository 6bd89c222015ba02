/*
 * Builds a read-only list of authentication prompts from parallel prompt and echo arrays, and
 * returns the answers as a string array in the same order.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Rebex.Net
{
	/// <summary>
	/// Represents a collection of authentication prompts.
	/// </summary>
	[Serializable]
	public class SshAuthenticationRequestItemCollection : ReadOnlyCollection<SshAuthenticationRequestItem>
	{
		internal SshAuthenticationRequestItemCollection()
			: base(new List<SshAuthenticationRequestItem>())
		{
		}

		internal SshAuthenticationRequestItemCollection(string[] prompt, bool[] echo)
			: this()
		{
			if (prompt == null)
				throw new ArgumentNullException("prompt", "Collection cannot be null.");
			if (echo == null)
				throw new ArgumentNullException("echo", "Collection cannot be null.");
			if (prompt.Length != echo.Length)
				throw new ArgumentException("Prompt and echo arrays must be of same size.");

			for (int i = 0; i < prompt.Length; i++)
				AddItem(new SshAuthenticationRequestItem(prompt[i], !echo[i]));
		}

		/// <summary>
		/// Adds through the wrapped Items list, which the read-only public surface does not expose.
		/// </summary>
		internal void AddItem(SshAuthenticationRequestItem item) => Items.Add(item);

		internal string[] GetResponses()
		{
			string[] responses = new string[Count];
			for (int i = 0; i < Count; i++)
				responses[i] = base[i].Response ?? string.Empty;
			return responses;
		}
	}
}
