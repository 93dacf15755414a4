/*
 * Returns the text after the first pattern match from a start index, else an empty string.
 */
using System;
using System.Security.Principal;

namespace Chimera
{
    static class Helpers
    {
        public static string substringAfter(this String s, string pattern, int startIndex = 0)
        {
            if (s == null) throw new NullReferenceException("source cannot be null");
            if (pattern == "") return string.Empty;

            // Negative starts count from the end: -3 on length 10 searches from 7.
            if (startIndex < 0)
                startIndex = s.Length + startIndex;

            var idx = s.IndexOf(pattern, startIndex);
            if (idx <= -1) return string.Empty;

            idx += pattern.Length;
            return s.Substring(idx);
        }
    }
}
