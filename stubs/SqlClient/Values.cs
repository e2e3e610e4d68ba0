// Stand-in for the value handling of Microsoft.Data.SqlClient: how SQL Server types are kept in SQLite.
// GUID -> TEXT (lowercase "D"), DateTime -> TEXT "yyyy-MM-dd HH:mm:ss.fff", decimal -> REAL, bool -> INTEGER 0/1.
using System;
using System.Data;
using System.Globalization;
using System.Text;

namespace Microsoft.Data.SqlClient
{
    /// <summary>
    /// ToDb turns parameter values into their SQLite storage form, by the declared SqlDbType when
    /// one is given and otherwise by runtime type. FromDb reads stored values back into a column's
    /// CLR type through AsDate, AsNumber and AsString, giving DBNull when a conversion fails.
    /// ClrType, BaseName and TSqlName map between type names and CLR types.
    /// </summary>
    internal static class Values
    {
        /// <summary>
        /// Keeps only milliseconds, so datetime2 fractions finer than that are cut off, while SQL
        /// Server keeps datetime2 to 100 ns and rounds datetime to 1/300 second.
        /// </summary>
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fff";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        static readonly string[] DateFormats =
        {
            "yyyy-MM-dd HH:mm:ss.FFFFFFF", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd HH:mm", "yyyy-MM-dd",
            "yyyy-MM-ddTHH:mm:ss.FFFFFFF", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-ddTHH:mm:ss.FFFFFFFZ", "yyyy-MM-ddTHH:mm:ssZ",
            "yyyy-MM-ddTHH:mm", "yyyyMMdd", "yyyy/MM/dd", "yyyy/MM/dd HH:mm:ss", "HH:mm:ss.FFFFFFF", "HH:mm:ss", "HH:mm"
        };

        public static bool IsNull(object? v) => v == null || v is DBNull;

        // A parameter or variable value as SQLite keeps it.
        public static object ToDb(object? value, SqlDbType? type = null)
        {
            if (IsNull(value)) return DBNull.Value;
            switch (type)
            {
                case SqlDbType.Int: case SqlDbType.BigInt: case SqlDbType.SmallInt: case SqlDbType.TinyInt:
                    if (value is string si) return long.Parse(si.Trim(), NumberStyles.Integer, Inv);
                    if (value is not bool) return Convert.ToInt64(value, Inv);
                    break;
                case SqlDbType.Decimal: case SqlDbType.Float: case SqlDbType.Real: case SqlDbType.Money: case SqlDbType.SmallMoney:
                    if (value is string sd) return double.Parse(sd.Trim(), NumberStyles.Float, Inv);
                    if (value is not bool) return Convert.ToDouble(value, Inv);
                    break;
                case SqlDbType.Bit:
                    if (value is string sb) return sb == "1" || sb.Equals("true", StringComparison.OrdinalIgnoreCase) ? 1L : 0L;
                    return Convert.ToBoolean(value, Inv) ? 1L : 0L;
                case SqlDbType.Date:
                    if (AsDate(value) is DateTime day) return day.Date.ToString(DateFormat, Inv);
                    break;
                case SqlDbType.DateTime: case SqlDbType.DateTime2: case SqlDbType.SmallDateTime: case SqlDbType.DateTimeOffset:
                    if (AsDate(value) is DateTime dt) return dt.ToString(DateFormat, Inv);
                    break;
                case SqlDbType.UniqueIdentifier:
                    if (value is string sg) return Guid.Parse(sg).ToString("D");
                    break;
            }
            switch (value)
            {
                case string s: return s;
                case DateTime d: return d.ToString(DateFormat, Inv);
                case DateTimeOffset o: return o.DateTime.ToString(DateFormat, Inv);
                // Drops days and fractional seconds, while SQL Server's time type keeps fractions
                // down to 100 ns.
                case TimeSpan t: return t.ToString(@"hh\:mm\:ss", Inv);
                case Guid g: return g.ToString("D");
                case bool b: return b ? 1L : 0L;
                case decimal m: return (double)m;
                case float f: return (double)f;
                case double: return value;
                case byte[]: return value;
                case char c: return c.ToString();
                case Enum: return Convert.ToInt64(value, Inv);
                case sbyte or byte or short or ushort or int or uint or long: return Convert.ToInt64(value, Inv);
                case ulong u: return (double)u;
            }
            return Convert.ToString(value, Inv) ?? "";
        }

        public static DateTime? AsDate(object? v)
        {
            switch (v)
            {
                case null: case DBNull: return null;
                case DateTime d: return d;
                case DateTimeOffset o: return o.DateTime;
                case string s:
                    s = s.Trim();
                    if (DateTime.TryParseExact(s, DateFormats, Inv, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out var r))
                        return r.Year == 1 && s.Length <= 16 && s.Contains(":") ? new DateTime(1900, 1, 1) + r.TimeOfDay : r;
                    if (DateTime.TryParse(s, Inv, DateTimeStyles.AllowWhiteSpaces, out r)) return r;
                    return null;
                case long or int or double or decimal:
                    return new DateTime(1900, 1, 1).AddDays(Convert.ToDouble(v, Inv)); // SQL Server counts days from 1900-01-01
            }
            return null;
        }

