/*
 * Parses JSON strictly and builds the canonical text that RSA signatures are checked against.
 * Parse refuses unpaired surrogates, duplicate keys, trailing content, nesting beyond 64 and any
 * value Canonical cannot encode. Canonical writes keys in ordinal order with no whitespace. Verify
 * checks a SHA-256 RSA signature over that text's UTF-8 bytes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BrabeRex.Lite
{
    public static class SignedJson
    {
        public static JObject Parse(string text)
        {
            // Checked on the raw text because after parsing, escaped and literal characters look
            // alike in the strings.
            ValidateUnicode(text);
            using (var reader = new JsonTextReader(new StringReader(text)))
            {
                // Dates stay strings and fractional numbers become decimal, so Canonical meets
                // them as Float and rejects every non-integer number.
                reader.DateParseHandling = DateParseHandling.None; reader.FloatParseHandling = FloatParseHandling.Decimal; reader.MaxDepth = 64;
                var value = JObject.Load(reader, new JsonLoadSettings { DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error });
                while (reader.Read()) throw new InvalidDataException("Trailing JSON content");
                // The canonical text is discarded; the call only makes unsupported types or
                // out-of-range integers fail at parse time.
                Canonical(value); return value;
            }
        }
        static void ValidateUnicode(string text)
        {
            // quote flips on each unescaped double quote; an escaped one is skipped along with its
            // backslash, so only string contents are checked.
            bool quote = false;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '"') { quote = !quote; continue; }
                if (!quote) continue;
                if (c == '\\')
                {
                    if (++i >= text.Length) throw new InvalidDataException("Incomplete JSON escape");
                    if (text[i] == 'u')
                    {
                        ushort unit;
                        if (i + 4 >= text.Length || !ushort.TryParse(text.Substring(i + 1, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out unit)) throw new InvalidDataException("Invalid Unicode escape");
                        i += 4; if (char.IsHighSurrogate((char)unit))
                        {
                            ushort low;
                            if (i + 6 >= text.Length || text[i + 1] != '\\' || text[i + 2] != 'u' || !ushort.TryParse(text.Substring(i + 3, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out low) || !char.IsLowSurrogate((char)low)) throw new InvalidDataException("Unpaired JSON surrogate");
                            i += 6;
                        }
                        else if (char.IsLowSurrogate((char)unit)) throw new InvalidDataException("Unpaired JSON surrogate");
                    }
                }
                else if (char.IsHighSurrogate(c)) { if (i + 1 >= text.Length || !char.IsLowSurrogate(text[++i])) throw new InvalidDataException("Unpaired JSON surrogate"); }
                else if (char.IsLowSurrogate(c)) throw new InvalidDataException("Unpaired JSON surrogate");
            }
        }
        public static string Canonical(JToken value)
        {
            switch (value.Type)
            {
                case JTokenType.Object:
                    // Ordinal key order: {"b":1,"a":"x"} becomes {"a":"x","b":1}.
                    return "{" + string.Join(",", ((JObject)value).Properties().OrderBy(p => p.Name, StringComparer.Ordinal).Select(p => Quote(p.Name) + ":" + Canonical(p.Value))) + "}";
                case JTokenType.Array: return "[" + string.Join(",", ((JArray)value).Select(Canonical)) + "]";
                case JTokenType.String: return Quote((string)value);
                case JTokenType.Integer:
                    {
                        // 9007199254740991 is 2^53 − 1, the largest integer an IEEE double holds
                        // exactly, so the text matches what a parser reading numbers as doubles
                        // would produce.
                        long n = value.Value<long>(); if (n < -9007199254740991L || n > 9007199254740991L) throw new InvalidDataException("Unsafe JSON integer"); return n.ToString(CultureInfo.InvariantCulture);
                    }
                case JTokenType.Boolean: return (bool)value ? "true" : "false";
                case JTokenType.Null: return "null";
                default: throw new InvalidDataException("Unsupported signed JSON value: " + value.Type);
            }
        }
        static string Quote(string value)
        {
            var text = new StringBuilder("\"");
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\b': text.Append("\\b"); break;
                    case '\f': text.Append("\\f"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    default:
                        if (c < ' ' || (char.IsSurrogate(c) && !(char.IsHighSurrogate(c) && i + 1 < value.Length && char.IsLowSurrogate(value[i + 1]))))
                            text.Append("\\u").Append(((int)c).ToString("x4"));
                        else { text.Append(c); if (char.IsHighSurrogate(c)) text.Append(value[++i]); }
                        break;
                }
            }
            return text.Append('"').ToString();
        }
        public static void Verify(JToken payload, string signature, string publicXml)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                // Keeps the imported public key out of the machine's key container.
                rsa.PersistKeyInCsp = false; rsa.FromXmlString(publicXml);
                // The payload is re-encoded canonically, so whitespace and key order in the
                // received text do not change the bytes checked; a mismatch throws.
                if (!rsa.VerifyData(Encoding.UTF8.GetBytes(Canonical(payload)), CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(signature))) throw new InvalidDataException("RSA signature mismatch");
            }
        }
    }
}
