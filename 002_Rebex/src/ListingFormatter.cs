/*
 * Turns client paths into server paths and renders directory entries as Unix ls-style lines.
 * NormalizePath can rewrite Windows drive paths into a "/c/..." form through MapDrivePath, and
 * otherwise rejects paths whose names hold characters the format forbids. FormatListEntry wraps
 * AppendListEntry, whose detail level picks a bare name, a permissions line with a short date, or
 * a full timestamp with offset.
 */
using System.Text;
using Rebex.IO;

internal static class PathFormatter {
  public static string NormalizePath(string path, IItemEnumerator2 format, bool mapDrives) {
    if (mapDrives) {
      string text = MapDrivePath(path, format);
      // When the path is not itself a drive path but starts with '/', mapping is retried from the
      // letter before the first ":\", so "/x/C:\y" is retried as "C:\y".
      if (text == null && path.Length > 0 && path[0] == '/') {
        int num = path.IndexOf(":\\");
        if (num > 0) {
          text = MapDrivePath(path.Substring(num - 1), format);
        }
      }
      if (text != null) {
        return text;
      }
    }
    if (HasInvalidName(path, format)) {
      throw new FileSystemException2(FileSystemErrorCode.InvalidPath);
    }
    return path;
  }

  private static string MapDrivePath(string path, IItemEnumerator2 format) {
    if (path.Length < 2) {
      return null;
    }
    int num;
    if (IsSeparator(path[0])) {
      if (path.Length < 3 || path[2] != ':') {
        return null;
      }
      num = 1;
    } else {
      if (path[1] != ':') {
        return null;
      }
      num = 0;
    }
    char c = path[num];
    // Uppercase drive letters are lowered by adding 32; any non-letter drive throws instead of
    // returning null.
    if (c >= 'A' && c <= 'Z') {
      c = (char)(c + 97 - 65);
    } else if (c < 'a' || c > 'z') {
      throw new FileSystemException2(FileSystemErrorCode.InvalidPath);
    }
    num += 2;
    string text = "/" + c;
    // After "X:" the next character must be a separator, and "C:" alone maps to "/c/".
    if (path.Length > num) {
      if (!IsSeparator(path[num])) {
        throw new FileSystemException2(FileSystemErrorCode.InvalidPath);
      }
      num++;
      path = path.Substring(num).Replace("\\", "/");
      path = format.Combine("/", path);
      text += path;
    } else {
      text += "/";
    }
    return text;
  }

  /// <summary>
  /// True when a name between the separators holds a character the file system does not allow.
  /// </summary>
  private static bool HasInvalidName(string path, IItemEnumerator2 format) {
    char[] invalid = format.GetInvalidChars();
    // Every name between either separator is checked, so one bad character anywhere rejects the
    // whole path.
    foreach (string name in path.Split(format.DirectorySeparator, format.AltDirectorySeparator)) {
      if (name.IndexOfAny(invalid) >= 0) {
        return true;
      }
    }
    return false;
  }

  private static bool IsSeparator(char c) {
    if (c != '/') {
      return c == '\\';
    }
    return true;
  }

  public static string FormatListEntry(ItemInfo entry, System.DateTime now, bool adjustDst, string owner, int detail) {
    StringBuilder stringBuilder = new StringBuilder();
    AppendListEntry(stringBuilder, entry, now, adjustDst, owner, detail);
    return stringBuilder.ToString();
  }

  public static void AppendListEntry(StringBuilder builder, ItemInfo entry, System.DateTime now, bool adjustDst, string owner, int detail) {
    // Detail 0 writes only the name; above 0, permissions, link count, owner, group "users" and
    // size come first.
    if (detail > 0) {
      int links = 1;
      switch (entry.Type) {
      case ItemType.Directory:
        builder.Append("drwx------ ");
        links = 2;
        break;
      case ItemType.File:
        builder.Append("-rw------- ");
        break;
      case ItemType.Device:
        builder.Append("b--------- ");
        break;
      default:
        builder.Append("---------- ");
        break;
      }
      TextAppender.AppendInvariant(builder, "{0} {1} {2} ", new object[] { links, owner, "users" });
      builder.Append(entry.Length.ToString().PadLeft(10)).Append(" ");
      System.DateTime dateTime = entry.LastWriteTime;
      System.DateTime dateTime2 = dateTime.ToLocalTime();
      if (adjustDst) {
        if (dateTime2.IsDaylightSavingTime()) {
          dateTime2 = dateTime2.AddHours(-1.0);
        }
      }
      if (detail > 1) {
        // Minutes between the shown local time and the stored time (600000000 ticks each); a zone
        // two hours ahead gives 120, written as "+0200".
        long num2 = (dateTime2.Ticks - dateTime.Ticks) / 600000000;
        bool num3 = num2 >= 0;
        num2 = System.Math.Abs(num2);
        TextAppender.AppendInvariant(builder, "{0:yyyy-MM-dd HH:mm:ss.fffffff00} ", dateTime2);
        TextAppender.AppendInvariant(builder, "{0}{1:D2}{2:D2} ", new object[] { num3 ? '+' : '-', num2 / 60, num2 % 60 });
      } else if (now.Year != dateTime2.Year || (now - dateTime2).Duration().TotalDays >= 180.0) {
        TextAppender.AppendInvariant(builder, "{0:MMM dd  yyyy} ", dateTime2);
      } else {
        TextAppender.AppendInvariant(builder, "{0:MMM dd HH:mm} ", dateTime2);
      }
    }
    for (int i = 0; i < entry.Name.Length; i++) {
      char c = entry.Name[i];
      // Characters below space and from U+007F to U+009F become '?', a no-break space becomes a
      // plain space, and soft hyphens are dropped.
      if (c < ' ' || (c >= '\u007f' && c < '\u00a0')) {
        c = '?';
      }
      if (c == '\u00a0') {
        c = ' ';
      }
      if (c != '\u00ad') {
        builder.Append(c);
      }
    }
  }
}
