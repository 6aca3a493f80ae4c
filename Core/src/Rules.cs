/*
 * Validation helpers shared by the catalog, manifest and download code; each returns the checked
 * value or throws InvalidDataException. They cover JSON field types, hashes, CDN URL shape,
 * relative path safety, protected game paths and conflicts within a set of paths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace BrabeRex.Lite
{
    public static class Rules
    {
        public const string Origin = "https://launcher.example";

        public static string Text(JToken token)
        {
            // A missing key, a non-string token and an empty string fail alike.
            if (token == null || token.Type != JTokenType.String || string.IsNullOrEmpty((string)token))
                throw new InvalidDataException("Missing string");
            return (string)token;
        }

        public static long Integer(JToken token, long min = 0)
        {
            if (token == null || token.Type != JTokenType.Integer)
                throw new InvalidDataException("Missing integer");
            var value = token.Value<long>();
            // The upper bound is 2^53 - 1.
            if (value < min || value > 9007199254740991L)
                throw new InvalidDataException("Invalid integer");
            return value;
        }

        public static void Timestamp(JToken token)
        {
            DateTimeOffset parsed;
            // Only checks that the value parses; text without an offset is read as UTC, and the
            // result is discarded.
            if (!DateTimeOffset.TryParse(Text(token), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out parsed))
                throw new InvalidDataException("Invalid timestamp");
        }

        public static string Hash(JToken token)
        {
            var value = Text(token);
            // \z rejects a trailing newline, and uppercase hex is refused.
            if (!Regex.IsMatch(value, "^[a-f0-9]{64}\\z"))
                throw new InvalidDataException("Invalid SHA256");
            return value;
        }

        public static Uri Cdn(string url, bool addon = false)
        {
            Uri uri;
            // Besides https on the fixed host and default port, user info, query and fragment must
            // be empty; addon URLs also need a path under /addons/ with no percent escapes.
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.Host != "launcher.example" || !uri.IsDefaultPort
                || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment) || !string.IsNullOrEmpty(uri.Query)
                || addon && (!uri.AbsolutePath.StartsWith("/addons/", StringComparison.Ordinal) || uri.AbsolutePath.IndexOf('%') >= 0))
                throw new InvalidDataException("Untrusted CDN URL");
            return uri;
        }

        public static string Relative(string path)
        {
            // Backslashes are rejected, so '/' is the only separator.
            if (string.IsNullOrEmpty(path) || path.Length >= 1024 || Regex.IsMatch(path, "[\\\\\\x00-\\x1f<>:\"|?*]"))
                throw new InvalidDataException("Unsafe path");
            foreach (var part in path.Split('/'))
            {
                // Empty segments catch leading, trailing or doubled slashes; device names fail
                // even with an extension, such as "nul.txt".
                if (part == "" || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ")
                    || Regex.IsMatch(part, "^(con|prn|aux|nul|com[0-9]|lpt[0-9])(?:\\.|$)", RegexOptions.IgnoreCase))
                    throw new InvalidDataException("Unsafe path");
            }
            return path;
        }

        public static bool Protected(string path)
        {
            return Regex.IsMatch(path, "^(wtf|wtf_backups|wtf_backup|cache|logs|screenshots|errors|interface|fonts)(/|$)", RegexOptions.IgnoreCase)
                || path.StartsWith(".")
                || path.Equals("wtf_backup.zip", StringComparison.OrdinalIgnoreCase)
                || Regex.IsMatch(path, "(^|/)realmlist\\.wtf$", RegexOptions.IgnoreCase);
        }

        public static void NoConflicts(IEnumerable<string> paths)
        {
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in paths)
            {
                if (!seen.Add(path))
                    throw new InvalidDataException("Duplicate path");
            }
            // Each path's ancestors are looked up, so "Data" together with "data/x.mpq" throws.
            foreach (var path in seen)
            {
                var slash = path.IndexOf('/');
                while (slash >= 0)
                {
                    if (seen.Contains(path.Substring(0, slash)))
                        throw new InvalidDataException("Nested path conflict");
                    slash = path.IndexOf('/', slash + 1);
                }
            }
        }

        public static string Folder(JToken token)
        {
            var folder = Relative(Text(token));
            // The allowed characters exclude '/', so an addon folder is always a single segment.
            if (!Regex.IsMatch(folder, "^[A-Za-z0-9_ -]+$"))
                throw new InvalidDataException("Unsafe addon folder");
            return folder;
        }
    }
}
