/*
 * Holds an optional view window and a string-to-DateTime parser that does not depend on the
 * server's culture.
 */
using System;

namespace Shared
{
   public class UserRestrictions
   {
      public DateTime? ViewFrom, ViewTo;
   }

   static class Extenders
   {
      public static DateTime parseDT(this string dt)
      {
         return DateTime.Parse(dt, System.Globalization.CultureInfo.InvariantCulture);
      }
   }
}
