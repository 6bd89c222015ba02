/*
 * Models the SSH-2 user-authentication messages: requests for the none, password, publickey,
 * keyboard-interactive and gssapi-keyex methods, the failure, success and banner replies,
 * public-key acceptance, and the keyboard-interactive prompt and response exchange. Each packet is
 * either parsed from a BigEndianWriter in a constructor or built from values. WritePayload writes
 * fields in the order the parsing constructor reads them. Any exception while parsing is rethrown
 * as a protocol-error SshException with the original as the inner exception. PasswordInfoResponse
 * reuses the keyboard-interactive response layout to send exactly one password.
 */
using System;
using System.Collections.Generic;
using Rebex.Net.Protocols.Ssh.Packets;

#region Packets

/// <summary>
/// SSH-2 authentication request packet.
/// </summary>
internal class UserAuthRequest : SshPacket
{
	private string userName;
	private string service;
	private string methodName;
	private string password;
	private string newPassword;
	private string[] submethods;
	private string keyAlgorithm;
	private byte[] key;
	private byte[] signature;
	private byte[] gssData;

	/// <summary>
	/// User name and service come first for every method; the method name is written inside each
	/// case because any unlisted method falls through to "none".
	/// </summary>
	protected override void WritePayload(BigEndianWriter packer)
	{
		packer.WriteString(userName);
		packer.WriteString(service);

		switch (methodName)
		{
			case "password":
				packer.WriteString(methodName);
				// The flag precedes the password and is true exactly when a new password is set;
				// the parser reads it first to decide whether a second string follows.
				packer.WriteBool(newPassword != null);
				packer.WriteString(password);
				if (newPassword != null)
				{
					packer.WriteString(newPassword);
				}
				break;

			case "publickey":
				packer.WriteString(methodName);
				// With no signature the flag is false and only the algorithm and key are sent; the
				// parser reads a signature only when this flag is true.
				packer.WriteBool(signature != null);
				packer.WriteString(keyAlgorithm);
				packer.WriteBinaryString(key);
				if (signature != null)
				{
					packer.WriteBinaryString(signature);
				}
				break;

			case "keyboard-interactive":
				packer.WriteString(methodName);
				// An empty language tag precedes the submethods list.
				packer.WriteString("");
				packer.WriteStringList(submethods);
				break;

			case "gssapi-keyex":
				packer.WriteString(methodName);
				packer.WriteBinaryString(gssData);
				break;

			// Any other method name, including "none", is sent as "none" with no method-specific
			// fields.
			default:
				packer.WriteString("none");
				break;
		}
	}

	/// <summary>
	/// A "none" request carries no credentials.
	/// </summary>
	public UserAuthRequest(string userName, string service)
		: base(SshPacketType.SSH_MSG_USERAUTH_REQUEST)
	{
		this.userName = userName;
		this.service = service;
		this.methodName = "none";
	}

	public UserAuthRequest(string userName, string service, string password)
		: base(SshPacketType.SSH_MSG_USERAUTH_REQUEST)
	{
		this.userName = userName;
		this.service = service;
		this.methodName = "password";
		this.password = password;
	}

	// Generalized Security Services Application Programming Interface Key Exchange
	public UserAuthRequest(string userName, string service, byte[] gssData)
		: base(SshPacketType.SSH_MSG_USERAUTH_REQUEST)
	{
		this.userName = userName;
		this.service = service;
		this.methodName = "gssapi-keyex";
		this.gssData = gssData;
	}

	public UserAuthRequest(string userName, string service, string[] submethods)
		: base(SshPacketType.SSH_MSG_USERAUTH_REQUEST)
	{
		this.userName = userName;
		this.service = service;
		this.methodName = "keyboard-interactive";
		this.submethods = submethods;
	}

	/// <summary>
	/// Passing a null signature produces the unsigned form, where only the algorithm and key are
	/// written.
	/// </summary>
	public UserAuthRequest(string userName, string service, string keyAlgorithm, byte[] key, byte[] signature)
		: base(SshPacketType.SSH_MSG_USERAUTH_REQUEST)
	{
		this.userName = userName;
		this.service = service;
		this.methodName = "publickey";
		this.keyAlgorithm = keyAlgorithm;
		this.key = key;
		this.signature = signature;
	}