        public static double? AsNumber(object? v)
        {
            switch (v)
            {
                case null: case DBNull: return null;
                case long l: return l;
                case double d: return d;
                case bool b: return b ? 1 : 0;
                case string s:
                    s = s.Trim();
                    if (s.Length == 0) return null;
                    if (double.TryParse(s, NumberStyles.Float, Inv, out var r)) return r;
                    return null;
            }
            try { return Convert.ToDouble(v, Inv); } catch { return null; }
        }

        public static string? AsString(object? v)
        {
            switch (v)
            {
                case null: case DBNull: return null;
                case string s: return s;
                case double d: return d.ToString("R", Inv);
                case byte[] b: return Encoding.UTF8.GetString(b);
            }
            return Convert.ToString(v, Inv);
        }

        // The CLR type a T-SQL (or SQLite) type name maps to; null when unknown.
        public static Type? ClrType(string? typeName)
        {
            if (string.IsNullOrWhiteSpace(typeName)) return null;
            string t = BaseName(typeName!);
            switch (t)
            {
                case "UNIQUEIDENTIFIER": return typeof(Guid);
                case "DATETIME": case "DATETIME2": case "DATE": case "SMALLDATETIME": case "DATETIMEOFFSET": return typeof(DateTime);
                case "TIME": return typeof(TimeSpan);
                case "BIT": case "BOOL": case "BOOLEAN": return typeof(bool);
                case "DECIMAL": case "NUMERIC": case "MONEY": case "SMALLMONEY": return typeof(decimal);
                case "INT": case "INTEGER": return typeof(int);
                case "BIGINT": return typeof(long);
                case "SMALLINT": return typeof(short);
                case "TINYINT": return typeof(byte);
                case "FLOAT": case "REAL": case "DOUBLE": return typeof(double);
                case "NVARCHAR": case "VARCHAR": case "CHAR": case "NCHAR": case "TEXT": case "NTEXT": case "SYSNAME": case "XML": return typeof(string);
                case "VARBINARY": case "BINARY": case "IMAGE": case "BLOB": case "ROWVERSION": case "TIMESTAMP": return typeof(byte[]);
            }
            return null;
        }

        public static string BaseName(string typeName)
        {
            string t = typeName.Trim().Trim('[', ']');
            int p = t.IndexOf('(');
            if (p >= 0) t = t.Substring(0, p);
            return t.Trim().Trim('[', ']').ToUpperInvariant().Replace("DOUBLE PRECISION", "DOUBLE");
        }

        // A stored value turned into the column's CLR type (DBNull when it does not convert).
        public static object FromDb(object? raw, Type type)
        {
            if (IsNull(raw)) return DBNull.Value;
            try
            {
                if (type == typeof(string)) return AsString(raw)!;
                if (type == typeof(DateTime)) return AsDate(raw) ?? (object)DBNull.Value;
                if (type == typeof(TimeSpan)) return AsDate(raw)?.TimeOfDay ?? (object)DBNull.Value;
                if (type == typeof(Guid)) return raw is byte[] gb ? new Guid(gb) : Guid.Parse(AsString(raw)!);
                if (type == typeof(byte[])) return raw as byte[] ?? Encoding.UTF8.GetBytes(AsString(raw)!);
                if (type == typeof(bool))
                {
                    if (raw is string bs && bs.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                    if (raw is string fs && fs.Trim().Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
                    return AsNumber(raw) is double bn ? bn != 0 : (object)DBNull.Value;
                }
                if (raw is string s)
                {
                    if (!decimal.TryParse(s.Trim(), NumberStyles.Float, Inv, out var m)) return DBNull.Value;
                    raw = m;
                }
                if (type == typeof(decimal)) return raw is double d ? (decimal)d : Convert.ToDecimal(raw, Inv);
                if (raw is double dd && type != typeof(double) && type != typeof(float)) raw = Math.Truncate(dd);
                if (raw is decimal md && type != typeof(double) && type != typeof(float)) raw = decimal.Truncate(md);
                return Convert.ChangeType(raw, type, Inv);
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                return DBNull.Value;
            }
        }

        // SQL Server's name for a CLR type, for GetDataTypeName.
        public static string TSqlName(Type t)
        {
            if (t == typeof(int)) return "int";
            if (t == typeof(long)) return "bigint";
            if (t == typeof(short)) return "smallint";
            if (t == typeof(byte)) return "tinyint";
            if (t == typeof(bool)) return "bit";
            if (t == typeof(decimal)) return "decimal";
            if (t == typeof(double)) return "float";
            if (t == typeof(DateTime)) return "datetime";
            if (t == typeof(TimeSpan)) return "time";
            if (t == typeof(Guid)) return "uniqueidentifier";
            if (t == typeof(byte[])) return "varbinary";
            // Any type not listed above is reported as nvarchar, while
            // SqlDataReader.GetDataTypeName reports the column's declared server type.
            return "nvarchar";
        }
    }
}
