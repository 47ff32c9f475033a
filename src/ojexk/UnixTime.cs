/*
 * Converts between DateTime values and Unix-epoch seconds at 100-nanosecond tick resolution.
 */
using System;
using ojexk;

namespace ojexk {

 internal static class UnixTime {

  private const long EpochSeconds = 62135596800;

  private const long TicksPerSecond = 10000000;

  /// <summary>
  /// Only unsigned 32-bit text parses, so negative or oversized values fail and yield the epoch
  /// itself.
  /// </summary>
  public static Boolean TryParse(String text, out DateTime time) {
   UInt32 seconds;
   if (!UInt32.TryParse(text, out seconds)) {
    time = new DateTime(EpochSeconds * TicksPerSecond, DateTimeKind.Utc);
    return false;
   }
   time = FromSeconds(seconds, 0);
   return true;
  }

  public static Int64 ToNonNegativeSeconds(DateTime time) {
   Int64 seconds = ToSeconds(time);
   if (seconds < 0) {
    return 0;
   }
   return seconds;
  }

  public static Int64 ToSeconds(DateTime time) {
   return time.Ticks / TicksPerSecond - EpochSeconds;
  }

  /// <summary>
  /// Nanoseconds are truncated to whole ticks, so 150 adds one tick.
  /// </summary>
  public static DateTime FromSeconds(Int64 seconds, Int32 nanoseconds) {
   return new DateTime((seconds + EpochSeconds) * TicksPerSecond + nanoseconds/100, DateTimeKind.Utc);
  }

  public static Int32 GetNanoseconds(DateTime time) {
   // The result is always a multiple of 100.
   return (Int32) (time.Ticks % TicksPerSecond) * 100;
  }
 }
}
