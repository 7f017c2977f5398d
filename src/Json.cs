/*
 * Reads values out of JSON text with regular expressions and bracket counting rather than a full
 * parser, and quotes strings for writing. Array and Object cut out one bracketed value, Objects
 * splits an array into its top-level objects, and Str reads a string value from any such piece.
 * Each lookup takes the first occurrence of a key at any depth, so callers narrow the text first,
 * as Manifest.Parse does for each mod.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GalviTix.Client
{
    // The small amount of JSON the client needs.
    internal static class Json
    {
        // A string value for a key. null when the key is absent.
        public static string Str(string json, string key)
        {
            // Group 1 runs to the first quote not preceded by a backslash, so an escaped quote
            // stays inside the value.
            var m = Regex.Match(
                json,
                "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            if (!m.Success) return null;
            return Unescape(m.Groups[1].Value);
        }

        private static string Unescape(string s)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // A lone backslash at the very end is copied as it is.
                if (c != '\\' || i + 1 >= s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                switch (n)
                {
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case 'u':
                        if (i + 4 < s.Length)
                        {
                            sb.Append((char)Convert.ToInt32(s.Substring(i + 1, 4), 16));
                            i += 4;
                        }
                        break;
                    // Any other escaped character stands for itself, covering \", \\ and \/.
                    default: sb.Append(n); break;
                }
            }
            return sb.ToString();
        }

        // The text of an object for a key, including its braces. null when
        // absent.
        public static string Object(string json, string key)
        {
            var m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\{");
            if (!m.Success) return null;
            return Balanced(json, m.Index + m.Length - 1, '{', '}');
        }

        // Text of an array for a key, including its brackets.
        public static string Array(string json, string key)
        {
            var m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\\[");
            if (!m.Success) return null;
            return Balanced(json, m.Index + m.Length - 1, '[', ']');
        }

        // The objects inside an array, each as its own text.
        public static IEnumerable<string> Objects(string array)
        {
            if (array == null) yield break;
            int depth = 0, start = -1;
            bool inString = false;
            for (int i = 0; i < array.Length; i++)
            {
                char c = array[i];
                if (inString)
                {
                    // Inside a string a backslash skips the next character, so an escaped quote or
                    // brace is not counted.
                    if (c == '\\') { i++; continue; }
                    if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') { inString = true; continue; }
                // Only braces change depth. In [{"a":{"b":1}},{"c":2}] depth returns to zero
                // twice, giving two objects, with the inner one kept inside the first.
                if (c == '{') { if (depth == 0) start = i; depth++; continue; }
                if (c != '}') continue;
                depth--;
                if (depth == 0 && start >= 0)
                {
                    yield return array.Substring(start, i - start + 1);
                    start = -1;
                }
            }
        }

        private static string Balanced(string text, int open, char a, char b)
        {
            int depth = 0;
            bool inString = false;
            for (int i = open; i < text.Length; i++)
            {
                char c = text[i];
                if (inString)
                {
                    if (c == '\\') { i++; continue; }
                    if (c == '"') inString = false;
                    continue;
                }
                if (c == '"') { inString = true; continue; }
                if (c == a) depth++;
                else if (c == b)
                {
                    depth--;
                    if (depth == 0) return text.Substring(open, i - open + 1);
                }
            }
            return null;
        }

        // Quote for writing our own JSON.
        public static string Quote(string s)
        {
            // Backslashes are doubled first so the ones added before quotes are not doubled again.
            return "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }
    }
}
