using System;

internal static class FileSystemBreakerExtensions
{
  /// <summary>
  /// Returns the notifier of the file system provider.
  /// </summary>
  /// <param name="fileSystemProvider">File system provider.</param>
  public static FileSystemNotifier GetFileSystemNotifier(this EntryFilter fileSystemProvider)
  {
    if (fileSystemProvider == null)
      throw new ArgumentNullException(nameof(fileSystemProvider));

    // Throws InvalidCastException if the provider does not implement IObjectFactory2.
    return ((IObjectFactory2)fileSystemProvider).Create3<FileSystemNotifier>();
  }
}
