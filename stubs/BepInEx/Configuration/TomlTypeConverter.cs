// Stand-in for BepInEx's TomlTypeConverter: setting values to and from their .cfg text (invariant culture).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                return Escape((string)value);
            }
            if (valueType == typeof(bool))
            {
                return value.ToString().ToLowerInvariant();
            }
            return valueType.IsEnum ? value.ToString() : Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
            {
                // BepInEx returns a Windows path with single backslashes (D:\dir) unchanged. Here
                // \d loses its backslash, giving D:dir.
                return Unescape(value);
            }
            if (valueType.IsEnum)
            {
                return Enum.Parse(valueType, value, true);
            }
            if (valueType == typeof(bool))
            {
                return bool.Parse(value);
            }
            if (typeof(IConvertible).IsAssignableFrom(valueType))
            {
                return Convert.ChangeType(value, valueType, CultureInfo.InvariantCulture);
            }
            throw new NotSupportedException($"Settings of type {valueType.Name} are not supported");
        }

        /// <summary>
        /// Only backslash, \n, \r, \t and quotes are escaped here. BepInEx also escapes \0, \a, \b,
        /// \v and \f.
        /// </summary>
        private static string Escape(string text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var sb = new StringBuilder(text.Length + 2);
            foreach (char c in text)
            {
                sb.Append(c switch
                {
                    '\\' => @"\\", '\n' => @"\n", '\r' => @"\r", '\t' => @"\t", '"' => "\\\"", '\'' => @"\'",
                    _ => c.ToString(),
                });
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = text[++i];
                sb.Append(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', _ => n });
            }
            return sb.ToString();
        }
    }
}
