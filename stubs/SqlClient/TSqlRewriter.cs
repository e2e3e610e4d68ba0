// Stand-in for SQL Server's T-SQL dialect: rewrites one T-SQL statement into SQLite's dialect
// (names, table hints, TOP, CAST/CONVERT, T-SQL functions, DDL) and reads the column types a statement casts to.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Data.SqlClient
{
    internal static class TSqlRewriter
    {
        const string Now = "strftime('%Y-%m-%d %H:%M:%f','now','localtime')";
        const string UtcNow = "strftime('%Y-%m-%d %H:%M:%f','now')";
        const string NewId = "lower(hex(randomblob(4))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(2))||'-'||hex(randomblob(6)))";

        static readonly string[] TableContext = { "FROM", "JOIN", "INTO", "UPDATE", "TABLE", "EXEC", "EXECUTE", "PROC", "PROCEDURE", "REFERENCES", "VIEW" };
        static readonly string[] DateParts = { "DATEADD", "DATEDIFF", "DATEPART", "DATENAME", "DATEDIFF_BIG" };
        static readonly string[] ClauseEnd = { "FROM", "INTO", "WHERE", "GROUP", "ORDER", "HAVING", "UNION", "EXCEPT", "INTERSECT", "OPTION", ";" };

        // Rewrites a T-SQL statement. tableVars maps @table variables to temp table names; used gets the @variables left as parameters.
        public static string Translate(List<Token> input, IDictionary<string, string> tableVars, List<string> used, Func<string, string?>? varType = null)
        {
            var t = new List<Token>(input);
            StripHints(t);
            Names(t);
            Variables(t, tableVars);
            SelectInto(t);
            Output(t);
            Ddl(t);
            DateLiterals(t);
            Top(t);
            OffsetFetch(t);
            Concat(t, varType ?? (_ => null));
            t = Functions(t);
            foreach (var v in t.Where(x => x.Kind == Tk.Var)) if (!used.Contains(v.Text, StringComparer.OrdinalIgnoreCase)) used.Add(v.Text);
            return TSqlTokens.Join(t);
        }

        // WITH (NOLOCK), WITH (INDEX(..)), OPTION (..), WITH TIES: dropped.
        static void StripHints(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if ((t[i].Is("WITH") || t[i].Is("OPTION")) && i + 1 < t.Count && t[i + 1].Is("("))
                {
                    int close = TSqlTokens.Close(t, i + 1);
                    t.RemoveRange(i, close - i + 1);
                    i--;
                }
                else if (t[i].Is("WITH") && i + 1 < t.Count && t[i + 1].Is("TIES")) { t.RemoveRange(i, 2); i--; }
                else if (t[i].Is("(") && i + 2 < t.Count && t[i + 1].IsAny("NOLOCK", "READPAST", "UPDLOCK", "ROWLOCK", "HOLDLOCK") && t[i + 2].Is(")")) { t.RemoveRange(i, 3); i--; }
            }
        }

        // [db].[dbo].T, dbo.T, db..T -> T; schema.T after FROM/JOIN/INTO/UPDATE/... -> T.
        static void Names(List<Token> t)
        {
            for (int i = 0; i + 1 < t.Count; i++)
            {
                if (t[i].IsNameLike && t[i].Bare.Equals("dbo", StringComparison.OrdinalIgnoreCase) && t[i + 1].Is(".")
                    && !(i > 0 && t[i - 1].Is(".")))
                {
                    t.RemoveRange(i, 2);
                    i--;
                    continue;
                }
                if (t[i].IsNameLike && t[i + 1].Is(".") && i + 2 < t.Count && (t[i + 2].Is(".") || (t[i + 2].IsNameLike && t[i + 2].Bare.Equals("dbo", StringComparison.OrdinalIgnoreCase) && i + 3 < t.Count && t[i + 3].Is("."))))
                {
                    // db.dbo.T or db..T
                    int j = i + 2;
                    if (t[j].IsNameLike) j += 2; else j += 1;
                    t.RemoveRange(i, j - i);
                    i--;
                    continue;
                }
                if (i > 0 && t[i - 1].Kind == Tk.Word && t[i - 1].IsAny(TableContext) && t[i].IsNameLike && t[i + 1].Is(".")
                    && i + 2 < t.Count && t[i + 2].IsNameLike && !(i + 3 < t.Count && t[i + 3].Is(".")))
                {
                    t.RemoveRange(i, 2);
                }
            }
        }

        static void Variables(List<Token> t, IDictionary<string, string> tableVars)
        {
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                if (k.Kind == Tk.Temp) t[i] = new Token(Tk.Name, "[" + k.Text + "]", k.Pos);
                else if (k.Kind == Tk.Var)
                {
                    if (tableVars.TryGetValue(k.Text, out var table)) t[i] = new Token(Tk.Name, "[" + table + "]", k.Pos);
                    else if (k.Text.StartsWith("@@"))
                    {
                        string sys = k.Text.ToUpperInvariant();
                        if (sys == "@@IDENTITY") { t.RemoveAt(i); t.InsertRange(i, TSqlTokens.Read("last_insert_rowid()")); }
                        else if (sys == "@@ROWCOUNT") t[i] = new Token(Tk.Var, "@__rowcount");
                        else if (sys == "@@ERROR") t[i] = new Token(Tk.Var, "@__error_number");
                        else t[i] = new Token(Tk.Number, "0");
                    }
                }
            }
        }

        // SELECT ... INTO T FROM ... -> CREATE TABLE T AS SELECT ... FROM ...
        static void SelectInto(List<Token> t)
        {
            if (t.Count == 0 || !t[0].Is("SELECT")) return;
            int depth = 0;
            for (int i = 1; i + 1 < t.Count; i++)
            {
                if (t[i].Is("(")) depth++;
                else if (t[i].Is(")")) depth--;
                else if (depth == 0 && t[i].Is("FROM")) return;
                else if (depth == 0 && t[i].Is("INTO"))
                {
                    var target = t[i + 1];
                    t.RemoveRange(i, 2);
                    bool temp = target.Bare.StartsWith("#");
                    t.InsertRange(0, new[] { new Token(Tk.Word, "CREATE"), new Token(Tk.Word, temp ? "TEMP" : ""), new Token(Tk.Word, "TABLE"), target, new Token(Tk.Word, "AS") }.Where(x => x.Text != ""));
                    return;
                }
            }
        }

        // INSERT/UPDATE/DELETE ... OUTPUT INSERTED.a, DELETED.b ... -> ... RETURNING a, b
        static void Output(List<Token> t)
        {
            if (t.Count == 0 || !t[0].IsAny("INSERT", "UPDATE", "DELETE")) return;
            int depth = 0, at = -1;
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Is("(")) depth++;
                else if (t[i].Is(")")) depth--;
                else if (depth == 0 && t[i].Is("OUTPUT")) { at = i; break; }
            }
            if (at < 0) return;
            int end = at + 1;
            for (depth = 0; end < t.Count; end++)
            {
                if (t[end].Is("(")) depth++;
                else if (t[end].Is(")")) depth--;
                else if (depth == 0 && t[end].IsAny("VALUES", "SELECT", "FROM", "WHERE", "DEFAULT", ";")) break;
            }
            var cols = t.GetRange(at + 1, end - at - 1);
            t.RemoveRange(at, end - at);
            // SQL Server's UPDATE ... OUTPUT DELETED.col gives the value from before the change.
            // Here the prefix is stripped and SQLite's RETURNING reports the row after the update,
            // so DELETED and INSERTED columns give the same new value.
            for (int i = 0; i + 1 < cols.Count; i++)
                if (cols[i].IsAny("INSERTED", "DELETED") && cols[i + 1].Is(".")) cols.RemoveRange(i, 2);
            int stop = t.Count > 0 && t[t.Count - 1].Is(";") ? t.Count - 1 : t.Count;
            t.Insert(stop, new Token(Tk.Word, "RETURNING"));
            t.InsertRange(stop + 1, cols);
        }

        // '2024-05-01' and '2024-05-01 10:00:00' become the stored date text '2024-05-01 00:00:00.000'.
        static void DateLiterals(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Kind != Tk.String) continue;
                string v = t[i].Text.Substring(1, t[i].Text.Length - 2);
                if (System.Text.RegularExpressions.Regex.IsMatch(v, @"^\d{4}-\d{2}-\d{2}([ T]\d{2}:\d{2}(:\d{2}(\.\d{1,3})?)?)?$") && Values.AsDate(v) is DateTime d)
                    t[i] = new Token(Tk.String, "'" + d.ToString(Values.DateFormat, System.Globalization.CultureInfo.InvariantCulture) + "'", t[i].Pos);
            }
        }

        // CREATE TABLE / CREATE INDEX: IDENTITY, (MAX), CLUSTERED, ON [PRIMARY], INCLUDE (..), COLLATE, DEFAULT f().
        static void Ddl(List<Token> t)
        {
            if (t.Count < 3 || !(t[0].Is("CREATE") || t[0].Is("ALTER"))) return;
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].IsAny("CLUSTERED", "NONCLUSTERED", "ROWGUIDCOL")) { t.RemoveAt(i--); continue; }
                if (t[i].Is("(") && i + 2 < t.Count && t[i + 1].Is("MAX") && t[i + 2].Is(")")) { t.RemoveRange(i, 3); i--; continue; }
                if ((t[i].Is("ON") || t[i].Is("TEXTIMAGE_ON")) && i + 1 < t.Count && t[i + 1].Bare.Equals("PRIMARY", StringComparison.OrdinalIgnoreCase)) { t.RemoveRange(i, 2); i--; continue; }
                if (t[i].Is("INCLUDE") && i + 1 < t.Count && t[i + 1].Is("(")) { t.RemoveRange(i, TSqlTokens.Close(t, i + 1) - i + 1); i--; continue; }
                if (t[i].Is("COLLATE") && i + 1 < t.Count && !t[i + 1].IsAny("NOCASE", "BINARY", "RTRIM")) { t[i + 1] = new Token(Tk.Word, t[i + 1].Text.Contains("_CS_") ? "BINARY" : "NOCASE"); continue; }
                if (t[i].Is("DEFAULT") && i + 2 < t.Count && t[i + 1].Kind == Tk.Word && t[i + 2].Is("("))
                {
                    int close = TSqlTokens.Close(t, i + 2);
                    t.Insert(close + 1, new Token(Tk.Sym, ")"));
                    t.Insert(i + 1, new Token(Tk.Sym, "("));
                }
            }
            if (t[0].Is("CREATE") && t[1].Is("TABLE") && t[2].Kind == Tk.Name && t[2].Text.StartsWith("[#"))
                t.Insert(1, new Token(Tk.Word, "TEMP"));
            int tableAt = t.FindIndex(x => x.Is("TABLE"));
            if (!t[0].Is("CREATE") || tableAt < 0 || tableAt > 2) return;
            int open = t.FindIndex(tableAt, x => x.Is("("));
            if (open < 0) return;
            int end = TSqlTokens.Close(t, open);
            var defs = TSqlTokens.SplitCommas(t, open + 1, end);
            foreach (var d in defs)
            {
                // SQL Server compares text without regard to case: so do these columns
                if (d.Count > 1 && d[0].IsNameLike && d[1].IsAny("NVARCHAR", "VARCHAR", "NCHAR", "CHAR", "NTEXT", "TEXT", "SYSNAME") && !d.Any(x => x.Is("COLLATE")))
                {
                    int at = d.Count > 2 && d[2].Is("(") ? TSqlTokens.Close(d, 2) + 1 : 2;
                    d.InsertRange(at, TSqlTokens.Read("COLLATE NOCASE"));
                }
            }
            var identity = defs.FirstOrDefault(d => d.Any(x => x.Is("IDENTITY")));
            bool keyIdentity = identity != null && MakeIdentity(defs, identity);
            var body = new List<Token>();
            foreach (var d in defs) { if (body.Count > 0) body.Add(new Token(Tk.Sym, ",")); body.AddRange(d); }
            t.RemoveRange(open + 1, end - open - 1);
            t.InsertRange(open + 1, body);
            // an IDENTITY column that is not the key: numbered after each insert by a trigger
            if (identity != null && !keyIdentity)
            {
                string table = t[tableAt + 1].Text, column = identity[0].Text;
                t.AddRange(TSqlTokens.Read($"; CREATE TRIGGER [__identity_{t[tableAt + 1].Bare}] AFTER INSERT ON {table} WHEN NEW.{column} IS NULL BEGIN " +
                    $"UPDATE {table} SET {column} = (SELECT IFNULL(MAX({column}), 0) + 1 FROM {table}) WHERE rowid = NEW.rowid; END"));
            }
        }

        // Id INT IDENTITY(1,1) [PRIMARY KEY] -> Id INTEGER PRIMARY KEY AUTOINCREMENT (also when the key is a table constraint).
        static bool MakeIdentity(List<List<Token>> defs, List<Token> identity)
        {
            string idName = identity[0].Bare;
            var pk = defs.FirstOrDefault(d => d != identity && d.Any(x => x.Is("PRIMARY")));
            bool pkIsIdentity = identity.Any(x => x.Is("PRIMARY"));
            if (pk != null)
            {
                int p = pk.FindIndex(x => x.Is("("));
                var cols = p < 0 ? new List<Token>() : pk.Skip(p + 1).Where(x => x.IsNameLike && !x.IsAny("ASC", "DESC")).ToList();
                if (cols.Count == 1 && cols[0].Bare.Equals(idName, StringComparison.OrdinalIgnoreCase)) { defs.Remove(pk); pkIsIdentity = true; }
            }
            // In SQL Server, IDENTITY(seed, increment) starts numbering at the seed and steps by
            // the increment, for example IDENTITY(100,5) gives 100, 105, 110. Here both numbers
            // are dropped, so the key column is numbered by SQLite's rowid, and the non-key column
            // by MAX+1 in the trigger below.
            var column = new List<Token> { identity[0], new Token(Tk.Word, "INTEGER") };
            if (pkIsIdentity) column.AddRange(TSqlTokens.Read("PRIMARY KEY AUTOINCREMENT"));
            defs[defs.IndexOf(identity)] = column;
            return pkIsIdentity;
        }

        // SELECT [DISTINCT] TOP n | TOP (expr) ... -> SELECT ... LIMIT (expr), at the end of that SELECT.
        static void Top(List<Token> t)
        {
            for (int s = 0; s < t.Count; s++)
            {
                if (!t[s].Is("SELECT")) continue;
                int k = s + 1;
                if (k < t.Count && t[k].IsAny("DISTINCT", "ALL")) k++;
                if (k >= t.Count || !t[k].Is("TOP")) continue;
                List<Token> expr;
                int after;
                if (t[k + 1].Is("("))
                {
                    int close = TSqlTokens.Close(t, k + 1);
                    expr = t.GetRange(k + 2, close - k - 2);
                    after = close + 1;
                }
                else { expr = new List<Token> { t[k + 1] }; after = k + 2; }
                // SQL Server's TOP n PERCENT returns n percent of the rows. Here PERCENT is
                // skipped, so the LIMIT that follows caps the result at n rows; TOP 10 PERCENT of
                // 500 rows gives 10 rows, not 50.
                if (after < t.Count && t[after].Is("PERCENT")) after++;
                t.RemoveRange(k, after - k);
                int depth = 0, end = t.Count;
                for (int j = s + 1; j < t.Count; j++)
                {
                    if (t[j].Is("(")) depth++;
                    else if (t[j].Is(")")) { if (depth == 0) { end = j; break; } depth--; }
                    else if (depth == 0 && t[j].Is(";")) { end = j; break; }
                }
                var limit = new List<Token> { new Token(Tk.Word, "LIMIT"), new Token(Tk.Sym, "(") };
                limit.AddRange(expr);
                limit.Add(new Token(Tk.Sym, ")"));
                t.InsertRange(end, limit);
            }
        }

        // OFFSET n ROWS [FETCH NEXT m ROWS ONLY] -> LIMIT m OFFSET n
        static void OffsetFetch(List<Token> t)
        {
            int o = t.FindIndex(x => x.Is("OFFSET"));
            if (o < 0) return;
            int rows = t.FindIndex(o, x => x.IsAny("ROWS", "ROW"));
            if (rows < 0) return;
            var n = t.GetRange(o + 1, rows - o - 1);
            List<Token> m = TSqlTokens.Read("-1");
            int end = rows + 1;
            if (end < t.Count && t[end].Is("FETCH"))
            {
                int rows2 = t.FindIndex(end, x => x.IsAny("ROWS", "ROW"));
                m = t.GetRange(end + 2, rows2 - end - 2);
                end = rows2 + 2;
            }
            t.RemoveRange(o, end - o);
            var repl = new List<Token> { new Token(Tk.Word, "LIMIT"), new Token(Tk.Sym, "(") };
            repl.AddRange(m);
            repl.AddRange(new[] { new Token(Tk.Sym, ")"), new Token(Tk.Word, "OFFSET"), new Token(Tk.Sym, "(") });
            repl.AddRange(n);
            repl.Add(new Token(Tk.Sym, ")"));
            t.InsertRange(o, repl);
        }

        // CAST/CONVERT and the T-SQL functions SQLite lacks or spells differently.
        static List<Token> Functions(List<Token> t)
        {
            var o = new List<Token>();
            for (int i = 0; i < t.Count; i++)
            {
                var k = t[i];
                bool call = k.Kind == Tk.Word && i + 1 < t.Count && t[i + 1].Is("(");
                if (!call) { o.Add(k); continue; }
                string name = k.Text.ToUpperInvariant();
                int close = TSqlTokens.Close(t, i + 1);
                switch (name)
                {
                    case "CAST": case "TRY_CAST":
                    {
                        var inner = t.GetRange(i + 2, close - i - 2);
                        int depth = 0, asAt = -1;
                        for (int j = 0; j < inner.Count; j++)
                        {
                            if (inner[j].Is("(")) depth++;
                            else if (inner[j].Is(")")) depth--;
                            else if (depth == 0 && inner[j].Is("AS")) asAt = j;
                        }
                        o.Add(new Token(Tk.Word, name == "CAST" ? "__cast" : "__trycast"));
                        o.Add(new Token(Tk.Sym, "("));
                        o.AddRange(Functions(inner.GetRange(0, asAt)));
                        o.Add(new Token(Tk.Sym, ","));
                        o.Add(Literal(TypeText(inner.Skip(asAt + 1))));
                        o.Add(new Token(Tk.Sym, ")"));
                        i = close;
                        continue;
                    }
                    case "CONVERT": case "TRY_CONVERT":
                    {
                        var parts = TSqlTokens.SplitCommas(t, i + 2, close);
                        o.Add(new Token(Tk.Word, name == "CONVERT" ? "__convert" : "__tryconvert"));
                        o.Add(new Token(Tk.Sym, "("));
                        o.Add(Literal(TypeText(parts[0])));
                        foreach (var p in parts.Skip(1)) { o.Add(new Token(Tk.Sym, ",")); o.AddRange(Functions(p)); }
                        o.Add(new Token(Tk.Sym, ")"));
                        i = close;
                        continue;
                    }
                    // SYSDATETIMEOFFSET in SQL Server carries the time zone offset. Here it gives
                    // the same local date text as GETDATE, with no offset.
                    case "GETDATE": case "SYSDATETIME": case "CURRENT_TIMESTAMP": case "SYSDATETIMEOFFSET":
                        o.AddRange(TSqlTokens.Read(Now)); i = close; continue;
                    case "GETUTCDATE": case "SYSUTCDATETIME":
                        o.AddRange(TSqlTokens.Read(UtcNow)); i = close; continue;
                    case "NEWID":
                        o.AddRange(TSqlTokens.Read(NewId)); i = close; continue;
                    // IDENT_CURRENT('T') in SQL Server returns the last identity value for table T
                    // from any session. Here its argument is ignored and it becomes
                    // last_insert_rowid(), the rowid of this connection's most recent insert into
                    // any table.
                    case "SCOPE_IDENTITY": case "IDENT_CURRENT":
                        o.AddRange(TSqlTokens.Read("last_insert_rowid()")); i = close; continue;
                    case "OBJECT_ID":
                    {
                        // OBJECT_ID('[db].dbo.T') / OBJECT_ID('tempdb..#t'): 1 when SQLite has that table, view or index, else NULL
                        string obj = t[i + 2].Kind == Tk.String ? t[i + 2].Text.Trim('\'').Replace("''", "'") : "";
                        // SQL Server resolves the database and schema parts of the name. Here they
                        // are cut off at the last '.', so a table of the same name in any database
                        // or schema matches. The result is 1 rather than the object's id number.
                        obj = obj.Substring(obj.LastIndexOf('.') + 1).Trim('[', ']');
                        string q = "'" + obj.Replace("'", "''") + "'";
                        o.AddRange(TSqlTokens.Read($"(SELECT 1 FROM (SELECT name FROM sqlite_master UNION ALL SELECT name FROM sqlite_temp_master) WHERE name = {q} COLLATE NOCASE LIMIT 1)"));
                        i = close;
                        continue;
                    }
                    case "ERROR_MESSAGE": o.Add(new Token(Tk.Var, "@__error_message")); i = close; continue;
                    case "ERROR_NUMBER": o.Add(new Token(Tk.Var, "@__error_number")); i = close; continue;
                    // SQL Server's ISNULL converts its result to the type of the first argument.
                    // SQLite's IFNULL returns the second argument unchanged, so ISNULL(@shortText,
                    // 'a long default') is not cut to the first argument's length here.
                    case "ISNULL": o.Add(new Token(Tk.Word, "IFNULL")); continue;
                    case "LEFT": o.Add(new Token(Tk.Word, "__left")); continue;
                    case "RIGHT": o.Add(new Token(Tk.Word, "__right")); continue;
                    case "COUNT_BIG": o.Add(new Token(Tk.Word, "COUNT")); continue;
                    case "STRING_AGG": o.Add(new Token(Tk.Word, "group_concat")); continue;
                    case "CEILING": case "CEIL": o.Add(new Token(Tk.Word, "CEILING")); continue;
                }
                if (Array.IndexOf(DateParts, name) >= 0 && i + 2 < t.Count && t[i + 2].IsNameLike)
                {
                    o.Add(k);
                    o.Add(t[i + 1]);
                    o.Add(Literal(t[i + 2].Bare));
                    i += 2;
                    continue;
                }
                o.Add(k);
            }
            return o;
        }

        static readonly string[] StringFunctions =
        {
            "LEFT", "RIGHT", "SUBSTRING", "REPLACE", "LTRIM", "RTRIM", "TRIM", "UPPER", "LOWER", "CONCAT", "FORMAT", "REPLICATE",
            "SPACE", "STUFF", "REVERSE", "TRANSLATE", "NCHAR", "CHAR", "STRING_AGG", "QUOTENAME"
        };
        static readonly string[] CharTypes = { "NVARCHAR", "VARCHAR", "NCHAR", "CHAR", "NTEXT", "TEXT", "SYSNAME" };

        // '+' joins strings when an operand is plainly a string (a literal, a string function, a cast to a character type,
        // a character variable): SQLite's '||'.
        static void Concat(List<Token> t, Func<string, string?> varType)
        {
            for (int i = 1; i + 1 < t.Count; i++)
            {
                if (!t[i].Is("+")) continue;
                int open = -1;
                if (t[i - 1].Is(")"))
                {
                    int depth = 0;
                    for (int j = i - 1; j >= 0; j--)
                    {
                        if (t[j].Is(")")) depth++;
                        else if (t[j].Is("(") && --depth == 0) { open = j; break; }
                    }
                }
                bool left = Stringy(t, i - 1, open, varType);
                bool right = t[i + 1].Kind == Tk.Word && i + 2 < t.Count && t[i + 2].Is("(")
                    ? Stringy(t, TSqlTokens.Close(t, i + 2), i + 2, varType)
                    : Stringy(t, i + 1, -1, varType);
                if (left || right) t[i] = new Token(Tk.Sym, "||");
            }
        }

        // Is the operand ending at 'last' (a call whose '(' is at 'open', or a single token) a string?
        static bool Stringy(List<Token> t, int last, int open, Func<string, string?> varType)
        {
            var x = t[last];
            if (open < 0)
                return x.Kind == Tk.String || (x.Kind == Tk.Var && varType(x.Text) is string vt && CharTypes.Contains(Values.BaseName(vt)));
            if (open == 0 || t[open - 1].Kind != Tk.Word) return false;
            string name = t[open - 1].Text.ToUpperInvariant();
            if (StringFunctions.Contains(name)) return true;
            if (name == "CAST" || name == "TRY_CAST")
            {
                int asAt = t.FindLastIndex(last, last - open, k => k.Is("AS"));
                return asAt > 0 && CharTypes.Contains(t[asAt + 1].Bare.ToUpperInvariant());
            }
            if (name == "CONVERT" || name == "TRY_CONVERT") return CharTypes.Contains(t[open + 1].Bare.ToUpperInvariant());
            return false;
        }

        static Token Literal(string s) => new Token(Tk.String, "'" + s.Replace("'", "''") + "'");

        static string TypeText(IEnumerable<Token> type) => string.Concat(type.Select(x => x.Kind == Tk.Name ? x.Bare : x.Text));

        // Column name -> T-SQL type for select items whose expression casts or converts (CAST(x AS decimal(18,4)) AS [Close]),
        // and for items that select a lone variable of known type.
        public static Dictionary<string, string> Hints(List<Token> t, Func<string, string?> varType)
        {
            var hints = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            bool mainDone = false;
            int level = 0;
            for (int s = 0; s < t.Count; s++)
            {
                if (t[s].Is("(")) level++;
                else if (t[s].Is(")")) level--;
                if (!t[s].Is("SELECT")) continue;
                bool main = level == 0 && !mainDone;
                if (main) mainDone = true;
                int position = -1;
                int k = s + 1;
                if (k < t.Count && t[k].IsAny("DISTINCT", "ALL")) k++;
                if (k < t.Count && t[k].Is("TOP")) k = k + 1 < t.Count && t[k + 1].Is("(") ? TSqlTokens.Close(t, k + 1) + 1 : k + 2;
                int depth = 0, end = t.Count;
                for (int j = k; j < t.Count; j++)
                {
                    if (t[j].Is("(")) depth++;
                    else if (t[j].Is(")")) { if (depth == 0) { end = j; break; } depth--; }
                    else if (depth == 0 && t[j].IsAny(ClauseEnd)) { end = j; break; }
                }
                foreach (var item in TSqlTokens.SplitCommas(t, k, Math.Min(end, t.Count)))
                {
                    position++;
                    if (item.Count == 0) continue;
                    if (item[item.Count - 1].Is("*")) main = false; // positions after * are unknown
                    if (main && CastType(item) is string positional) hints["#" + position] = positional;
                    string? alias = null;
                    if (item.Count >= 3 && item[item.Count - 2].Is("AS") && item[item.Count - 1].IsNameLike) alias = item[item.Count - 1].Bare;
                    else if (item.Count >= 3 && item[0].IsNameLike && item[1].Is("=")) alias = item[0].Bare;
                    else if (item.Count == 1 && item[0].Kind == Tk.Var)
                    {
                        if (varType(item[0].Text) is string vt) hints[item[0].Text] = vt;
                        continue;
                    }
                    if (alias == null || hints.ContainsKey(alias)) continue;
                    string? type = CastType(item);
                    if (type != null) hints[alias] = type;
                }
            }
            return hints;
        }

        static string? CastType(List<Token> item)
        {
            if (item.Count > 1 && item[0].Kind == Tk.Word && item[1].Is("("))
            {
                switch (item[0].Text.ToUpperInvariant())
                {
                    case "COUNT": case "LEN": case "DATEDIFF": case "DATEPART": case "YEAR": case "MONTH": case "DAY": case "CHARINDEX": return "int";
                    case "COUNT_BIG": case "ROW_NUMBER": case "RANK": case "DENSE_RANK": return "bigint";
                    case "DATEADD": case "GETDATE": case "SYSDATETIME": case "GETUTCDATE": case "SYSUTCDATETIME": case "EOMONTH": case "DATEFROMPARTS": return "datetime";
                    case "NEWID": return "uniqueidentifier";
                    case "SCOPE_IDENTITY": return "decimal(38,0)";
                    case "CAST": case "TRY_CAST": case "CONVERT": case "TRY_CONVERT":
                    case "COALESCE": case "ISNULL": case "NULLIF": case "ABS": case "ROUND": case "FLOOR": case "CEILING":
                    case "MIN": case "MAX": case "SUM": case "AVG":
                        break;
                    default:
                        return StringFunctions.Contains(item[0].Text.ToUpperInvariant()) ? "nvarchar" : null;
                }
            }
            for (int i = 0; i + 1 < item.Count; i++)
            {
                if (!item[i + 1].Is("(")) continue;
                int close = TSqlTokens.Close(item, i + 1);
                if (item[i].IsAny("CAST", "TRY_CAST"))
                {
                    int depth = 0, asAt = -1;
                    for (int j = i + 2; j < close; j++)
                    {
                        if (item[j].Is("(")) depth++;
                        else if (item[j].Is(")")) depth--;
                        else if (depth == 0 && item[j].Is("AS")) asAt = j;
                    }
                    if (asAt > 0) return TypeText(item.Skip(asAt + 1).Take(close - asAt - 1));
                }
                if (item[i].IsAny("CONVERT", "TRY_CONVERT"))
                    return TypeText(TSqlTokens.SplitCommas(item, i + 2, close)[0]);
            }
            return null;
        }
    }
}
