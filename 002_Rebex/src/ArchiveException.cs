/*
 * Exception type the archiver raises for path and target-folder errors and for failures reported
 * through PathNormalizer.
 */
using System;

internal class ArchiveException : Exception
{
    public ArchiveException(string message) : base(message) { }
    public ArchiveException(string message, Exception innerException) : base(message, innerException) { }
}
