/*
 * Builds and unpacks SSH binary packets for a connection. CipherTransform2 takes an outgoing
 * payload through CompressPacket, WritePacketFraming, FinishPacket and then in-place encryption,
 * so one output buffer ends up holding the encrypted packet followed by its MAC.
 * DecompressionTransformBase gives receiving subclasses the inverse payload step. Every transform
 * starts its sequence counter from the previous protocol message. A compression-capable transform
 * also inherits whether (de)compression was already switched on, and MarkFinished switches it on.
 * SshMessages supplies the error texts, some of which are composite format strings filled in with
 * StringFormatter.Format.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.ConstrainedExecution;
using System.Security.Cryptography;
using System.Threading;
using Rebex.Net;
using Rebex.Security.Cryptography;

/// <summary>
/// Text-only holder of message strings; entries with {0} or {1} placeholders must be passed through
/// a formatter with that many arguments.
/// </summary>
internal class SshMessages
{
	public const string UnexpectedPacket = "Unexpected packet {0}.";
	public const string UnsupportedPacket = "Unsupported packet {0}.";
	public const string WindowOverflow = "Window overflow.";
	public const string ChannelOpenFailed = "Cannot open channel; {0}. {1}.";
	public const string SessionChannelOnly = "This method can only open session channels.";
	public const string ChannelClosed = "The channel has been closed.";
	public const string RequestFailed = "The request has failed.";
	public const string NamedRequestFailed = "The '{0}' request has failed.";
	public const string ChannelNotConnected = "The channel is not connected.";
	public const string PortAlreadyForwarded = "The specified port is already forwarder.";
	public const string ForwardingHandleInvalid = "The specified forwarding handle is no longer valid.";
	public const string PortForwardingStartFailed = "Unable to start port forwarding.";
	public const string PortForwardingStopFailed = "Unable to stop port forwarding.";
	public const string ParametersInUse = "Cannot change parameters that are being used for a session.";
	public const string ServerClosedConnection = "The connection was closed by the server.";
	public const string ConnectionAborted = "The connection was aborted.";
	public const string ConnectionLost = "The connection was lost.";
	public const string ConnectionFailed = "The SSH connection failed.";
	public const string MissingReadState = "Missing read state.";
	public const string InvalidSessionState = "Cannot perform requested operation in current session state.";
	public const string NonExistentChannel = "Packet for non-existent channel received.";
	public const string ServiceNotImplemented = "Requested service is not implemented.";
	public const string UnexpectedMessage = "Unexpected {0} message received.";
	public const string DuplicateNewKeys = "Duplicate SSH_MSG_NEWKEYS received.";
	public const string SessionAlreadyConnected = "The session has already been connected.";
	public const string UnsupportedProtocolVersion = "Unsupported protocol version.";
	public const string WelcomeTooLong = "Welcome message is too long.";
	public const string NoCommonAlgorithm = "The client and the server have no common {0} algorithm.";
	public const string NegotiationFailed = "Negotiation failed.";
	public const string ServerKeyRejected = "The server key was rejected by the client.";
	public const string AlreadyAuthenticated = "Already authenticated.";
	public const string AuthenticationInProgress = "Authentication is already in progress.";
	public const string PasswordChangeRequired = "The user must change the password first.";
	public const string NoSupportedAuthMethod = "No suitable authentication method is supported. Supported methods: '{0}'.";
	public const string InteractiveAuthRejected = "Interactive authentication announced but rejected.";
	public const string PartialAuthentication = "Authentication was partially successful, but server requires additional authentication with: '{0}'.";
	public const string AuthenticationPromptUnanswerable = "Authentication prompt '{0}' (pass {1}) cannot be answered programmatically. Use AuthenticationRequest event instead.";
	public const string InteractiveHandlerMissing = "Interactive authentication cannot continue due to missing request handler.";
	public const string AuthenticationCanceled = "Authentication canceled.";
	public const string AuthenticationRejected = "Authentication attempt rejected by the server.";
	public const string KeyOrPasswordRequired = "Either private key or password must be specified.";
	public const string PacketSendFailed = "Error while sending packet.";
	public const string DataReceiveFailed = "Error while receiving data.";
	public const string HostKeyAlgorithmMismatch = "Host key algorithm mismatch.";
	public const string InvalidServerSignature = "Server signature is not valid.";
	public const string MissingAlgorithm = "Missing algorithm.";
	public const string UnsupportedHostKeyAlgorithm = "Unsupported host key algorithm.";
	public const string UnsupportedHashAlgorithm = "Unsupported hash algorithm.";
	public const string InvalidBase64 = "Invalid Base-64 encoding.";
	public const string InvalidCredentials = "A supplied password or user name is incorrect.";
	public const string UserNameRejected = "A supplied user name not accepted by the server.";
	public const string CredentialsRejected = "Supplied credentials not accepted by the server.";
	public const string PublicKeyRejected = "A public key corresponding to the supplied private key was not accepted by the server or the user name is incorrect.";
	public const string NewPasswordRejected = "The password was not changed because the new password was not acceptable.";
	public const string PasswordChangeFailed = "The password has not been changed. Either password changing was not supported, or the old password was bad.";
	public const string PasswordChangedAuthFailed = "Password was changed but authentication was failed for another reason.";
	public const string UnsupportedGssapiMechanism = "Unsupported GSSAPI mechanism.";
	public const string GssapiTargetHostRequired = "The target hostname needs to be specified.";
	public const string NoSupportedGssapiAlgorithm = "None of the specified GSSAPI algorithms is supported.";
	public const string GssapiRefused = "GSSAPI authentication refused by the server.";
	public const string GssapiFailed = "GSSAPI authentication failed.";
	public const string InvalidDecoderState = "Invalid decoder state.";
	public const string DecoderError = "Unexpected decoder error.";
	public const string PacketTooLongReceived = "Received a packet that is too long - {0} bytes.";
	public const string PacketTooLongSent = "Attempt to send a packet that is too long - {0} bytes.";
	public const string InvalidPacket = "Received invalid packet.";
	public const string InvalidDataPacket = "Received invalid data packet.";
	public const string InvalidMac = "Message authentication code is invalid.";
	public const string OperationTimedOut = "The operation was not completed within the specified time limit.";
	public const string FtpNotSupported = "Rebex SFTP/SSH does not support FTP or FTP/SSL protocol. Use Rebex FTP/SSL component instead.";
	public const string SmtpNotSupported = "Rebex SFTP/SSH does not support SMTP protocol. Use Rebex Secure Mail component instead.";
	public const string ServerClosedConnectionHint = "The connection was closed by the server. Make sure you are connecting to an SSH or SFTP server.";
	public const string WelcomeTimeout = "Timeout exceeded while waiting for welcome message. Make sure you are connecting to an SSH or SFTP server.";
	public const string UnsupportedCompression = "Unsupported compression stream.";
	public const string CompressionFailed = "Error while compressing data.";
	public const string DecompressionFailed = "Error while decompressing data.";
	public const string DecryptionFailed = "Error while decrypting data.";
	public const string NotConnected = "Not connected to the server.";
	public const string WeakDiffieHellmanPrime = "Diffie-Hellman prime received from the server is considered weak.";
	public const string ServerKeyCheckFailed = "Error while checking server key.";
	public const string WeakRsaKey = "The {0}'s RSA key ({1} bits) is weaker than expected minimum ({2} bits).";
	public const string PrivateKeyNotSupported = "Private key is not supported by the server.";

	/// <summary>
	/// The private constructor keeps the class from being instantiated, since every member is a
	/// constant.
	/// </summary>
	private SshMessages()
	{
	}
}

/// <summary>
/// Shared base for packet transforms that keeps the SSH sequence counter and the MAC algorithm used
/// to sign each packet.
/// </summary>
internal abstract class PacketTransformBase : ProtocolMessage
{
	/// <summary>
	/// Scratch buffer reused on every FinishPacket call to hold the 4-byte encoded sequence number
	/// fed to the MAC.
	/// </summary>
	private readonly byte[] sequenceBytes = new byte[4];
	private int sequenceNumber;
	private readonly IHashAlgorithm mac;

	public override int SequenceNumber => sequenceNumber;

	public PacketTransformBase(ProtocolMessage previous, IHashAlgorithm macAlgorithm)
	{
		// Numbering continues from the previous message, so replacing a transform (for example
		// after new keys) does not restart the counter.
		sequenceNumber = previous.SequenceNumber;
		mac = macAlgorithm;
	}

	protected void IncrementSequence() => sequenceNumber++;

	/// <summary>
	/// Increments the counter before hashing, then returns the MAC of the new sequence value
	/// followed by count bytes of buffer. If the previous transform reported 6, this call MACs with
	/// 7 and SequenceNumber then returns 7.
	/// </summary>
	protected byte[] FinishPacket(byte[] buffer, int offset, int count)
	{
		sequenceNumber++;
		ArrayCopier.WriteInt32(sequenceBytes, 0, sequenceNumber);
		// Reset is needed because the same MAC instance signs every packet; leftover state would
		// corrupt the next digest.
		mac.Reset();
		mac.Update(sequenceBytes, 0, 4);
		mac.Update(buffer, offset, count);
		return mac.ComputeHash();
	}

	/// <summary>
	/// Disposes the MAC before the base cleanup; the null-conditional covers a transform
	/// constructed without a MAC algorithm.
	/// </summary>
	public override void Close()
	{
		mac?.Dispose();
		base.Close();
	}
}

/// <summary>
/// Adds optional payload compression for the sending side; the bytes at offset to offset+4 are left
/// for framing and the payload starts at offset+5.
/// </summary>
internal abstract class CompressionTransformBase : PacketTransformBase
{
	private readonly IDeflateWorker compressor;
	private bool compressionActive;
	private bool headerWritten;

	/// <summary>
	/// A null compressionLevel means no compressor is created, and MarkFinished then never switches
	/// compression on.
	/// </summary>
	public CompressionTransformBase(ProtocolMessage previous, IHashAlgorithm macAlgorithm, int? compressionLevel) : base(previous, macAlgorithm)
	{
		if (compressionLevel != null)
		{
			compressor = new IDeflateWorker(false, (int)compressionLevel, 0, 8, null);
			// Once compression has started on the previous transform, the new one starts
			// compressed too, but with a fresh compressor whose header bytes are written again.
			if (previous is CompressionTransformBase previousTransform)
			{
				compressionActive = previousTransform.compressionActive;
			}
		}
	}

	public override int ExtraLength => 0;

	/// <summary>
	/// This hierarchy only encodes through EncodeInto; the generic encode and decode entry points
	/// are unsupported.
	/// </summary>
	public override int Decode(byte[] buffer, int offset, int count) => throw new NotSupportedException();

	public override int Encode(byte[] buffer, int offset, int count) => throw new NotSupportedException();

	public override int DecodeSegment(ArraySegment<byte> packet, out byte[] payload) => throw new NotSupportedException();

	/// <summary>
	/// Switches compression on only when a compressor exists; packets sent before this call go out
	/// uncompressed.
	/// </summary>
	public override void MarkFinished()
	{
		if (compressor != null)
		{
			compressionActive = true;
		}
	}

	/// <summary>
	/// Writes the payload at output[offset+5] and returns the byte count written there, which is
	/// compressed or copied and becomes the payload length for framing.
	/// </summary>
	protected int CompressPacket(byte[] payload, int length, byte[] output, int offset)
	{
		if (compressionActive)
		{
			try
			{
				// Sync flushing makes the compressor emit all output for this payload now, so each
				// packet can be decoded without waiting for later data.
				compressor.SetInput(payload, 0, length, FlushMode.Sync);
				if (!headerWritten)
				{
					// The first compressed packet of this transform begins with two fixed header
					// bytes, so compressed data starts two bytes later and the length is raised by
					// 2 to include them.
					output[offset + 5] = 120;
					output[offset + 6] = 156;
					length = compressor.Process(output, offset + 7, output.Length - 7 - offset);
					length += 2;
					headerWritten = true;
				}
				else
				{
					length = compressor.Process(output, offset + 5, output.Length - 5 - offset);
				}

				// Any state other than NewInput means the compressor still holds output that did
				// not fit into the rest of the buffer, which is reported as a compression error.
				if (compressor.State != CompressorState.NewInput)
				{
					throw new SshException(false, DisconnectReason.CompressionError, "Error while compressing data.", new InvalidOperationException("Compressed block size too long."));
				}
			}
			catch (Exception e)
			{
				throw new SshException(false, DisconnectReason.CompressionError, SshMessages.CompressionFailed, e);
			}
		}
		else
		{
			Array.Copy(payload, 0, output, offset + 5, length);
		}

		return length;
	}
}

/// <summary>
/// Sending transform that compresses, frames, MACs and encrypts each payload into a caller-supplied
/// output buffer.
/// </summary>
internal class CipherTransform2 : CompressionTransformBase
{
	private readonly ICryptoTransform encryptor;
	private readonly int blockSize;
	private readonly int macSize;
	private readonly byte[] ignorePacket;

	public CipherTransform2(ProtocolMessage previous, IHashAlgorithm macAlgorithm, ICryptoTransform transform, CipherMode mode, int? compressionLevel) : base(previous, macAlgorithm, compressionLevel)
	{
		// In CBC mode a fixed 5-byte payload is kept: message type 2 followed by four zero bytes,
		// an SSH ignore message with an empty string.
		if (mode == CipherMode.CBC)
		{
			byte[] array = new byte[5];
			ignorePacket = array;
			ignorePacket[0] = 2;
		}

		encryptor = transform;
		// HashSize is in bits; macSize is the number of MAC bytes appended after every packet.
		macSize = macAlgorithm.HashSize / 8;
		// Padding is aligned to at least 8 bytes even when the cipher reports a smaller input
		// block, such as 1 for a stream cipher.
		blockSize = Math.Max(encryptor.InputBlockSize, 8);
	}

	/// <summary>
	/// Returns the total bytes written. In CBC mode the ignore packet is encoded first and the real
	/// payload follows right after it, each with its own sequence number and MAC.
	/// </summary>
	public override int EncodeInto(byte[] payload, int length, byte[] output)
	{
		int offset = 0;
		if (ignorePacket != null)
		{
			offset = EncodePacket(ignorePacket, 5, output, offset);
		}

		return EncodePacket(payload, length, output, offset);
	}

	/// <summary>
	/// Packet order matters: the MAC is computed over the plaintext framed packet and written after
	/// it, and only then is the packet encrypted in place, leaving the MAC unencrypted.
	/// </summary>
	private int EncodePacket(byte[] payload, int length, byte[] output, int offset)
	{
		int packetSize;
		length = CompressPacket(payload, length, output, offset);
		packetSize = WritePacketFraming(output, offset, length);
		FinishPacket(output, offset, packetSize).CopyTo(output, offset + packetSize);
		encryptor.TransformBlock(output, offset, packetSize, output, offset);
		// The returned offset points just past the MAC, where a following packet would start.
		return offset + packetSize + macSize;
	}

	/// <summary>
	/// Writes the 4-byte packet length and padding-length byte at offset, fills random padding
	/// after the payload, and returns the packet size without MAC, which is a multiple of
	/// blockSize.
	/// </summary>
	private int WritePacketFraming(byte[] buffer, int offset, int payloadLength)
	{
		// Rounds length field plus padding byte plus payload up to the next block multiple. With
		// blockSize 16 and payload 20: 24/16=1, so packetSize=32 and padding=7.
		int packetSize = (((payloadLength + 4 + 1 - 1) / blockSize) + 1) * blockSize;
		int paddingLength = packetSize - payloadLength - 4 - 1;
		// At least 4 bytes of padding are required; with blockSize 16 and payload 10 the first
		// size 16 leaves 1, so it grows to 32 with padding 17.
		if (paddingLength < 4)
		{
			packetSize += blockSize;
			paddingLength += blockSize;
		}
		// The length field counts padding byte, payload and padding but not itself: 10+17+1=28,
		// and 28+4 gives the 32-byte packet.
		int packetLength = payloadLength + paddingLength + 1;
		// Packet lengths above 16777215 bytes are refused before anything is written to the
		// buffer.
		if (packetLength > 16777215)
		{
			throw new SshException(false, DisconnectReason.ProtocolError, StringFormatter.Format("Attempt to send a packet that is too long - {0} bytes.", new object[] { packetLength }));
		}

		ArrayCopier.WriteInt32(buffer, offset, packetLength);
		buffer[offset + 4] = (byte)paddingLength;
		// Padding starts after the 4-byte length, the padding byte and the payload, hence
		// offset+payloadLength+5.
		BinaryHelpers.FillRandomBytes(buffer, offset + payloadLength + 5, paddingLength);
		return packetSize;
	}

	/// <summary>
	/// Disposes the cipher before the base disposes the MAC.
	/// </summary>
	public override void Close()
	{
		encryptor.Dispose();
		base.Close();
	}
}

/// <summary>
/// Receiving-side counterpart that turns a received packet body into the payload, decompressing it
/// once that is enabled.
/// </summary>
internal abstract class DecompressionTransformBase : PacketTransformBase
{
	private readonly DeflaterWithHeader decompressor;
	private bool decompressionActive;
	/// <summary>
	/// Reusable output buffer that grows only; the returned payload is this array, so its contents
	/// are overwritten by the next call.
	/// </summary>
	private byte[] outputBuffer;
	private bool headerSkipped;

	public DecompressionTransformBase(ProtocolMessage previous, IHashAlgorithm macAlgorithm, bool compressed) : base(previous, macAlgorithm)
	{
		outputBuffer = new byte[0];
		if (compressed)
		{
			// The decompressor exists only for compressed sessions; without it MarkFinished leaves
			// decompression off.
			decompressor = new DeflaterWithHeader(false, null);
			// Inherits the active flag from the previous receiving transform so decompression
			// continues across a transform change.
			if (previous is DecompressionTransformBase previousTransform)
			{
				decompressionActive = previousTransform.decompressionActive;
			}
		}
	}

	public override void MarkFinished()
	{
		if (decompressor != null)
		{
			decompressionActive = true;
		}
	}

	/// <summary>
	/// length is the number of payload bytes starting at packet.Offset+5; the return value is how
	/// many leading bytes of payload are valid.
	/// </summary>
	protected int DecompressPacket(ArraySegment<byte> packet, out byte[] payload, int length)
	{
		int result = 0;
		if (!decompressionActive)
		{
			if (outputBuffer.Length < length)
			{
				// Rounds up with slack: (length+8191) & -4096 gives a multiple of 4096 at least
				// 4096 above length, so 100 gives 8192 and 4096 also gives 8192.
				outputBuffer = new byte[length + 8191 & -4096];
			}
			Array.Copy(packet.Array, packet.Offset + 5, outputBuffer, 0, length);
			payload = outputBuffer;
			return length;
		}

		try
		{
			// The first compressed packet carries the two header bytes written by the sender, so
			// input starts two bytes later and is two bytes shorter.
			if (!headerSkipped)
			{
				decompressor.SetInput(packet.Array, packet.Offset + 7, length - 2, FlushMode.None);
				headerSkipped = true;
			}
			else
			{
				decompressor.SetInput(packet.Array, packet.Offset + 5, length, FlushMode.None);
			}

			int written = 0;
			// Keeps calling Process until the decompressor reports NewInput, meaning all input of
			// this packet has been consumed.
			while (true)
			{
				written += decompressor.Process(outputBuffer, written, outputBuffer.Length - written);
				if (decompressor.State == CompressorState.NewInput)
				{
					break;
				}

				// If the buffer still has room, more output is pending and processing simply
				// resumes at the written position.
				if (written != outputBuffer.Length)
				{
					continue;
				}

				// A full buffer is replaced by a larger one using the same rounding, and the
				// already decompressed bytes are copied over before continuing.
				byte[] previousBuffer = outputBuffer;
				outputBuffer = new byte[written + 8191 & -4096];
				Array.Copy(previousBuffer, 0, outputBuffer, 0, written);
			}

			result = written;
			payload = outputBuffer;
			return result;
		}
		catch (Exception e)
		{
			throw new SshException(false, DisconnectReason.CompressionError, SshMessages.DecompressionFailed, e);
		}
	}

	/// <summary>
	/// Receiving transforms never encode, so EncodeInto is unsupported here.
	/// </summary>
	public override int EncodeInto(byte[] payload, int length, byte[] output) => throw new NotSupportedException();
}
