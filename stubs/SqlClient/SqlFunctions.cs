// Stand-in for SQL Server's built-in functions: .NET functions registered on each SQLite connection
// (CAST/CONVERT as __cast/__convert, DATEADD, DATEDIFF, DATEPART, LEN, CHARINDEX, LEFT/RIGHT, TRANSLATE, FORMAT, ...).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    internal static class SqlFunctions
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        public static void Register(SqliteConnection c)
        {
            c.CreateFunction("__cast", (object? x, string t) => Cast(x, t, null, false), true);
            c.CreateFunction("__trycast", (object? x, string t) => Cast(x, t, null, true), true);
            c.CreateFunction("__convert", (string t, object? x) => Cast(x, t, null, false), true);
            c.CreateFunction("__convert", (string t, object? x, object? style) => Cast(x, t, Style(style), false), true);
            c.CreateFunction("__tryconvert", (string t, object? x) => Cast(x, t, null, true), true);
            c.CreateFunction("__tryconvert", (string t, object? x, object? style) => Cast(x, t, Style(style), true), true);

            c.CreateFunction("DATEADD", (string part, object? n, object? d) => DateAdd(part, n, d), true);
            c.CreateFunction("DATEDIFF", (string part, object? a, object? b) => DateDiff(part, a, b), true);
            c.CreateFunction("DATEPART", (string part, object? d) => DatePart(part, d), true);
            c.CreateFunction("YEAR", (object? d) => DatePart("year", d), true);
            c.CreateFunction("MONTH", (object? d) => DatePart("month", d), true);
            c.CreateFunction("DAY", (object? d) => DatePart("day", d), true);
            c.CreateFunction("EOMONTH", (object? d) => Values.AsDate(d) is DateTime x
                ? Text(new DateTime(x.Year, x.Month, DateTime.DaysInMonth(x.Year, x.Month))) : null, true);
            c.CreateFunction("DATEFROMPARTS", (long y, long m, long d) => Text(new DateTime((int)y, (int)m, (int)d)), true);

            c.CreateFunction("LEN", (object? s) => Values.AsString(s) is string x ? x.TrimEnd(' ').Length : (long?)null, true);
            c.CreateFunction("CHARINDEX", (object? f, object? s) => CharIndex(f, s, 1), true);
            c.CreateFunction("CHARINDEX", (object? f, object? s, long start) => CharIndex(f, s, start), true);
            // LEFT and RIGHT treat a negative length as zero here, where SQL Server raises an
            // invalid length error.
            c.CreateFunction("__left", (object? s, long n) => Values.AsString(s) is string x ? x.Substring(0, (int)Math.Min(Math.Max(n, 0), x.Length)) : null, true);
            c.CreateFunction("__right", (object? s, long n) => Values.AsString(s) is string x ? x.Substring(x.Length - (int)Math.Min(Math.Max(n, 0), x.Length)) : null, true);
            c.CreateFunction("TRANSLATE", (object? s, string from, string to) => Translate(Values.AsString(s), from, to), true);
            c.CreateFunction("NCHAR", (long n) => ((char)n).ToString(), true);
            c.CreateFunction("SPACE", (long n) => new string(' ', (int)Math.Max(n, 0)), true);
            c.CreateFunction("REPLICATE", (object? s, long n) => Values.AsString(s) is string x ? string.Concat(Enumerable.Repeat(x, (int)Math.Max(n, 0))) : null, true);
            c.CreateFunction("REVERSE", (object? s) => Values.AsString(s) is string x ? new string(x.Reverse().ToArray()) : null, true);
            c.CreateFunction("CONCAT", (object?[] args) => string.Concat(args.Select(a => Values.AsString(a) ?? "")), true);
            c.CreateFunction("FORMAT", (object? v, string f) => Format(v, f, null), true);
            c.CreateFunction("FORMAT", (object? v, string f, string culture) => Format(v, f, culture), true);
            c.CreateFunction("ISNUMERIC", (object? v) => v is long || v is double || Values.AsNumber(v) != null ? 1L : 0L, true);

            // SQRT, LOG and LOG10 return NaN or infinity for out-of-range input here, where SQL
            // Server raises an invalid floating point operation error.
            c.CreateFunction("POWER", (double x, double y) => Math.Pow(x, y), true);
            c.CreateFunction("SQRT", (double x) => Math.Sqrt(x), true);
            c.CreateFunction("SQUARE", (double x) => x * x, true);
            c.CreateFunction("FLOOR", (double x) => Math.Floor(x), true);
            c.CreateFunction("CEILING", (double x) => Math.Ceiling(x), true);
            c.CreateFunction("LOG", (double x) => Math.Log(x), true);
            c.CreateFunction("LOG", (double x, double b) => Math.Log(x, b), true);
            c.CreateFunction("LOG10", (double x) => Math.Log10(x), true);
            c.CreateFunction("EXP", (double x) => Math.Exp(x), true);
            c.CreateFunction("PI", () => Math.PI, true);

            // STDEV / STDEVP / VAR / VARP as aggregates (NULLs are skipped, as in SQL Server)
            AddSpread(c, "STDEV", (ss, n) => n > 1 ? Math.Sqrt(ss / (n - 1)) : (double?)null);
            AddSpread(c, "STDEVP", (ss, n) => n > 0 ? Math.Sqrt(ss / n) : (double?)null);
            AddSpread(c, "VAR", (ss, n) => n > 1 ? ss / (n - 1) : (double?)null);
            AddSpread(c, "VARP", (ss, n) => n > 0 ? ss / n : (double?)null);
        }

        static void AddSpread(SqliteConnection c, string name, Func<double, int, double?> result)
        {
            // the accumulator is a value: (count, sum, sum of squares)
            c.CreateAggregate(name, (N: 0, Sum: 0.0, Squares: 0.0),
                ((int N, double Sum, double Squares) acc, object? v) => Values.AsNumber(v) is double d ? (acc.N + 1, acc.Sum + d, acc.Squares + d * d) : acc,
                acc => acc.N == 0 ? null : result(Math.Max(0, acc.Squares - acc.Sum * acc.Sum / acc.N), acc.N));
        }

        static string Text(DateTime d) => d.ToString(Values.DateFormat, Inv);

        static int? Style(object? s) => Values.AsNumber(s) is double d ? (int)d : (int?)null;

        // CAST / CONVERT / TRY_CAST / TRY_CONVERT to a T-SQL type, giving the SQLite storage form.
        public static object? Cast(object? x, string type, int? style, bool tryOnly)
        {
            if (Values.IsNull(x)) return null;
            string t = Values.BaseName(type);
            int[] args = TypeArgs(type);
            object? r = null;
            switch (t)
            {
                case "DATE":
                    r = ParseDate(x, style) is DateTime d ? Text(d.Date) : null; break;
                // The value is not rounded here, whereas SQL Server rounds SMALLDATETIME to the
                // minute and DATETIME to steps of about 3 ms.
                case "DATETIME": case "DATETIME2": case "SMALLDATETIME": case "DATETIMEOFFSET":
                    r = ParseDate(x, style) is DateTime dt ? Text(dt) : null; break;
                case "TIME":
                    // Only whole seconds are kept, whereas SQL Server's TIME keeps fractional
                    // seconds.
                    r = ParseDate(x, style) is DateTime tm ? tm.ToString("HH:mm:ss", Inv) : null; break;
                case "INT": case "INTEGER": case "BIGINT": case "SMALLINT": case "TINYINT":
                    r = Values.AsNumber(x) is double n ? (long)Math.Truncate(n) : (long?)null; break;
                case "BIT":
                    if (x is string bs && bs.Trim().Equals("true", StringComparison.OrdinalIgnoreCase)) r = 1L;
                    else if (x is string fs && fs.Trim().Equals("false", StringComparison.OrdinalIgnoreCase)) r = 0L;
                    else r = Values.AsNumber(x) is double b ? (b != 0 ? 1L : 0L) : (long?)null;
                    break;
                case "DECIMAL": case "NUMERIC":
                    r = Values.AsNumber(x) is double m ? Math.Round(m, args.Length > 1 ? args[1] : 0, MidpointRounding.AwayFromZero) : (double?)null; break;
                case "MONEY": case "SMALLMONEY":
                    r = Values.AsNumber(x) is double mo ? Math.Round(mo, 4, MidpointRounding.AwayFromZero) : (double?)null; break;
                // REAL stays double precision here, whereas SQL Server stores it in single
                // precision.
                case "FLOAT": case "REAL":
                    r = Values.AsNumber(x); break;
                case "NVARCHAR": case "VARCHAR": case "CHAR": case "NCHAR": case "TEXT": case "NTEXT": case "SYSNAME":
                    string s = style.HasValue && x is string ds && Values.AsDate(ds) is DateTime sd ? DateStyle(sd, style.Value) : Values.AsString(x)!;
                    // Without a length the text is not cut, whereas SQL Server's CAST and CONVERT
                    // cut it to 30 characters.
                    r = args.Length > 0 && args[0] > 0 && s.Length > args[0] ? s.Substring(0, args[0]) : s;
                    break;
                case "UNIQUEIDENTIFIER":
                    r = Guid.TryParse(Values.AsString(x), out var g) ? g.ToString("D") : null; break;
                case "VARBINARY": case "BINARY":
                    // Text becomes UTF-8 bytes here, whereas SQL Server encodes NVARCHAR as UTF-16
                    // and VARCHAR in the collation's code page.
                    r = x is byte[] ? x : Encoding.UTF8.GetBytes(Values.AsString(x)!); break;
                default:
                    throw new InvalidOperationException($"Type {type} is not a defined system type.");
            }
            if (r == null && !tryOnly)
                throw new InvalidCastException($"Conversion failed when converting the value '{Values.AsString(x)}' to data type {type.ToLowerInvariant()}.");
            return r;
        }

        static int[] TypeArgs(string type)
        {
            int p = type.IndexOf('(');
            if (p < 0) return new int[0];
            return type.Substring(p + 1).TrimEnd(')', ' ').Split(',')
                .Select(a => int.TryParse(a.Trim(), out var n) ? n : -1).ToArray();
        }

        static DateTime? ParseDate(object? x, int? style)
        {
            // Only styles 101 and 103 change how text is read as a date here, whereas SQL Server
            // also honours other styles, such as 104, when parsing.
            if (style == 103 && x is string s && DateTime.TryParseExact(s.Trim(), new[] { "dd/MM/yyyy", "d/M/yyyy" }, Inv, DateTimeStyles.None, out var d))
                return d;
            if (style == 101 && x is string u && DateTime.TryParseExact(u.Trim(), new[] { "MM/dd/yyyy", "M/d/yyyy" }, Inv, DateTimeStyles.None, out d))
                return d;
            return Values.AsDate(x);
        }

        static string DateStyle(DateTime d, int style)
        {
            switch (style)
            {
                case 23: return d.ToString("yyyy-MM-dd", Inv);
                case 120: case 20: return d.ToString("yyyy-MM-dd HH:mm:ss", Inv);
                case 121: case 21: return d.ToString("yyyy-MM-dd HH:mm:ss.fff", Inv);
                case 126: case 127: return d.ToString("yyyy-MM-ddTHH:mm:ss.fff", Inv);
                case 108: case 8: return d.ToString("HH:mm:ss", Inv);
                case 103: return d.ToString("dd/MM/yyyy", Inv);
                case 101: return d.ToString("MM/dd/yyyy", Inv);
                case 112: return d.ToString("yyyyMMdd", Inv);
                case 111: return d.ToString("yyyy/MM/dd", Inv);
                case 114: return d.ToString("HH:mm:ss:fff", Inv);
            }
            return Text(d);
        }

        static string Part(string p)
        {
            switch (p.Trim().ToLowerInvariant())
            {
                case "year": case "yy": case "yyyy": return "year";
                case "quarter": case "qq": case "q": return "quarter";
                case "month": case "mm": case "m": return "month";
                case "dayofyear": case "dy": case "y": return "dayofyear";
                case "day": case "dd": case "d": return "day";
                case "week": case "wk": case "ww": return "week";
                case "weekday": case "dw": case "w": return "weekday";
                case "hour": case "hh": return "hour";
                case "minute": case "mi": case "n": return "minute";
                case "second": case "ss": case "s": return "second";
                case "millisecond": case "ms": return "millisecond";
            }
            // Parts such as microsecond, nanosecond and iso_week, which SQL Server accepts, throw
            // here.
            throw new InvalidOperationException($"'{p}' is not a recognized datepart option.");
        }

        static string? DateAdd(string part, object? n, object? d)
        {
            if (Values.AsDate(d) is not DateTime x || Values.AsNumber(n) is not double k) return null;
            int i = (int)Math.Truncate(k);
            switch (Part(part))
            {
                case "year": return Text(x.AddYears(i));
                case "quarter": return Text(x.AddMonths(3 * i));
                case "month": return Text(x.AddMonths(i));
                case "week": return Text(x.AddDays(7 * i));
                case "hour": return Text(x.AddHours(i));
                case "minute": return Text(x.AddMinutes(i));
                case "second": return Text(x.AddSeconds(i));
                case "millisecond": return Text(x.AddMilliseconds(i));
                default: return Text(x.AddDays(i));
            }
        }

        // Counts the boundaries crossed between a and b, as SQL Server does.
        static long? DateDiff(string part, object? a, object? b)
        {
            if (Values.AsDate(a) is not DateTime x || Values.AsDate(b) is not DateTime y) return null;
            long Units(long ticksPerUnit) => y.Ticks / ticksPerUnit - x.Ticks / ticksPerUnit;
            switch (Part(part))
            {
                case "year": return y.Year - x.Year;
                case "quarter": return (y.Year * 4 + (y.Month - 1) / 3) - (x.Year * 4 + (x.Month - 1) / 3);
                case "month": return (y.Year * 12 + y.Month) - (x.Year * 12 + x.Month);
                case "week": return (y.Date.AddDays(-(int)y.DayOfWeek) - x.Date.AddDays(-(int)x.DayOfWeek)).Days / 7;
                case "hour": return Units(TimeSpan.TicksPerHour);
                case "minute": return Units(TimeSpan.TicksPerMinute);
                case "second": return Units(TimeSpan.TicksPerSecond);
                case "millisecond": return Units(TimeSpan.TicksPerMillisecond);
                default: return (y.Date - x.Date).Days;
            }
        }

        static long? DatePart(string part, object? d)
        {
            if (Values.AsDate(d) is not DateTime x) return null;
            switch (Part(part))
            {
                case "year": return x.Year;
                case "quarter": return (x.Month - 1) / 3 + 1;
                case "month": return x.Month;
                case "dayofyear": return x.DayOfYear;
                // Week and weekday count Sunday as the first day, as SQL Server does with its
                // default DATEFIRST of 7, and SET DATEFIRST has no effect here.
                case "week": return (x.DayOfYear - 1 + (int)new DateTime(x.Year, 1, 1).DayOfWeek) / 7 + 1;
                case "weekday": return (int)x.DayOfWeek + 1;
                case "hour": return x.Hour;
                case "minute": return x.Minute;
                case "second": return x.Second;
                case "millisecond": return x.Millisecond;
                default: return x.Day;
            }
        }

        static long? CharIndex(object? find, object? s, long start)
        {
            string? f = Values.AsString(find), t = Values.AsString(s);
            if (f == null || t == null) return null;
            int from = (int)Math.Max(start - 1, 0);
            if (from > t.Length) return 0;
            return t.IndexOf(f, from, StringComparison.OrdinalIgnoreCase) + 1;
        }

        static string? Translate(string? s, string from, string to)
        {
            if (s == null) return null;
            if (from.Length != to.Length) throw new InvalidOperationException("The second and third arguments of the TRANSLATE built-in function must contain an equal number of characters.");
            var sb = new StringBuilder(s.Length);
            foreach (char ch in s)
            {
                int i = from.IndexOf(ch);
                sb.Append(i >= 0 ? to[i] : ch);
            }
            return sb.ToString();
        }

        static string? Format(object? v, string format, string? culture)
        {
            if (Values.IsNull(v)) return null;
            var ci = culture == null ? Inv : CultureInfo.GetCultureInfo(culture);
            if (v is string s)
            {
                if (Values.AsNumber(s) is double sn) return sn.ToString(format, ci);
                if (Values.AsDate(s) is DateTime d) return d.ToString(format, ci);
                return s;
            }
            if (v is long l) return l.ToString(format, ci);
            if (v is double dbl) return ((decimal)dbl).ToString(format, ci);
            return Values.AsString(v);
        }
    }
}
