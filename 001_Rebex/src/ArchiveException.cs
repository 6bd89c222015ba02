using System;

/// <summary>
/// Represents errors that occur during compression or extraction using ArchiveCompressor.
/// </summary>
[Serializable]
internal class ArchiveException : Exception
{
    public ArchiveException(string message) : base(message)
    {
    }

    /// <summary>
    /// Keeps the underlying failure available as InnerException.
    /// </summary>
    public ArchiveException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