	/// <summary>
	/// A keyboard-interactive or unrecognized method reads nothing past the method name, leaving
	/// every method-specific field null.
	/// </summary>
	public UserAuthRequest(BigEndianWriter data)
		: base(SshPacketType.SSH_MSG_USERAUTH_REQUEST)
	{
		try
		{
			userName = data.ReadString();
			service = data.ReadString();
			methodName = data.ReadString();

			switch (methodName)
			{
				case "none":
					break;

				case "password":
					bool hasChangeRequest = data.ReadBool();
					password = data.ReadString();
					if (hasChangeRequest)
					{
						newPassword = data.ReadString();
					}
					break;

				case "publickey":
					bool hasSignature = data.ReadBool();
					keyAlgorithm = data.ReadString();
					key = data.ReadBinaryString();
					if (hasSignature)
					{
						signature = data.ReadBinaryString();
					}
					break;

				case "gssapi-keyex":
					gssData = data.ReadBinaryString();
					break;
			}
		}
		catch (Exception e)
		{
			// Failures at any read step, such as running out of data, end up here.
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
		}
	}

	/// <summary>
	/// User name part of the request.
	/// </summary>
	public string UserName
	{
		get
		{
			return userName;
		}
	}

	/// <summary>
	/// SSH service the user wants to connect to.
	/// </summary>
	public string ServiceName
	{
		get
		{
			return service;
		}
	}

	/// <summary>
	/// Name of authentication method.
	/// </summary>
	public string MethodName
	{
		get
		{
			return methodName;
		}
	}

	/// <summary>
	/// Current password.
	/// </summary>
	public string Password
	{
		get
		{
			return password;
		}
	}

	/// <summary>
	/// Requested new password.
	/// </summary>
	public string NewPassword
	{
		get
		{
			return newPassword;
		}
	}

	/// <summary>
	/// Algorithm name of the public key.
	/// </summary>
	public string PublicKeyAlgorithm
	{
		get
		{
			return keyAlgorithm;
		}
	}

	/// <summary>
	/// Public key corresponding to the authentication key.
	/// </summary>
	public byte[] PublicKey
	{
		get
		{
			return key;
		}
	}

	/// <summary>
	/// Signature of the connection attempt.
	/// </summary>
	public byte[] Signature
	{
		get
		{
			return signature;
		}
	}

	/// <summary>
	/// GSS-API key exchange token.
	/// </summary>
	public byte[] GssToken
	{
		get
		{
			return gssData;
		}
	}
}

/// <summary>
/// SSH-2 authentication failure packet.
/// </summary>
internal class UserAuthFailure : SshPacket
{
	/// <summary>
	/// Method names the peer may still use; set to an empty array when none are given.
	/// </summary>
	private string[] authenticationLeft;
	private bool isPartialSuccess;


	protected override void WritePayload(BigEndianWriter packer)
	{
		packer.WriteStringList(authenticationLeft);
		packer.WriteBool(isPartialSuccess);
	}

	public UserAuthFailure(BigEndianWriter data)
		: base(SshPacketType.SSH_MSG_USERAUTH_FAILURE)
	{
		try
		{
			authenticationLeft = data.ReadStringList();
			isPartialSuccess = data.ReadBool();
		}
		catch (Exception e)
		{
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
		}
	}

	public UserAuthFailure(bool isPartialSuccess, params string[] authenticationLeft)
		: base(SshPacketType.SSH_MSG_USERAUTH_FAILURE)
	{
		// An explicit null becomes an empty array, so WritePayload writes a zero-length list.
		if (authenticationLeft == null)
		{
			this.authenticationLeft = new string[0];
		}
		else
		{
			this.authenticationLeft = authenticationLeft;
		}
		this.isPartialSuccess = isPartialSuccess;
	}

	/// <summary>
	/// Remaining authentication methods.
	/// </summary>
	public string[] AuthMethods
	{
		get
		{
			return authenticationLeft;
		}
	}

