/*
 * Normalizes client paths and formats directory-listing lines. NormalizePath can map drive-style
 * paths such as "C:\dir" or "/c:/dir" to a "/c/..." form, including a drive spec found after a
 * leading slash. Unmapped paths are checked against the PathRules for invalid characters.
 * AppendListing writes an ls-style line, with the type, rwx bits from the server's permission
 * masks, link count, user, "users", size and time, followed by the name with unprintable
 * characters replaced.
 */
using System;
using System.IO;
using System.Globalization;
using System.Text;
using Rebex.IO;
using ojexk;

namespace ojexk {
 internal static class ServerPathHelper {

  public static String NormalizePath(String path, PathRules fileSystem, Boolean mapDrivePaths) {
   if (mapDrivePaths) {
    String mapped = TryMapDrivePath(path, fileSystem);
    // Fallback for a drive spec embedded after a leading slash. For "/home/C:\x" the first attempt
    // returns null, the ":\" at index 7 selects "C:\x", and the result is "/c" plus Combine("/",
    // "x").
    if (mapped == null && path.Length > 0 && path[0] == '/') {
     Int32 colon = path.IndexOf(":\\");
     if (colon > 0) {
      mapped = TryMapDrivePath(path.Substring(colon - 1), fileSystem);
     }
    }
    if (mapped != null) {
     return mapped;
    }
   }
   if (fileSystem.HasInvalidCharacters(path)) {
    throw new FileSystemException(FileSystemError.InvalidPath);
   }
   return path;
  }

  /// <summary>
  /// Returns null when the path has no drive shape. It throws when the drive is not a letter or the
  /// colon is followed by something other than a slash, so "/c:" gives "/c/" and "C:x" throws.
  /// </summary>
  private static String TryMapDrivePath(String path, PathRules fileSystem) {
   if (path.Length < 2) {
    return null;
   }
   Int32 index;
   if (IsSlash(path[0])) {
    if (path.Length < 3 || path[2] != ':') {
     return null;
    }
    index = 1;
   }
   else {
    if (path[1] != ':') {
     return null;
    }
    index = 0;
   }
   Char drive = path[index];
   if (drive >= 'A' && drive <= 'Z') {
    drive = (Char) (drive + 97 - 65);
   }
   else if (drive < 'a' || drive > 'z') {
    throw new FileSystemException(FileSystemError.InvalidPath);
   }
   index += 2;
   String result = "/" + drive;
   if (path.Length > index) {
    if (!IsSlash(path[index])) {
     throw new FileSystemException(FileSystemError.InvalidPath);
    }
    index++;
    // Backslashes become forward slashes before the rest is combined under "/".
    path = path.Substring(index).Replace("\\", "/");
    path = fileSystem.Combine("/", path);
    result += path;
   }
   else {
    result += "/";
   }
   return result;
  }

  private static Boolean IsSlash(Char c) {
   return c == '/' || c == '\\';
  }

  public static String FormatListing(ItemInfo item, DateTime now, Boolean ignoreDaylightSaving, ISubsystemContext server, Int32 detailLevel) {
   StringBuilder builder = new StringBuilder();
   AppendListing(builder, item, now, ignoreDaylightSaving, server, detailLevel);
   return builder.ToString();
  }

  public static void AppendListing(StringBuilder builder, ItemInfo item, DateTime now, Boolean ignoreDaylightSaving, ISubsystemContext server, Int32 detailLevel) {
   // With detail level 0 only the sanitized name is written.
   if (detailLevel > 0) {
    // Items carrying the FileAttributes.ReadOnly attribute start with no base permissions. Only the
    // type-specific bits are added for them.
    Int32 mode = (item.Attributes & FileAttributes.ReadOnly) == 0 ? server.SftpWritePermissions : 0;
    Int32 linkCount = 1;
    switch (item.Type) {
     case ItemType.Directory:
      builder.Append("d");
      mode |= server.SftpDirectoryPermissions;
      linkCount = 2;
      break;
     case ItemType.Device:
      builder.Append("b");
      mode |= server.SftpReadPermissions;
      break;
     case ItemType.File:
     default:
      builder.Append("-");
      mode |= server.SftpReadPermissions;
      break;
    }
    // The mask walks down nine bits from 0x100 as owner, group and other r/w/x, so mode 0x1ED
    // prints rwxr-xr-x.
    Int32 mask = 0x100;
    for (Int32 i = 0; i < 3; i++) {
     builder.Append((mode & mask) != 0 ? 'r' : '-');
     mask >>= 1;
     builder.Append((mode & mask) != 0 ? 'w' : '-');
     mask >>= 1;
     builder.Append((mode & mask) != 0 ? 'x' : '-');
     mask >>= 1;
    }
    builder.AppendFormat(CultureInfo.InvariantCulture, " {0} {1} {2} ", linkCount, server.UserName, "users");
    builder.Append(Convert.ToString(item.Length).PadLeft(10));
    builder.Append(" ");
    DateTime modified = item.Modified;
    DateTime local = modified.ToLocalTime();
    if (ignoreDaylightSaving && local.IsDaylightSavingTime()) {
     local = local.AddHours(-1.0);
    }
    if (detailLevel > 1) {
     // There are 600000000 ticks per minute, so a local time two hours ahead gives 120 and prints
     // "+0200".
     Int64 offset = (local.Ticks - modified.Ticks) / 600000000;
     Boolean positive = offset >= 0;
     offset = Math.Abs(offset);
     // Seven tick digits followed by a literal "00" fill a nine-digit fraction.
     builder.AppendFormat(CultureInfo.InvariantCulture, "{0:yyyy-MM-dd HH:mm:ss.fffffff00} ", local);
     builder.AppendFormat(CultureInfo.InvariantCulture, "{0}{1:D2}{2:D2} ", positive ? '+' : '-', offset / 60, offset % 60);
    }
    else {
     // Entries from the current year within 180 days show the time of day; all others show the
     // year instead.
     if (now.Year == local.Year && !((now - local).Duration().TotalDays >= 180)) {
      builder.AppendFormat(CultureInfo.InvariantCulture, "{0:MMM dd HH:mm} ", local);
     }
     else {
      builder.AppendFormat(CultureInfo.InvariantCulture, "{0:MMM dd  yyyy} ", local);
     }
    }
   }
   // Characters below space and from 127 to 159 become '?', 160 becomes a plain space, and 173 is
   // dropped.
   for (Int32 z = 0; z < item.Name.Length; z++) {
    Char c = item.Name[z];
    if (c < ' ' || (c >= (Char) 127 && c < (Char) 160)) {
     c = '?';
    }
    else if (c == (Char) 160) {
     c = ' ';
    }
    else if (c == (Char) 173) {
     continue;
    }
    builder.Append(c);
   }
  }
 }
}
