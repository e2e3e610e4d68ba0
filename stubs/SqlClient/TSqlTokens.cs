// Stand-in for SQL Server's T-SQL reader: splits command text into tokens for the translation to SQLite.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Microsoft.Data.SqlClient
{
    /// <summary>
    /// Read scans the text once, skipping whitespace and comments and emitting kinded tokens with
    /// their start offsets. Join rebuilds text from tokens. Close and SplitCommas count parentheses
    /// to find the matching ')' or the top-level comma groups.
    /// </summary>
    internal enum Tk { Word, Name, String, Number, Var, Temp, Sym }

    internal sealed class Token
    {
        public Tk Kind;
        public string Text;
        public int Pos;
        public Token(Tk kind, string text, int pos = -1) { Kind = kind; Text = text; Pos = pos; }
        public bool Is(string word) => (Kind == Tk.Word && Text.Equals(word, StringComparison.OrdinalIgnoreCase)) || (Kind == Tk.Sym && Text == word);
        public bool IsAny(params string[] words) => words.Any(Is);
        // Bare or bracketed name, unquoted.
        public string Bare => Kind == Tk.Name ? Text.Substring(1, Text.Length - 2).Replace("]]", "]").Replace("\"\"", "\"") : Text;
        public bool IsNameLike => Kind == Tk.Word || Kind == Tk.Name;
        public override string ToString() => Text;
    }

    internal static class TSqlTokens
    {
        public static List<Token> Read(string sql)
        {
            var list = new List<Token>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-') { while (i < n && sql[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? n : end + 2;
                    continue;
                }
                if ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\'') { i++; c = '\''; }
                if (c == '\'')
                {
                    int j = i + 1;
                    while (j < n) { if (sql[j] == '\'') { if (j + 1 < n && sql[j + 1] == '\'') j += 2; else break; } else j++; }
                    list.Add(new Token(Tk.String, sql.Substring(i, Math.Min(j, n - 1) - i + 1), start));
                    i = j + 1;
                    continue;
                }
                if (c == '[')
                {
                    int j = i + 1;
                    while (j < n) { if (sql[j] == ']') { if (j + 1 < n && sql[j + 1] == ']') j += 2; else break; } else j++; }
                    list.Add(new Token(Tk.Name, sql.Substring(i, Math.Min(j, n - 1) - i + 1), start));
                    i = j + 1;
                    continue;
                }
                if (c == '"')
                {
                    // Always reads a double-quoted run as a name, which SQL Server does only with
                    // QUOTED_IDENTIFIER on. It ends at the next double quote, where SQL Server
                    // reads a doubled quote as one quote inside the name.
                    int j = sql.IndexOf('"', i + 1);
                    if (j < 0) j = n - 1;
                    string inner = sql.Substring(i + 1, j - i - 1);
                    list.Add(new Token(Tk.Name, "[" + inner.Replace("]", "]]") + "]", start));
                    i = j + 1;
                    continue;
                }
                if (c == '@' || c == '#')
                {
                    int j = i + 1;
                    while (j < n && (sql[j] == c || IsWordChar(sql[j]))) j++;
                    list.Add(new Token(c == '@' ? Tk.Var : Tk.Temp, sql.Substring(i, j - i), start));
                    i = j;
                    continue;
                }
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    int j = i;
                    while (j < n && (char.IsDigit(sql[j]) || sql[j] == '.')) j++;
                    if (j < n && (sql[j] == 'e' || sql[j] == 'E') && j + 1 < n && (char.IsDigit(sql[j + 1]) || ((sql[j + 1] == '-' || sql[j + 1] == '+') && j + 2 < n && char.IsDigit(sql[j + 2]))))
                    {
                        j += 2;
                        while (j < n && char.IsDigit(sql[j])) j++;
                    }
                    list.Add(new Token(Tk.Number, sql.Substring(i, j - i), start));
                    i = j;
                    continue;
                }
                if (IsWordChar(c))
                {
                    int j = i;
                    while (j < n && (IsWordChar(sql[j]) || sql[j] == '$')) j++;
                    list.Add(new Token(Tk.Word, sql.Substring(i, j - i), start));
                    i = j;
                    continue;
                }
                string two = i + 1 < n ? sql.Substring(i, 2) : "";
                if (two == "<>" || two == "!=" || two == ">=" || two == "<=" || two == "||" || two == "+=" || two == "-=" || two == "!<" || two == "!>")
                {
                    list.Add(new Token(Tk.Sym, two, start));
                    i += 2;
                    continue;
                }
                list.Add(new Token(Tk.Sym, c.ToString(), start));
                i++;
            }
            return list;
        }

        static bool IsWordChar(char c) => char.IsLetterOrDigit(c) || c == '_';

        public static string Join(IEnumerable<Token> tokens)
        {
            var sb = new StringBuilder();
            Token? prev = null;
            foreach (var t in tokens)
            {
                if (prev != null && !(t.Text == "." || prev.Text == "." || t.Text == "," || t.Text == ")" || prev.Text == "(" || (t.Text == "(" && prev.Kind == Tk.Word)))
                    sb.Append(' ');
                sb.Append(t.Text);
                prev = t;
            }
            return sb.ToString();
        }

        // Index of the ')' matching the '(' at index open.
        public static int Close(IList<Token> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].Is("(")) depth++;
                else if (t[i].Is(")") && --depth == 0) return i;
            }
            return t.Count - 1;
        }

        // Splits tokens [from, to) at top-level commas.
        public static List<List<Token>> SplitCommas(IList<Token> t, int from, int to)
        {
            var parts = new List<List<Token>> { new List<Token>() };
            int depth = 0;
            for (int i = from; i < to; i++)
            {
                if (t[i].Is("(")) depth++;
                else if (t[i].Is(")")) depth--;
                if (depth == 0 && t[i].Is(",")) { parts.Add(new List<Token>()); continue; }
                parts[parts.Count - 1].Add(t[i]);
            }
            return parts;
        }
    }
}