	/// <summary>
	/// Authentication was partially successful, more steps are required.
	/// </summary>
	public bool PartialSuccess
	{
		get
		{
			return isPartialSuccess;
		}
	}
}


/// <summary>
/// SSH-2 authentication success packet.
/// </summary>
internal class UserAuthSuccess : SshPacket
{
	protected override void WritePayload(BigEndianWriter packer)
	{
	}

	public UserAuthSuccess()
		: base(SshPacketType.SSH_MSG_USERAUTH_SUCCESS)
	{
	}
}


/// <summary>
/// SSH-2 authentication banner packet.
/// </summary>
internal class UserAuthBanner : SshPacket
{
	private string message;


	protected override void WritePayload(BigEndianWriter packer)
	{
		packer.WriteString(message);
		// The language tag is always written empty.
		packer.WriteString(""); // language
	}

	public UserAuthBanner(BigEndianWriter data)
		: base(SshPacketType.SSH_MSG_USERAUTH_BANNER)
	{
		try
		{
			message = data.ReadString();
			// The language tag is read only to consume it and is discarded.
			data.ReadString();
		}
		catch (Exception e)
		{
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
		}
	}

	public UserAuthBanner(string message)
		: base(SshPacketType.SSH_MSG_USERAUTH_BANNER)
	{
		this.message = message;
	}

	/// <summary>
	/// Banner message to user.
	/// </summary>
	public string Banner
	{
		get
		{
			return message;
		}
	}
}


/// <summary>
/// "Public key is acceptable for authentication" - SSH-2 packet.
/// </summary>
internal class UserAuthPkOk : SshPacket
{
	private string key_type;
	private byte[] key;

	/// <summary>
	/// Key algorithm name, then the key blob as a binary string.
	/// </summary>
	protected override void WritePayload(BigEndianWriter packer)
	{
		packer.WriteString(key_type);
		packer.WriteBinaryString(key);
	}


	public UserAuthPkOk(BigEndianWriter data)
		: base(SshPacketType.SSH_MSG_USERAUTH_PK_OK)
	{
		try
		{
			key_type = data.ReadString();
			key = data.ReadBinaryString();
		}
		catch (Exception e)
		{
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
		}
	}

	public UserAuthPkOk(string key_type, byte[] key)
		: base(SshPacketType.SSH_MSG_USERAUTH_PK_OK)
	{
		this.key_type = key_type;
		this.key = key;
	}
}


/// <summary>
/// "Keyboard-interactive" informational request - SSH-2 packet.
/// </summary>
internal class KeyboardInteractiveInfoRequest : SshPacket
{
	private string method;
	private string message;
	private string lang;
	private string[] prompts;
	private bool[] echos;

	protected override void WritePayload(BigEndianWriter packer)
	{
		int i;
		string prompt;

		packer.WriteString(method);
		packer.WriteString(message);
		packer.WriteString(""); // lang
		// The prompt count is followed by prompt/echo pairs, indexed together, so echos must be at
		// least as long as prompts; the value constructor enforces equal lengths.
		packer.WriteUInt32((uint)prompts.Length);
		for (i = 0; i < prompts.Length; i++)
		{
			prompt = prompts[i];
			// A null prompt is sent as an empty string.
			if (prompt == null) prompt = "";
			packer.WriteString(prompt);
			packer.WriteBool(echos[i]);
		}
	}


	public KeyboardInteractiveInfoRequest(BigEndianWriter data)
		: base(SshPacketType.SSH_MSG_USERAUTH_PK_OK)
	{
		int count, i;

		try
		{
			method = data.ReadString();
			message = data.ReadString();
			// The parsed language is stored, but WritePayload always writes an empty one.
			lang = data.ReadString();

			// The count is read as a signed value; a negative one is rejected, and that
			// SshException is itself caught below and rewrapped as a parse error.
			count = (int)data.ReadInt32();
			if (count < 0)
				throw new SshException(false, DisconnectReason.ProtocolError, "Invalid number of prompts.");

			// grow the lists while reading so the element count is backed by actual packet data
			List<string> promptList = new List<string>();
			List<bool> echoList = new List<bool>();
			// Each iteration reads a prompt and then its echo flag, matching the interleaving
			// WritePayload uses.
			for (i = 0; i < count; i++)
			{
				promptList.Add(data.ReadString());
				echoList.Add(data.ReadBool());
			}
			prompts = promptList.ToArray();
			echos = echoList.ToArray();
		}
		catch (Exception e)
		{
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
		}

	}

