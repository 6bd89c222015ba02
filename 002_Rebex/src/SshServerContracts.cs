/*
 * Declares the contracts of an SSH server. AuthenticatorFactory supplies the algorithm catalog and
 * creates an IAuthenticator per session from the transport, the remote endpoint, and the service
 * and user names. The authenticator offers password, public key and interactive authentication
 * calls. SessionTransport starts and stops a session and exposes its channels as PacketHandler
 * objects. Enums name states, disconnect codes, modules, authentication methods and file
 * operations.
 */
using System;
using System.ComponentModel;
using System.Net;
using Rebex;
using Rebex.Net;
using Rebex.Security.Cryptography;

/// <summary>
/// Flag48 is 16 | 32 and Flag768 is 256 | 512, but neither 32 nor 512 has a name of its own.
/// </summary>
[Flags]
internal enum SecurityFlags : int
{
	Flag1 = 1,
	Flag2 = 2,
	Flag16 = 16,
	Flag48 = 48,
	Flag256 = 256,
	Flag768 = 768,
}

internal enum EndpointRole : int
{
	Client = 0,
	Server = 1,
}

/// <summary>
/// Six states numbered 0 to 5, so a default SessionState is State0.
/// </summary>
internal enum SessionState : int
{
	State0 = 0,
	State1 = 1,
	State2 = 2,
	State3 = 3,
	State4 = 4,
	State5 = 5,
}

internal interface ICredentialSource
{
	string UserName { get; }

	string GetPassword();

	SshPrivateKey GetPrivateKey();
}

internal interface SessionTransport : IDisposable
{
	int Id { get; }

	object State { get; set; }

	object Owner { get; }

	string Name { get; }

	EndPoint RemoteEndPoint { get; }

	ILogWriter Log { get; set; }

	PacketHandler[] GetChannels();

	void Start();

	void Stop();

	event EventHandler<ValueEventArgs<Exception>> Error;

	SessionState Status { get; }

	DateTime Created { get; }
}

internal interface ChannelSession
{
	bool CanRead { get; }

	int CanWrite { get; }

	int Transfer(byte[] buffer, int offset, int count);

	/// <summary>
	/// This overload adds a channel number; the other Transfer takes only the buffer, offset and
	/// count.
	/// </summary>
	int Transfer(int channel, byte[] buffer, int offset, int count);

	void Flush();

	/// <summary>
	/// Takes a nullable exit code, so null is a valid argument distinct from 0.
	/// </summary>
	void Close(int? exitCode);

	void Reset();

	string Label { get; }
}

internal interface PacketHandler : ChannelSession
{
	string Name { get; }

	DateTime Modified { get; }

	long Size { get; }

	long Offset { get; }

	ChannelResult Attributes { get; }
}

internal interface ChannelResult
{
	string Path { get; }

	int Position { get; }

	void WriteText(string text, int offset, int count);

	void WriteFrom(ChannelSession session, string name);

	void Commit();

	void WriteBytes(byte[] buffer, int offset, int count);

	void Rollback();

	void Close();
}

internal interface AuthResult
{
	object Create();

	ChannelResult Open(string path, string mode, out string error);

	bool Process(string path, int flags, Action<ChannelResult> action);
}

internal interface IInteractiveAuth
{
	/// <summary>
	/// Returns the name, instruction, prompts and echo flags through out parameters, with prompts
	/// and echo given as separate arrays.
	/// </summary>
	void ReadEntries(out string name, out string instruction, out string[] prompts, out bool[] echo);

	AuthenticationRequirement OpenEntry();

	bool Filter(string[] responses);

	void Reset();
}

internal interface IHostKeySigner
{
	byte[] GetPublicBytes();

	byte[] Sign(byte[] data);
}

internal interface IServerAlgorithms
{
	string[] GetCiphers();

	HashProvider GetCipher(string name);

	/// <summary>
	/// Follows the Try pattern: it returns bool and hands back the parameters for a key size
	/// through an out parameter.
	/// </summary>
	bool TryGetParameters(int keySize, out DiffieHellmanParameters parameters);

	int[] GetKeySizes();

	string[] GetHashes();

	IHostKeySigner GetKey(string name);

	string[] GetKeyExchanges();

	Cipher GetHash(string name, bool encrypt);

	string[] GetCompressions(string name);

	AlgorithmName GetMac(string name);

	string[] GetMacs();

	int? GetBlockSize(string name);
}

internal interface AuthenticatorFactory
{
	IServerAlgorithms GetCatalog();

	IAuthenticator CreateSession(SessionTransport transport, EndPoint remoteEndPoint, string serviceName, string userName);
}

internal interface IAuthenticator
{
	bool IsAuthenticated();

	bool Verify(SshPublicKey key);

	AuthResult GetAuthenticator();

	AuthenticationRequirement GetAuthenticator(SshPublicKey key);

	AuthenticationRequirement GetAuthenticator(string password);

	IInteractiveAuth GetDirectory();

	bool Authenticate(string userName, string password);

	string[] GetMethods();
}

internal enum DisconnectReason : int
{
	Code1 = 1,
	Code2 = 2,
	Code3 = 3,
	Code4 = 4,
	Code5 = 5,
	Code6 = 6,
	Code7 = 7,
	Code8 = 8,
	Code9 = 9,
	Code10 = 10,
	Code11 = 11,
	Code12 = 12,
	Code13 = 13,
	Code14 = 14,
	Code15 = 15,
}

/// <summary>
/// All is 7 = Flag1 | PublicKey | Flag4, and None is 0, the empty set.
/// </summary>
[Flags]
public enum AuthMethods2 : int
{
	None = 0,
	Flag1 = 1,
	PublicKey = 2,
	Flag4 = 4,
	All = 7,
}

internal enum ModuleKind : int
{
	Ftp = 1,
	/// <summary>
	/// Ftps is hidden from editors and designers but keeps its value 2.
	/// </summary>
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Browsable(false)]
	Ftps = 2,
	Sftp = 3,
	Scp = 4,
}

internal enum AuthMethod2 : int
{
	Password = 0,
	Mode1 = 1,
	Mode2 = 2,
}

internal enum StatusCode3 : int
{
	Code0 = 0,
	Code1 = 1,
	Code2 = 2,
	Code3 = 3,
	Code4 = 4,
	Code5 = 5,
}

/// <summary>
/// Backed by long. All is 2047, the low eleven bits, though only five of those bits have names.
/// </summary>
[Flags]
internal enum ChannelFlags2 : long
{
	Read = 1L,
	Write = 2L,
	Create = 4L,
	Append = 8L,
	Delete = 16L,
	All = 2047L,
}

internal enum FileOperation : int
{
	Action1 = 1,
	Action2 = 2,
	Action3 = 3,
	Action4 = 4,
	Action5 = 5,
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("CopyFile action is no longer used. It is now reported as two respective OpenFile actions.", false)]
	[Browsable(false)]
	Action6 = 6,
	[EditorBrowsable(EditorBrowsableState.Never)]
	[Obsolete("Rename action is no longer used. File rename/move action is reported as OpenFile/DeleteFile actions, Directory rename/move is reported as CreateDirectory/DeleteDirectory actions.", false)]
	[Browsable(false)]
	Action7 = 7,
	Action8 = 8,
	Action9 = 9,
}
