/*
 * Holds shared error texts and limits for TLS 1.3 code; texts with {0} are meant to be filled by a
 * formatting call at the caller.
 */
using System;

internal static class TlsMessages
{
    public const string NullText = "<Null>";
    public const string ProtocolName = "TLS 1.3";
    internal const string DisposedInstanceMessage = "TLS 1.3: Cannot access a disposed instance ({0}).";
    public const string UnexpectedErrorMessage = "TLS 1.3 - Unexpected error.";
    public const string RecordCounterOverflowMessage = "TLS 1.3 Record counter overflow.";
    public const string ReceiveChannelClosedMessage = "Receive channel closed (read 0 bytes).";
    public const string InvalidObjectMessage = "TLS 1.3: Object is not valid ({0}).";
    /// <summary>
    /// The {0:X} placeholder prints uppercase hexadecimal, so an argument of 255 gives "The value
    /// is not defined (0xFF).".
    /// </summary>
    public const string UndefinedValueMessage = "The value is not defined (0x{0:X}).";
    public const string UnexpectedAlertSizeMessage = "Unexpected alert size.";
    public const string InvalidExtensionDataMessage = "Invalid raw (byte[]) data for extension.";
    /// <summary>
    /// A single shared zero-length array; having no elements, it cannot be altered by whoever
    /// receives it.
    /// </summary>
    public static readonly byte[] EmptyBytes = new byte[0];
    public static readonly ulong RecordCounterLimit = 24000000;
}