	public KeyboardInteractiveInfoRequest(string method, string message, string[] prompts, bool[] echos)
		: base(SshPacketType.SSH_MSG_USERAUTH_PK_OK)
	{
		this.method = method;
		this.message = message;
		this.lang = "";
		this.prompts = prompts;
		this.echos = echos;

		// Lengths are checked after the fields are assigned; for example, three prompts with two
		// echo flags throw an InternalError.
		if (prompts.Length != echos.Length)
			throw new SshException(false, DisconnectReason.InternalError, "Number of prompts and echos mismatch.");
	}

	/// <summary>
	/// Request name.
	/// </summary>
	public string Name
	{
		get
		{
			return method;
		}
	}

	/// <summary>
	/// Instruction for the user.
	/// </summary>
	public string Instruction
	{
		get
		{
			return message;
		}
	}

	/// <summary>
	/// Prompts to be asked.
	/// </summary>
	public string[] Prompts
	{
		get
		{
			return prompts;
		}
	}

	/// <summary>
	/// Array of echo flags for each of the prompts.
	/// </summary>
	public bool[] Echoes
	{
		get
		{
			return echos;
		}
	}
}


/// <summary>
/// Response to "keyboard-interactive" informational request.
/// </summary>
internal class KeyboardInteractiveInfoResponse : SshPacket
{
	private string[] responses;

	protected override void WritePayload(BigEndianWriter packer)
	{
		int i;
		// The response count is followed by each response string in order.
		packer.WriteUInt32((uint)responses.Length);
		for (i = 0; i < responses.Length; i++)
		{
			packer.WriteString(responses[i]);
		}
	}

	/// <summary>
	/// For subclasses that supply their own WritePayload; responses stays null.
	/// </summary>
	protected KeyboardInteractiveInfoResponse()
		: base(SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE)
	{
	}

	public KeyboardInteractiveInfoResponse(BigEndianWriter data)
		: base(SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE)
	{
		int count, i;

		try
		{
			// As with prompts, a negative count is rejected and then rewrapped by the catch below.
			count = (int)data.ReadInt32();
			if (count < 0)
				throw new SshException(false, DisconnectReason.ProtocolError, "Invalid number of responses.");

			// grow the list while reading so the element count is backed by actual packet data
			List<string> responseList = new List<string>();
			for (i = 0; i < count; i++)
			{
				responseList.Add(data.ReadString());
			}
			responses = responseList.ToArray();
		}
		catch (Exception e)
		{
			throw new SshException(false, DisconnectReason.ProtocolError, "Error while parsing packet.", e);
		}
	}

	public KeyboardInteractiveInfoResponse(params string[] responses)
		: base(SshPacketType.SSH_MSG_USERAUTH_INFO_RESPONSE)
	{
		this.responses = responses;
	}

	/// <summary>
	/// Responses to the prompts.
	/// </summary>
	public string[] Responses
	{
		get
		{
			return responses;
		}
	}
}

/// <summary>
/// Response to "keyboard-interactive" informational request carrying a single password.
/// </summary>
internal class PasswordInfoResponse : KeyboardInteractiveInfoResponse
{
	private string password;

	protected override void WritePayload(BigEndianWriter packer)
	{
		// Always one response: the count 1 followed by the password, the same bytes the base class
		// writes for a single-element responses array such as {"pw"}.
		packer.WriteUInt32((uint)1);
		packer.WriteString(password);
	}

	/// <summary>
	/// Constructs a packet.
	/// </summary>
	public PasswordInfoResponse(string password)
	{
		// Only the password is stored; the base responses field is left unset.
		this.password = password;
	}
}
#endregion
