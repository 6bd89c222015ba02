/*
 * Holds one authentication prompt; the prompt text and secrecy flag are fixed at construction,
 * while Response stays settable afterwards.
 */
using System;

namespace Rebex.Net
{
	/// <summary>
	/// Represents a single authentication prompt.
	/// </summary>
	[Serializable]
	public class SshAuthenticationRequestItem
	{
		private string _prompt;
		private string _response;
		private bool _isSecret;

		internal SshAuthenticationRequestItem(string prompt, bool isSecret)
		{
			_prompt = prompt;
			_isSecret = isSecret;
		}

		public string Prompt => _prompt;

		public string Response
		{
			get => _response;
			set => _response = value;
		}

		public bool IsSecret => _isSecret;
	}
}
