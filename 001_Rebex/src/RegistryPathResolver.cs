/*
 * Lists the subkeys of a registry path written as root, separator, subpath, such as
 * "HKLM\Software\Example". The subkeys come back opened, or null when the key does not exist.
 * HKLM, in any case, is the only root accepted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

internal static class RegistryPathResolver
{
    public static IList<RegistryKey> GetSubKeys(string path)
    {
        var sepIndex = path.IndexOfAny(new[] { '/', '\\' });
        if (sepIndex == -1)
            throw new FormatException();

        var rootKeyName = path.Substring(0, sepIndex);
        var realPath = path.Substring(sepIndex + 1);

        var rootKey = MapRootKey(rootKeyName);
        // The subkeys stay open after the parent is disposed, and the caller must dispose them.
        using (var key = rootKey.OpenSubKey(realPath))
        {
            var result = key?.GetSubKeyNames()
                .Select(key.OpenSubKey)
                .ToArray();

            return result;
        }
    }

    private static RegistryKey MapRootKey(string name)
    {
        var upper = name.ToUpperInvariant();
        if (upper == "HKLM")
            return Registry.LocalMachine;

        throw new NotSupportedException();
    }
}
