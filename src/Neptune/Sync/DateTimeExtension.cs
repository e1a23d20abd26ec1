/*
 * Converts a DateTime to UTC and then to whole Unix-epoch seconds; 00:00:10 UTC on 1970-01-01
 * gives 10.
 */
using System;

namespace quaritor.Neptune.Sync
{
   public static class DateTimeExtension
   {
      public static long ToUnixTime(this DateTime dt)
      {
         return new DateTimeOffset(dt.ToUniversalTime()).ToUnixTimeSeconds();
      }
   }
}
