/*
 * Helpers turn strings and database values into numbers, dates and text, and write values as SQL
 * literals; base64url encoding and a UTF-8 StringWriter are included too. Parsing uses the
 * invariant culture throughout. Several helpers fall back to 0, an empty string or
 * DateTime.MinValue instead of throwing.
 */
using System.Globalization;

namespace InKsef2
{
    public static class StringExtensions
    {
        public static int ToInt(this string tekst)
        {
            // Throws on null, empty or non-numeric text, while ToInt0 is the lenient form.
            return int.Parse(tekst.Trim(), CultureInfo.InvariantCulture);
        }

        public static int ToInt0(this string tekst)
        {
            return int.TryParse((tekst ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int wynik) ? wynik : 0;
        }

        public static decimal ToDecimal(this string tekst)
        {
            // Commas become dots before parsing, so "1,5" gives 1.5, but "1.234,56" turns into
            // "1.234.56" and gives 0. Null and unparsable text also give 0.
            return decimal.TryParse((tekst ?? "").Trim().Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out decimal wynik) ? wynik : 0;
        }

        public static string ObjToString(this object o)
        {
            // DBNull is treated like null, so database nulls read as an empty string.
            return o == null || o == DBNull.Value ? "" : Convert.ToString(o, CultureInfo.InvariantCulture);
        }

        public static string ObjToStringTrim(this object o)
        {
            return o.ObjToString().Trim();
        }

        public static int ObjToInt(this object o, int domyslna = 0)
        {
            if (o == null || o == DBNull.Value) return domyslna;
            // Non-string convertibles go through Convert, which rounds to the nearest even integer
            // (2.5 gives 2). It throws beyond the int range instead of returning the default.
            if (o is IConvertible && !(o is string)) return Convert.ToInt32(o, CultureInfo.InvariantCulture);
            return int.TryParse(o.ToString().Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int wynik) ? wynik : domyslna;
        }

        public static decimal ObjToDecimal(this object o)
        {
            if (o == null || o == DBNull.Value) return 0;
            if (o is IConvertible && !(o is string)) return Convert.ToDecimal(o, CultureInfo.InvariantCulture);
            return o.ToString().ToDecimal();
        }

        public static DateTime ObjToDateTime(this object o)
        {
            if (o is DateTime data) return data;
            // Null, DBNull and unparsable text all give DateTime.MinValue.
            return DateTime.TryParse(o.ObjToString().Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime wynik) ? wynik : DateTime.MinValue;
        }

        public static string ToSql(this string tekst)
        {
            // Backslashes are doubled before quotes are escaped, so the backslash added before a
            // quote is not doubled again: O'Neil becomes 'O\'Neil'. Null becomes the unquoted word
            // NULL.
            return tekst == null ? "NULL" : "'" + tekst.Replace("\\", "\\\\").Replace("'", "\\'") + "'";
        }

        public static string ToSql(this int liczba)
        {
            return liczba.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToSql(this decimal liczba)
        {
            return liczba.ToString(CultureInfo.InvariantCulture);
        }

        public static string ToSql(this DateTime data)
        {
            // Precision stops at seconds, with no fraction or zone, and the Kind of the value is
            // ignored.
            return "'" + data.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "'";
        }

        public static string ToSql0(this string tekst)
        {
            // Null is written as an empty quoted string instead of NULL.
            return (tekst ?? "").ToSql();
        }

        public static bool Puste(this string tekst)
        {
            return string.IsNullOrWhiteSpace(tekst);
        }

        public static bool IsNumeric(this string tekst)
        {
            // Commas are not replaced here, and NumberStyles.Number accepts the invariant group
            // separator, so "1,5" counts as numeric and reads as 15. Null gives false.
            return decimal.TryParse(tekst, NumberStyles.Number, CultureInfo.InvariantCulture, out _);
        }

        public static string EncodeBase64UrlToString(byte[] dane)
        {
            // Produces base64url without padding: bytes FB FF give +/8= in base64 and -_8 here.
            return Convert.ToBase64String(dane).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public static bool IsDefaultType(this string contentType)
        {
            // The match is exact, so a value with parameters, such as application/json;
            // charset=utf-8, does not count as the default type.
            return contentType == "application/json";
        }
    }

    public class Utf8StringWriter : StringWriter
    {
        /// <summary>
        /// StringWriter reports UTF-16, which an XmlWriter over it would put in the XML
        /// declaration. This override makes it declare utf-8, while the text itself stays a .NET
        /// string.
        /// </summary>
        public override System.Text.Encoding Encoding => System.Text.Encoding.UTF8;
    }
}
