using System;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Text;
using System.Collections.Generic;

/// <summary>
/// Standard helper that can be used to sanitize Strings.
/// </summary>
namespace Tallelor.Utility
{
    public static class StringExtensions
    {
        /// <summary>
        /// Matches any single character that is not a letter, digit or underscore.
        /// </summary>
        const string pattern = @"(?![a-zA-Z0-9_]).";
        private static Regex regEx = new Regex(pattern, RegexOptions.Compiled);

        public static string AsIdentifier(this string Name)
        {
            if (string.IsNullOrEmpty(Name))
                return Name;

            //Now clean: spell out minus, plus and equals, then replace everything else illegal with underscore;
            string result = regEx.Replace(Name.Replace("-", "Minus").Replace("+", "Plus").Replace("=", "Equals"), @"_");

            //since variables must not start with a figure, prepend everything starting with
            //a character thats not a letter, e.g. underscore or number
            if (result.Length > 0)
            {
                // Identifiers cannot start with a digit, so "3d" becomes "_3d".
                if (char.IsDigit(result[0]))
                    result = '_' + result;
            }
            //return
            return result;
        }

        public static string SplitCamelCase(this string str)
        {
            // Splits "HTTPServerName" into "HTTP Server Name" and "fooBar" into "foo Bar".
            return Regex.Replace(Regex.Replace(str, @"(\P{Ll})(\P{Ll}\p{Ll})", "$1 $2"), @"(\p{Ll})(\P{Ll})", "$1 $2");
        }

        /// <summary>
        /// Removes the last newline character and everything after it. If there is no newline, the
        /// builder is left unchanged.
        /// </summary>
        public static StringBuilder RemoveToLastLine(this StringBuilder sb)
        {
            for (int i = sb.Length - 1; i >= 0; i--)
            {
                if (Environment.NewLine.Contains(sb[i]))
                {
                    sb.Remove(i, sb.Length - i);
                    return sb;
                }
            }

            return sb;
        }

        public static string ToCamelCase(this string str)
        {
            // Despite the name this gives PascalCase for snake case: "MY_NAME" becomes "MyName".
            // Strings without underscores are returned unchanged.
            if (str.Contains("_"))
                return (CultureInfo.InvariantCulture.TextInfo.ToTitleCase(str.ToLower().Replace("_", " "))
                   .Replace(" ", ""));
            return str;
        }

    }
}
