/*
 * Opens, reads or extracts manifest resources whose names are built by prefixing the type's
 * namespace or the assembly name. A missing resource raises ArgumentException rather than
 * returning null.
 */
using System;
using System.IO;
using System.Reflection;

internal class EmbeddedResources
{
  public static byte[] ReadEmbeddedResource(Type type, string name)
  {
    using (var stream = OpenTypeResource(type, name))
    {
      byte[] bytes = new byte[stream.Length];
      stream.Read(bytes, 0, bytes.Length);

      return bytes;
    }
  }

  public static Stream OpenAssemblyResource(Assembly assembly, string name)
  {
    return OpenResource(assembly, assembly.GetName().Name + "." + name);
  }

  public static Stream OpenTypeResource(Type type, string name)
  {
      return OpenResource(type.Assembly, type.Namespace + "." + name);
  }

  private static Stream OpenResource(Assembly assembly, string fullName)
  {
    var manifestResourceStream = assembly.GetManifestResourceStream(fullName);
    if (manifestResourceStream == null)
      throw new ArgumentException("Missing embedded resource " + fullName);

    return manifestResourceStream;
  }

  /// <summary>
  /// The resource is copied to the given directory, or to the path
  /// ConfigPaths.ResolveInAppDirectory gives for the file name. The file name defaults to the
  /// resource name, and File.Create replaces an existing file.
  /// </summary>
  public static void ExtractResourceToFile(Type type, string name, string fileName = null, string directory = null)
  {
    if (fileName == null)
      fileName = name;

    var text = directory != null ? Path.Combine(directory, fileName) : ConfigPaths.ResolveInAppDirectory(fileName);

    using (var stream = OpenTypeResource(type, name))
    {
      using (var fileStream = File.Create(text))
      {
        stream.CopyTo(fileStream);
      }
    }
  }
}
