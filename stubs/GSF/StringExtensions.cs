// Stand-in for the GSF library: only the string extensions that the EvdaLia adapters call.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace GSF
{
    public static class StringExtensions
    {
        /// <summary>
        /// Parses "key1=value1; key2={value; with=delimiters}" into a case-insensitive dictionary.
        /// A value in braces may hold delimiters and nested braces and loses its outer pair.
        /// </summary>
        public static Dictionary<string, string> ParseKeyValuePairs(this string value, char parameterDelimiter = ';', char keyValueDelimiter = '=', char startValueDelimiter = '{', char endValueDelimiter = '}', bool ignoreDuplicateKeys = true)
        {
            Dictionary<string, string> pairs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<string> parts = new List<string>();
            StringBuilder part = new StringBuilder();
            int depth = 0;

            foreach (char c in value + parameterDelimiter)
            {
                if (c == parameterDelimiter && depth == 0)
                {
                    parts.Add(part.ToString());
                    part.Clear();
                    continue;
                }

                if (c == startValueDelimiter)
                    depth++;
                else if (c == endValueDelimiter)
                    depth--;

                part.Append(c);
            }

            foreach (string pair in parts)
            {
                int index = pair.IndexOf(keyValueDelimiter);

                if (index < 0)
                    continue;

                string key = pair.Substring(0, index).Trim();
                string text = pair.Substring(index + 1).Trim();

                if (text.Length > 1 && text[0] == startValueDelimiter && text[text.Length - 1] == endValueDelimiter)
                    text = text.Substring(1, text.Length - 2).Trim();

                if (!ignoreDuplicateKeys && pairs.ContainsKey(key))
                    throw new ArgumentException($"Duplicate key \"{key}\" in \"{value}\"");

                pairs[key] = text;
            }

            return pairs;
        }

        /// <summary>
        /// Replaces each {Name} with the value of the like-named public property of <paramref name="parameters"/>.
        /// </summary>
        public static string Interpolate(this string format, object parameters)
        {
            return Regex.Replace(format, @"\{(\w+)\}", match =>
            {
                PropertyInfo property = parameters.GetType().GetProperty(match.Groups[1].Value);
                return property == null ? match.Value : Convert.ToString(property.GetValue(parameters));
            });
        }

        /// <summary>
        /// Pads the text with spaces on both sides to <paramref name="length"/>; longer text is cut to it.
        /// </summary>
        public static string CenterText(this string value, int length)
        {
            if (value.Length >= length)
                return value.Substring(0, length);

            return value.PadLeft(value.Length + (length - value.Length) / 2).PadRight(length);
        }
    }
}
