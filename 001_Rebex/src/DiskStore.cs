using System;
using System.IO;

/// <summary>
/// The local disk of a Unix machine: the same access as LocalFileSystemProvider, with names that
/// compare case-sensitively.
/// </summary>
internal class DiskStore : LocalFileSystemProvider
{
    public override IItemEnumerator2 GetPathSettings()
        => new IItemEnumerator2(
            Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, Path.VolumeSeparatorChar,
            false,
            false,
            ArgumentValidator.EnforcePathLimits());
}
