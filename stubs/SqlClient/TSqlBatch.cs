// Stand-in for SQL Server's batch execution: reads a T-SQL batch (GO, DECLARE, SET, IF/ELSE, BEGIN..END, WHILE,
// TRY/CATCH, EXEC, stored procedures) and runs its statements one by one on SQLite, collecting the result sets.
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace Microsoft.Data.SqlClient
{
    internal sealed class ResultSet
    {
        public string[] Names = new string[0];
        public Type[] Types = new Type[0];
        public List<object[]> Rows = new List<object[]>();
    }

    internal sealed class TSqlBatch
    {
        static readonly string[] Starts =
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "MERGE", "DECLARE", "SET", "IF", "WHILE", "BEGIN", "END", "ELSE", "EXEC", "EXECUTE",
            "PRINT", "RETURN", "CREATE", "DROP", "ALTER", "TRUNCATE", "WITH", "COMMIT", "ROLLBACK", "THROW", "RAISERROR", "BREAK", "CONTINUE"
        };

        readonly SqlConnection _conn;
        readonly int _timeout;
        readonly List<string> _tempTables = new List<string>();
        int _counter, _savepoints;
        public readonly List<ResultSet> Results = new List<ResultSet>();
        public int RecordsAffected = -1;

        public TSqlBatch(SqlConnection conn, int timeout) { _conn = conn; _timeout = timeout; }

        sealed class Scope
        {
            public readonly Dictionary<string, object> Vars = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Types = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public readonly Dictionary<string, string> Tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            public object? ReturnValue;
            public SqlException? Error;
        }

        sealed class ReturnSignal : Exception { }
        sealed class BreakSignal : Exception { public bool Continue; }

        // ---- nodes of a parsed batch ----
        abstract class Node { }
        sealed class Stmt : Node { public List<Token> T = null!; }
        sealed class Block : Node { public List<Node> Items = new List<Node>(); }
        sealed class If : Node { public List<Token> Cond = null!; public Node Then = null!; public Node? Else; }
        sealed class While : Node { public List<Token> Cond = null!; public Node Body = null!; }
        sealed class Declare : Node { public List<List<Token>> Items = null!; }
        sealed class Set : Node { public string Var = ""; public string Op = "="; public List<Token> Expr = null!; }
        sealed class Exec : Node { public List<Token> T = null!; }
        sealed class Return : Node { public List<Token> Expr = null!; }
        sealed class Try : Node { public Node Body = null!; public Node Catch = null!; }
        sealed class Tran : Node { public string Kind = ""; }
        sealed class Throw : Node { public List<Token> Args = null!; public bool RaisError; }
        sealed class Jump : Node { public bool Continue; }
        sealed class NoOp : Node { }

        // ---- entry points ----

        public void RunText(string text, SqlParameterCollection parameters)
        {
            var scope = new Scope();
            foreach (SqlParameter p in parameters)
            {
                scope.Vars[VarName(p.ParameterName)] = Values.ToDb(p.Value, p.ExplicitType);
                if (p.ExplicitType is SqlDbType st) scope.Types[VarName(p.ParameterName)] = st.ToString();
            }
            // A RETURN anywhere also ends every later GO-separated part, while SQL Server ends
            // only the current batch. Temp tables made here are dropped when the call ends, while
            // SQL Server keeps a session's local temp tables until the connection closes.
            try
            {
                // GO is split out here and any repeat count after it is dropped, so each part runs
                // once, and all parts share one set of variables. SqlClient sends GO to the
                // server, which rejects it as a syntax error, and in sqlcmd a variable does not
                // survive GO.
                foreach (var batch in Regex.Split(text, @"^\s*GO\s*(?:\d+\s*)?$", RegexOptions.Multiline | RegexOptions.IgnoreCase))
                    if (batch.Trim().Length > 0) RunBatch(batch, scope);
            }
            catch (ReturnSignal) { }
            finally { DropTemps(); }
            foreach (SqlParameter p in parameters)
                if (p.Direction != ParameterDirection.Input && scope.Vars.TryGetValue(VarName(p.ParameterName), out var v))
                    p.Value = p.ClrType is Type ct ? Values.FromDb(v, ct) : (Values.IsNull(v) ? DBNull.Value : v);
        }

        public void RunProcedure(string name, SqlParameterCollection parameters)
        {
            var args = new List<(string? Name, object Value)>();
            foreach (SqlParameter p in parameters)
                if (p.Direction != ParameterDirection.ReturnValue)
                    args.Add((VarName(p.ParameterName), Values.ToDb(p.Value, p.ExplicitType)));
            Scope scope;
            try { scope = Call(name, args); }
            finally { DropTemps(); }
            foreach (SqlParameter p in parameters)
            {
                if (p.Direction == ParameterDirection.ReturnValue) p.Value = scope.ReturnValue ?? 0;
                else if (p.Direction != ParameterDirection.Input && scope.Vars.TryGetValue(VarName(p.ParameterName), out var v))
                    p.Value = p.ClrType is Type ct ? Values.FromDb(v, ct) : (Values.IsNull(v) ? DBNull.Value : v);
            }
        }

        static string VarName(string name) => name.StartsWith("@") ? name : "@" + name;

        void RunBatch(string text, Scope scope)
        {
            var t = TSqlTokens.Read(text);
            if (t.Count == 0) return;
            int k = 1;
            if (t[0].Is("CREATE") && t.Count > 3 && t[1].Is("OR") && t[2].Is("ALTER")) k = 3;
            if ((t[0].Is("CREATE") || t[0].Is("ALTER")) && t.Count > k && t[k].IsAny("PROC", "PROCEDURE"))
            {
                StoreProcedure(text, t, k + 1);
                return;
            }
            foreach (var node in new Parser(t).All()) Run(node, scope);
        }

        // ---- parser ----

        sealed class Parser
        {
            readonly List<Token> t;
            int i;
            public Parser(List<Token> tokens) { t = tokens; }

            public List<Node> All()
            {
                var list = new List<Node>();
                while (i < t.Count)
                {
                    if (t[i].Is(";")) { i++; continue; }
                    list.Add(Statement());
                }
                return list;
            }

            bool At(int j, string w) => j < t.Count && t[j].Is(w);

            Node Statement()
            {
                while (At(i, ";")) i++;
                if (i >= t.Count) return new NoOp();
                var k = t[i];
                if (k.Is("BEGIN"))
                {
                    if (At(i + 1, "TRAN") || At(i + 1, "TRANSACTION"))
                    {
                        i += 2;
                        if (i < t.Count && (t[i].Kind == Tk.Word || t[i].Kind == Tk.Var) && !t[i].IsAny(Starts)) i++;
                        return new Tran { Kind = "BEGIN" };
                    }
                    if (At(i + 1, "TRY"))
                    {
                        i += 2;
                        var body = UntilEnd("TRY");
                        if (!(At(i, "BEGIN") && At(i + 1, "CATCH"))) throw Syntax("BEGIN CATCH");
                        i += 2;
                        return new Try { Body = body, Catch = UntilEnd("CATCH") };
                    }
                    i++;
                    return UntilEnd(null);
                }
                if (k.Is("IF"))
                {
                    i++;
                    var node = new If { Cond = Condition(), Then = Statement() };
                    int j = i;
                    while (At(j, ";")) j++;
                    if (At(j, "ELSE")) { i = j + 1; node.Else = Statement(); }
                    return node;
                }
                if (k.Is("WHILE")) { i++; return new While { Cond = Condition(), Body = Statement() }; }
                if (k.IsAny("BREAK", "CONTINUE")) { i++; return new Jump { Continue = k.Is("CONTINUE") }; }
                int end = End(i);
                var s = t.GetRange(i, end - i);
                i = end;
                if (k.Is("DECLARE")) return new Declare { Items = TSqlTokens.SplitCommas(s, 1, s.Count) };
                if (k.Is("SET"))
                {
                    if (s.Count > 3 && s[1].Kind == Tk.Var) return new Set { Var = s[1].Text, Op = s[2].Text, Expr = s.GetRange(3, s.Count - 3) };
                    // SET options are ignored, so SET NOCOUNT ON still leaves row counts in
                    // RecordsAffected, where SqlClient would then report -1.
                    return new NoOp(); // SET NOCOUNT ON, SET LOCK_TIMEOUT, SET XACT_ABORT ...
                }
                if (k.IsAny("EXEC", "EXECUTE")) return new Exec { T = s };
                if (k.Is("RETURN")) return new Return { Expr = s.GetRange(1, s.Count - 1) };
                // PRINT is dropped without evaluating its argument; SQL Server sends the text as
                // an informational message, raised as the connection's InfoMessage event.
                if (k.Is("PRINT")) return new NoOp();
                if (k.IsAny("COMMIT", "ROLLBACK")) return new Tran { Kind = k.Text.ToUpperInvariant() };
                if (k.Is("THROW") || k.Is("RAISERROR"))
                {
                    var args = s.Skip(1).ToList();
                    if (args.Count > 0 && args[0].Is("(") && args[args.Count - 1].Is(")")) args = args.GetRange(1, args.Count - 2);
                    return new Throw { Args = args, RaisError = k.Is("RAISERROR") };
                }
                return new Stmt { T = s };
            }

            Block UntilEnd(string? suffix)
            {
                var block = new Block();
                while (true)
                {
                    while (At(i, ";")) i++;
                    if (i >= t.Count) throw Syntax("END");
                    if (At(i, "END") && (suffix == null || At(i + 1, suffix)))
                    {
                        i += suffix == null ? 1 : 2;
                        return block;
                    }
                    block.Items.Add(Statement());
                }
            }

            // The condition of IF/WHILE: up to the first statement keyword outside parentheses.
            List<Token> Condition()
            {
                int depth = 0, cases = 0, j = i;
                for (; j < t.Count; j++)
                {
                    var x = t[j];
                    if (x.Is("(")) depth++;
                    else if (x.Is(")")) depth--;
                    else if (depth == 0 && x.Is("CASE")) cases++;
                    else if (depth == 0 && cases > 0 && x.Is("END")) cases--;
                    else if (depth == 0 && x.Kind == Tk.Word && x.IsAny(Starts) && !(x.Is("WITH") && At(j + 1, "("))) break;
                }
                var cond = t.GetRange(i, j - i);
                i = j;
                return cond;
            }

            // End (exclusive) of the plain statement starting at start.
            int End(int start)
            {
                string kind = t[start].Text.ToUpperInvariant();
                if (kind == "CREATE" && At(start + 1, "VIEW")) return t.Count; // CREATE VIEW stands alone in its batch
                bool main = !(kind == "INSERT" || kind == "WITH" || kind == "CREATE");
                int depth = 0, cases = 0;
                for (int j = start + 1; j < t.Count; j++)
                {
                    var x = t[j];
                    if (x.Is("(")) { depth++; continue; }
                    if (x.Is(")")) { if (--depth < 0) return j; continue; }
                    if (depth > 0) continue;
                    if (x.Is(";")) return j;
                    if (x.Kind != Tk.Word) continue;
                    if (x.Is("CASE")) { cases++; continue; }
                    if (x.Is("END")) { if (cases > 0) { cases--; continue; } return j; }
                    if (x.Is("ELSE")) { if (cases > 0) continue; return j; }
                    if (x.Is("VALUES") && kind == "INSERT") { main = true; continue; }
                    if (!x.IsAny(Starts)) continue;
                    var prev = t[j - 1];
                    if (x.Is("SELECT"))
                    {
                        if (prev.IsAny("UNION", "ALL", "EXCEPT", "INTERSECT")) continue;
                        if (!main) { main = true; continue; }
                        return j;
                    }
                    if (x.IsAny("INSERT", "UPDATE", "DELETE", "MERGE"))
                    {
                        if (prev.IsAny("ON", "THEN")) continue;
                        if (kind == "WITH" && !main) { main = true; continue; }
                        return j;
                    }
                    if (x.Is("SET") && (kind == "UPDATE" || kind == "WITH" || kind == "MERGE" || prev.Is("UPDATE"))) continue;
                    if (x.Is("WITH") && At(j + 1, "(")) continue;
                    if (x.IsAny("EXEC", "EXECUTE") && kind == "INSERT" && !main) { main = true; continue; }
                    if (x.Is("DROP") && prev.Is("ON")) continue;
                    return j;
                }
                return t.Count;
            }

            SqlException Syntax(string near) => new SqlException($"Incorrect syntax: expected {near}.", 102, null);
        }

        // ---- execution ----

        void Run(Node node, Scope scope)
        {
            switch (node)
            {
                case Stmt s: Statement(s.T, scope); break;
                case Block b: foreach (var n in b.Items) Run(n, scope); break;
                case If f:
                    if (Truth(f.Cond, scope)) Run(f.Then, scope);
                    else if (f.Else != null) Run(f.Else, scope);
                    break;
                case While w:
                    for (int guard = 0; Truth(w.Cond, scope); guard++)
                    {
                        // SQL Server sets no such limit on WHILE; here a loop past ten million
                        // passes fails with error 50000.
                        if (guard > 10_000_000) throw new SqlException("WHILE loop did not end.", 50000, null);
                        try { Run(w.Body, scope); }
                        catch (BreakSignal b) { if (!b.Continue) break; }
                    }
                    break;
                case Jump j: throw new BreakSignal { Continue = j.Continue };
                case Declare d: foreach (var item in d.Items) DeclareOne(item, scope); break;
                case Set s:
                {
                    object v = Scalar(s.Expr, scope);
                    if (s.Op == "+=" || s.Op == "-=")
                    {
                        scope.Vars.TryGetValue(s.Var, out var old);
                        if (Values.AsNumber(old) is double a && Values.AsNumber(v) is double b && !(old is string && s.Op == "+="))
                            v = s.Op == "+=" ? a + b : a - b;
                        else v = (Values.AsString(old) ?? "") + (Values.AsString(v) ?? "");
                    }
                    Assign(scope, s.Var, v);
                    break;
                }
                case Exec e: RunExec(e.T, scope); break;
                case Return r:
                    if (r.Expr.Count > 0) scope.ReturnValue = Scalar(r.Expr, scope);
                    throw new ReturnSignal();
                case Try tr:
                    try { Run(tr.Body, scope); }
                    catch (SqlException ex)
                    {
                        scope.Error = ex;
                        scope.Vars["@__error_message"] = ex.Message;
                        scope.Vars["@__error_number"] = (long)ex.Number;
                        Run(tr.Catch, scope);
                    }
                    break;
                case Tran tran: Transaction(tran.Kind); break;
                case Throw th:
                    if (th.Args.Count == 0 && scope.Error != null) throw scope.Error;
                    var parts = TSqlTokens.SplitCommas(th.Args, 0, th.Args.Count);
                    // Only the message is used: severity and state are ignored, printf-style
                    // arguments are not filled in, and the number is always 50000. In SQL Server a
                    // severity of 10 or lower gives an informational message, not an error.
                    if (th.RaisError) throw new SqlException(Values.AsString(Scalar(parts[0], scope)) ?? "", 50000, null);
                    // THROW's state is ignored and the number goes unchecked; SQL Server requires
                    // a number of at least 50000.
                    int number = (int)(Values.AsNumber(Scalar(parts[0], scope)) ?? 50000);
                    throw new SqlException(parts.Count > 1 ? Values.AsString(Scalar(parts[1], scope)) ?? "" : "", number, null);
            }
        }

        void Transaction(string kind)
        {
            // BEGIN TRAN opens a SQLite savepoint, so ROLLBACK undoes only the innermost BEGIN.
            // SQL Server's ROLLBACK undoes the outermost transaction and drops the count to zero.
            // A COMMIT or ROLLBACK with none open raises an error there, while here it is skipped.
            if (kind == "BEGIN") { Sqlite("SAVEPOINT __tsql" + (++_savepoints), null); return; }
            if (_savepoints == 0) return;
            string name = "__tsql" + _savepoints--;
            if (kind == "ROLLBACK") Sqlite("ROLLBACK TO " + name, null);
            Sqlite("RELEASE " + name, null);
        }

        bool Truth(List<Token> cond, Scope scope)
        {
            var t = new List<Token> { new Token(Tk.Word, "SELECT"), new Token(Tk.Word, "CASE"), new Token(Tk.Word, "WHEN"), new Token(Tk.Sym, "(") };
            t.AddRange(cond);
            t.AddRange(TSqlTokens.Read(") THEN 1 ELSE 0 END"));
            return Values.AsNumber(Query(t, scope)) == 1;
        }

        object Scalar(List<Token> expr, Scope scope)
        {
            var t = new List<Token> { new Token(Tk.Word, "SELECT"), new Token(Tk.Sym, "(") };
            t.AddRange(expr);
            t.Add(new Token(Tk.Sym, ")"));
            return Query(t, scope);
        }

        // First value of a one-row query, as SQLite gives it.
        object Query(List<Token> t, Scope scope)
        {
            var used = new List<string>();
            string sql = TSqlRewriter.Translate(t, scope.Tables, used, v => scope.Types.TryGetValue(v, out var ty) ? ty : null);
            object result = DBNull.Value;
            Sqlite(sql, Binds(used, scope), r => { if (r.Read()) result = r.GetValue(0); });
            return result;
        }

        void Assign(Scope scope, string name, object value)
        {
            if (!scope.Vars.ContainsKey(name)) throw Undeclared(name);
            if (scope.Types.TryGetValue(name, out var type) && Values.ClrType(type) != null && !Values.IsNull(value))
                value = SqlFunctions.Cast(value, type, null, false) ?? DBNull.Value;
            scope.Vars[name] = value;
        }

        void DeclareOne(List<Token> item, Scope scope)
        {
            string name = item[0].Text;
            int k = 1;
            if (k < item.Count && item[k].Is("AS")) k++;
            if (k < item.Count && item[k].Is("TABLE"))
            {
                string table = "#__tv_" + name.TrimStart('@') + "_" + (++_counter);
                var create = new List<Token> { new Token(Tk.Word, "CREATE"), new Token(Tk.Word, "TABLE"), new Token(Tk.Temp, table) };
                create.AddRange(item.Skip(k + 1));
                scope.Tables[name] = table;
                Statement(create, scope);
                return;
            }
            int eq = item.FindIndex(x => x.Is("="));
            var type = item.Skip(k).Take((eq < 0 ? item.Count : eq) - k);
            scope.Types[name] = string.Concat(type.Select(x => x.Kind == Tk.Name ? x.Bare : x.Text));
            // Each run of a DECLARE resets the variable to NULL, so one inside a WHILE body starts
            // empty on every pass; in SQL Server a DECLARE without a value does not reset the
            // variable on later passes.
            scope.Vars[name] = DBNull.Value;
            if (eq > 0) Assign(scope, name, Scalar(item.GetRange(eq + 1, item.Count - eq - 1), scope));
        }

        void Statement(List<Token> t, Scope scope)
        {
            if (t.Count == 0) return;
            if (t[0].Is("DROP") && t.Count > 1 && t[1].IsAny("PROC", "PROCEDURE"))
            {
                EnsureProcTable();
                Sqlite("DELETE FROM __procedures WHERE name = @n", new Dictionary<string, object> { ["@n"] = t[t.Count - 1].Bare });
                return;
            }
            // SQL Server applies these; here any ALTER naming a constraint, foreign key or check
            // does nothing at all.
            if (t[0].Is("ALTER") && t.Any(x => x.IsAny("CONSTRAINT", "FOREIGN", "CHECK", "NOCHECK"))) return; // constraints: foreign keys are off
            if (t[0].Is("CREATE") && t.Count > 2 && t[1].Is("TABLE") && t[2].Kind == Tk.Temp) _tempTables.Add(t[2].Text);
            int first = FirstItem(t);
            if (t[0].Is("SELECT") && first + 1 < t.Count && t[first].Kind == Tk.Var && t[first + 1].Is("=")) { SelectAssign(t, first, scope); return; }
            if (t[0].Is("SELECT") && t.FindIndex(x => x.Is("INTO")) is int into && into > 0 && into + 1 < t.Count && t[into + 1].Kind == Tk.Temp)
                _tempTables.Add(t[into + 1].Text);

            var hints = TSqlRewriter.Hints(t, v => scope.Types.TryGetValue(v, out var ty) ? ty : null);
            var used = new List<string>();
            string sql = TSqlRewriter.Translate(t, scope.Tables, used, v => scope.Types.TryGetValue(v, out var ty) ? ty : null);
            bool dml = t[0].IsAny("INSERT", "UPDATE", "DELETE", "MERGE") || (t[0].Is("WITH") && t.Any(x => x.IsAny("INSERT", "UPDATE", "DELETE")));
            Sqlite(sql, Binds(used, scope), r =>
            {
                if (r.FieldCount > 0)
                {
                    var rs = Materialize(r, hints);
                    Results.Add(rs);
                    scope.Vars["@__rowcount"] = (long)rs.Rows.Count;
                }
                else scope.Vars["@__rowcount"] = (long)Math.Max(r.RecordsAffected, 0);
                if (dml && r.RecordsAffected >= 0) RecordsAffected = Math.Max(RecordsAffected, 0) + r.RecordsAffected;
            });
        }

        // SELECT @a = x, @b = y FROM ... : the variables take the last row's values.
        // Index of the first select item after SELECT [DISTINCT] [TOP n | TOP (n)].
        static int FirstItem(List<Token> t)
        {
            int k = 1;
            if (k < t.Count && t[k].IsAny("DISTINCT", "ALL")) k++;
            if (k + 1 < t.Count && t[k].Is("TOP")) k = t[k + 1].Is("(") ? TSqlTokens.Close(t, k + 1) + 1 : k + 2;
            return k;
        }

        void SelectAssign(List<Token> t, int first, Scope scope)
        {
            int depth = 0, end = t.Count;
            for (int j = first; j < t.Count; j++)
            {
                if (t[j].Is("(")) depth++;
                else if (t[j].Is(")")) depth--;
                else if (depth == 0 && t[j].IsAny("FROM", "WHERE", "GROUP", "ORDER", "UNION", ";")) { end = j; break; }
            }
            var items = TSqlTokens.SplitCommas(t, first, end);
            var q = t.GetRange(0, first);
            var names = new List<string>();
            foreach (var item in items)
            {
                if (names.Count > 0) q.Add(new Token(Tk.Sym, ","));
                if (item.Count < 3 || item[0].Kind != Tk.Var || !item[1].Is("="))
                    throw new SqlException("A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.", 141, null);
                names.Add(item[0].Text);
                q.AddRange(item.Skip(2));
            }
            q.AddRange(t.Skip(end));
            var used = new List<string>();
            string sql = TSqlRewriter.Translate(q, scope.Tables, used, v => scope.Types.TryGetValue(v, out var ty) ? ty : null);
            long rows = 0;
            Sqlite(sql, Binds(used, scope), r =>
            {
                while (r.Read())
                {
                    rows++;
                    for (int i = 0; i < names.Count; i++) Assign(scope, names[i], r.GetValue(i));
                }
            });
            scope.Vars["@__rowcount"] = rows;
        }

        void RunExec(List<Token> t, Scope scope)
        {
            int k = 1;
            if (k < t.Count && t[k].Is("("))
            {
                // EXEC ('dynamic sql')
                object text = Scalar(t.GetRange(k + 1, TSqlTokens.Close(t, k) - k - 1), scope);
                // A RETURN inside the dynamic text also ends the calling code, since its
                // ReturnSignal is not caught here; in SQL Server it ends only the dynamic batch.
                RunBatch(Values.AsString(text) ?? "", new Scope());
                return;
            }
            string? resultVar = null;
            if (k + 1 < t.Count && t[k].Kind == Tk.Var && t[k + 1].Is("=")) { resultVar = t[k].Text; k += 2; }
            string name = t[k].Bare;
            k++;
            while (k + 1 < t.Count && t[k].Is(".")) { name = t[k + 1].Bare; k += 2; }
            var args = new List<(string? Name, object Value)>();
            var outputs = new List<(string Param, string Var)>();
            if (k < t.Count)
            {
                foreach (var a in TSqlTokens.SplitCommas(t, k, t.Count))
                {
                    var arg = a;
                    bool output = arg.Count > 1 && arg[arg.Count - 1].IsAny("OUTPUT", "OUT");
                    if (output) arg = arg.GetRange(0, arg.Count - 1);
                    string? pname = null;
                    if (arg.Count > 2 && arg[0].Kind == Tk.Var && arg[1].Is("=")) { pname = arg[0].Text; arg = arg.GetRange(2, arg.Count - 2); }
                    args.Add((pname, Scalar(arg, scope)));
                    if (output && arg.Count == 1 && arg[0].Kind == Tk.Var) outputs.Add((pname ?? "#" + (args.Count - 1), arg[0].Text));
                }
            }
            var inner = Call(name, args);
            foreach (var (param, v) in outputs)
            {
                string p = param.StartsWith("#") ? inner.Types.Keys.ElementAt(int.Parse(param.Substring(1))) : param;
                if (inner.Vars.TryGetValue(p, out var value)) Assign(scope, v, value);
            }
            if (resultVar != null) Assign(scope, resultVar, inner.ReturnValue ?? 0L);
        }

        // ---- stored procedures: kept in the table __procedures(name, params, body) ----

        void EnsureProcTable() =>
            Sqlite("CREATE TABLE IF NOT EXISTS __procedures (name TEXT PRIMARY KEY COLLATE NOCASE, params TEXT NOT NULL, body TEXT NOT NULL)", null);

        void StoreProcedure(string text, List<Token> t, int at)
        {
            string name = t[at].Bare;
            int k = at + 1;
            // Only the last part of a dotted name is kept, so the same name in two schemas is one
            // procedure here, unlike SQL Server.
            while (k + 1 < t.Count && t[k].Is(".")) { name = t[k + 1].Bare; k += 2; }
            int depth = 0, asAt = -1;
            for (int j = k; j < t.Count; j++)
            {
                if (t[j].Is("(")) depth++;
                else if (t[j].Is(")")) depth--;
                else if (depth == 0 && t[j].Is("AS") && !(t[j - 1].Kind == Tk.Var)) { asAt = j; break; }
            }
            if (asAt < 0) throw new SqlException("Incorrect syntax near the keyword 'PROCEDURE': AS expected.", 156, null);
            int paramStart = k < t.Count ? t[k].Pos : text.Length;
            string parameters = text.Substring(paramStart, t[asAt].Pos - paramStart).Trim();
            if (parameters.StartsWith("(") && parameters.EndsWith(")")) parameters = parameters.Substring(1, parameters.Length - 2);
            parameters = Regex.Replace(parameters, @"\bWITH\s+(RECOMPILE|EXECUTE\s+AS\s+\w+|ENCRYPTION)\s*$", "", RegexOptions.IgnoreCase);
            string body = text.Substring(t[asAt].Pos + 2);
            EnsureProcTable();
            // INSERT OR REPLACE lets a plain CREATE overwrite an existing procedure and an ALTER
            // create a missing one; SQL Server fails both.
            Sqlite("INSERT OR REPLACE INTO __procedures (name, params, body) VALUES (@n, @p, @b)",
                new Dictionary<string, object> { ["@n"] = name, ["@p"] = parameters, ["@b"] = body });
        }

        Scope Call(string name, List<(string? Name, object Value)> args)
        {
            string? parameters = null, body = null;
            try
            {
                Sqlite("SELECT params, body FROM __procedures WHERE name = @n", new Dictionary<string, object> { ["@n"] = name },
                    r => { if (r.Read()) { parameters = r.GetString(0); body = r.GetString(1); } });
            }
            catch (SqlException) { }
            if (body == null) throw new SqlException($"Could not find stored procedure '{name}'.", 2812, null);

            var scope = new Scope();
            var pt = TSqlTokens.Read(parameters!);
            int position = 0;
            foreach (var p in TSqlTokens.SplitCommas(pt, 0, pt.Count).Where(p => p.Count > 0))
            {
                string pname = p[0].Text;
                int eq = p.FindIndex(x => x.Is("="));
                var typeTokens = p.Skip(1).Take((eq < 0 ? p.Count : eq) - 1).Where(x => !x.IsAny("AS", "OUTPUT", "OUT", "READONLY"));
                scope.Types[pname] = string.Concat(typeTokens.Select(x => x.Kind == Tk.Name ? x.Bare : x.Text));
                scope.Vars[pname] = DBNull.Value;
                var given = args.FirstOrDefault(a => string.Equals(a.Name, pname, StringComparison.OrdinalIgnoreCase));
                if (given.Name == null && position < args.Count && args[position].Name == null) given = args[position];
                position++;
                // A parameter given no argument and having no default stays NULL here; SQL Server
                // fails the call with error 201, saying the parameter was not supplied.
                if (given.Value != null) Assign(scope, pname, given.Value);
                else if (eq > 0)
                {
                    var def = p.Skip(eq + 1).Where(x => !x.IsAny("OUTPUT", "OUT", "READONLY")).ToList();
                    Assign(scope, pname, Scalar(def, scope));
                }
            }
            // Only named arguments are checked; extra positional arguments are dropped, where SQL
            // Server raises error 8144 for those too.
            foreach (var a in args)
                if (a.Name != null && !scope.Vars.ContainsKey(a.Name))
                    throw new SqlException($"Procedure or function {name} has too many arguments specified.", 8144, null);
            try
            {
                foreach (var node in new Parser(TSqlTokens.Read(body!)).All()) Run(node, scope);
            }
            catch (ReturnSignal) { }
            finally
            {
                // Only table variables are dropped when the procedure ends; temp tables it creates
                // live until the outer call finishes, while SQL Server drops a procedure's local
                // temp tables when the procedure completes.
                foreach (var table in scope.Tables.Values) Drop(table);
            }
            return scope;
        }

        // ---- SQLite ----

        Dictionary<string, object> Binds(List<string> used, Scope scope)
        {
            var binds = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var v in used)
            {
                if (scope.Vars.TryGetValue(v, out var value)) binds[v] = value;
                else if (v.StartsWith("@__")) binds[v] = v == "@__rowcount" || v == "@__error_number" ? 0L : (object)"";
                else throw Undeclared(v);
            }
            return binds;
        }

        static SqlException Undeclared(string v) => new SqlException($"Must declare the scalar variable \"{v}\".", 137, null);

        void Sqlite(string sql, Dictionary<string, object>? binds, Action<SqliteDataReader>? read = null)
        {
            using var cmd = _conn.Inner!.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandTimeout = _timeout;
            cmd.Transaction = _conn.CurrentTransaction?.Inner;
            if (binds != null)
                foreach (var b in binds) cmd.Parameters.AddWithValue(b.Key, Values.IsNull(b.Value) ? DBNull.Value : b.Value);
            try
            {
                using var r = cmd.ExecuteReader();
                read?.Invoke(r);
                while (r.Read()) { }
            }
            catch (SqliteException e) { throw SqlException.From(e, sql); }
        }

        void Drop(string table)
        {
            try { Sqlite("DROP TABLE IF EXISTS temp.[" + table + "]", null); } catch (SqlException) { }
        }

        void DropTemps()
        {
            foreach (var table in _tempTables) Drop(table);
            _tempTables.Clear();
        }

        static readonly string[] Storage = { "INTEGER", "REAL", "TEXT", "BLOB" };

        // Reads all rows, giving each column one CLR type: the declared type, else the type the statement casts to,
        // else what the stored values are.
        static ResultSet Materialize(SqliteDataReader r, Dictionary<string, string> hints)
        {
            int n = r.FieldCount;
            var rs = new ResultSet { Names = new string[n], Types = new Type[n] };
            var declared = new string?[n];
            var seen = new int[n]; // 1 integer, 2 real, 4 text, 8 blob
            for (int i = 0; i < n; i++)
            {
                rs.Names[i] = r.GetName(i);
                try { var d = r.GetDataTypeName(i); if (!Storage.Contains(d, StringComparer.OrdinalIgnoreCase)) declared[i] = d; } catch { }
            }
            var raw = new List<object[]>();
            while (r.Read())
            {
                var row = new object[n];
                for (int i = 0; i < n; i++)
                {
                    row[i] = r.GetValue(i);
                    switch (row[i])
                    {
                        case long: seen[i] |= 1; break;
                        case double: seen[i] |= 2; break;
                        case string: seen[i] |= 4; break;
                        case byte[]: seen[i] |= 8; break;
                        default: continue;
                    }
                    if (declared[i] == null)
                    {
                        var d = r.GetDataTypeName(i);
                        if (!Storage.Contains(d, StringComparer.OrdinalIgnoreCase)) declared[i] = d;
                    }
                }
                raw.Add(row);
            }
            for (int i = 0; i < n; i++)
            {
                if (!hints.TryGetValue(rs.Names[i], out var hint)) hints.TryGetValue("#" + i, out hint);
                // With no declared type, no hint and no rows, a column is reported as string; SQL
                // Server always gives the column's type in the result metadata, rows or not.
                rs.Types[i] = Values.ClrType(declared[i]) ?? Values.ClrType(hint)
                    ?? ((seen[i] & 4) != 0 ? typeof(string) : (seen[i] & 8) != 0 ? typeof(byte[]) : (seen[i] & 2) != 0 ? typeof(double)
                    : (seen[i] & 1) != 0 ? typeof(long) : typeof(string));
            }
            foreach (var row in raw)
            {
                for (int i = 0; i < n; i++) row[i] = Values.FromDb(row[i], rs.Types[i]);
                rs.Rows.Add(row);
            }
            return rs;
        }
    }
}
