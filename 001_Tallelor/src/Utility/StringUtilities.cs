/*
 * Formats a byte count with a unit suffix, dividing by 1024 per step.
 */
using System;


namespace Tallelor.Utility
{
    static class StringUtilities
    {
        public static string GetByteFormattedSize(long len)
        {
            string[] sizes = { "b", "kb", "mb", "gb", "tb" };
            int order = 0;
            // Stops at tb, so 2048 tb stays as "2048tb".
            while (len >= 1024 && order < sizes.Length - 1)
            {
                order++;
                len = len / 1024;
            }

            return String.Format("{0:0.##}{1}", len, sizes[order]);
        }
    }
}
