/*
 * Opens every direct child key under a registry path whose root part is HKLM, and returns null
 * when the path's subkey does not exist.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;

internal static class RegistryKeyLocator
{
  public static IList<RegistryKey> GetRegistryKeys(string registryKeyPath)
  {
    string subKeyName;
    // The first separator splits root from subkey: "HKLM\Software\Vendor" gives "HKLM" and
    // "Software\Vendor".
    var lastBackslashIndex = registryKeyPath.IndexOfAny(new[] { '/', '\\' });
    if (lastBackslashIndex == -1)
      throw new FormatException();

    var rootPath = registryKeyPath.Substring(0, lastBackslashIndex);
    RegistryKey subkey;

    using (var rootKey = GetRootKey(rootPath))
    {
      subKeyName = registryKeyPath.Substring(lastBackslashIndex + 1);
      subkey = rootKey.OpenSubKey(subKeyName);
    }

    try
    {
      // Child keys stay open for the caller to dispose; only the parent is closed here.
      return subkey?.GetSubKeyNames().Select(subkey.OpenSubKey).ToArray();
    }
    finally
    {
      subkey?.Dispose();
    }
  }

  static RegistryKey GetRootKey(string rootName)
  {
    // get up-case RootName
    var upperRoot = rootName.ToUpperInvariant();
    if (upperRoot == @"HKLM")
    {
      return Registry.LocalMachine;
    }
    
    throw new NotSupportedException();
  }
}
