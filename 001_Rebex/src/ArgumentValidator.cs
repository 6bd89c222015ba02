using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

/// <summary>
/// Argument checks shared by the streams, channels and transforms, and the facts about the
/// platform the code runs on (path separators, new line, which native paths are usable).
/// </summary>
internal static class ArgumentValidator
{
    // ---- argument checks ----

    public static void CheckNotNull(object value, string name)
    {
        if (value == null)
            throw new ArgumentNullException(name);
    }

    public static void wun(object value, string name) => CheckNotNull(value, name);

    public static void wuo(string value, string name)
    {
        if (value == null)
            throw new ArgumentNullException(name);
        if (value.Length == 0)
            throw new ArgumentException("Argument cannot be empty.", name);
    }

    public static void wup(int port, string name)
    {
        if (port < 1 || port > 65535)
            throw new ArgumentOutOfRangeException(name, port, "Port is out of the range of valid values.");
    }

    public static void wuq(ArraySegment<byte> segment, string name)
    {
        if (segment.Array == null)
            throw new ArgumentNullException(name);
    }

    /// <summary>The buffer is not null and offset and count lie within it.</summary>
    public static void CheckBufferRange(byte[] buffer, string bufferName, int offset, string offsetName, int count, string countName)
    {
        if (buffer == null)
            throw new ArgumentNullException(bufferName);
        if (offset < 0 || offset > buffer.Length)
            throw new ArgumentOutOfRangeException(offsetName, offset, "Argument is out of range of valid values.");
        if (count < 0 || count > buffer.Length - offset)
            throw new ArgumentOutOfRangeException(countName, count, "Argument is out of range of valid values.");
    }

    public static void wus(byte[] buffer, string bufferName, int offset, string offsetName, int count, string countName)
        => CheckBufferRange(buffer, bufferName, offset, offsetName, count, countName);

    public static void CheckBuffer(byte[] buffer, int offset, int count)
        => CheckBufferRange(buffer, "buffer", offset, "offset", count, "count");

    public static void ValidateBuffer(byte[] buffer, int offset, int count) => CheckBuffer(buffer, offset, count);

    public static void wur(byte[] buffer, int offset, int count) => CheckBuffer(buffer, offset, count);

    public static bool wvo(string text, out int value)
        => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    public static int wvq() => Environment.ProcessorCount;

    public static Version GetAssemblyVersion(Type type) => type.Assembly.GetName().Version;

    // ---- paths and text ----

    public static char PathSeparator => Path.DirectorySeparatorChar;

    public static char DirectorySeparator => Path.DirectorySeparatorChar;

    public static char AltPathSeparator => Path.AltDirectorySeparatorChar;

    public static char gtg => Path.DirectorySeparatorChar;

    public static char gth => Path.AltDirectorySeparatorChar;

    public static char BackDirectorySeparatorChar => '\\';

    public static char ForwardDirectorySeparatorChar => '/';

    public static char[] InvalidPathChars => Path.GetInvalidPathChars();

    public static char[] GetInvalidPathChars() => Path.GetInvalidPathChars();

    public static char[] GetInvalidFileNameChars() => Path.GetInvalidFileNameChars();

    /// <summary>The characters a local path may not hold.</summary>
    public static char[] EnforcePathLimits() => Path.GetInvalidPathChars();

    public static string NewLine => Environment.NewLine;

    // ---- platform ----

    public static bool IsMono => Type.GetType("Mono.Runtime") != null;

    public static bool IsWindows => RuntimeInformation.IsOSPlatform(OSPlatform.Windows);

    public static bool IsWindows8OrLater => IsWindows && Environment.OSVersion.Version >= new Version(6, 2);

    /// <summary>Windows CNG (bcrypt/ncrypt) can be called.</summary>
    public static bool IsCNGSupported => IsWindows;

    /// <summary>The native CNG transforms are used; elsewhere the managed ones are.</summary>
    public static bool IsEnabled => IsWindows;

    public static bool IsFallbackEnabled => false;

    public static bool IsFipsModeEnabled => false;

    /// <summary>The runtime's elliptic curve Diffie-Hellman is present (it is on .NET).</summary>
    public static bool EcdhSupported => true;

    /// <summary>Only the legacy frameworks need the eager directory listing and the named-curve fallback.</summary>
    public static bool EcdsaSupported => false;

    /// <summary>The archive-backed storage replaces the local disk; not on this runtime.</summary>
    public static bool gtk => false;

    public static bool gto => false;

    public static bool gtt => false;

    public static bool gtv => false;
}
