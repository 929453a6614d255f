// Stand-in for Kaseya VSA's host API: the T-SQL the plug-in writes reaches PostgreSQL through this rewriter (the real
// gateway hands it to SQL Server). Only these rules, nothing else:
//   [name] -> "name" (lower case)             SELECT TOP n ... -> SELECT ... LIMIT n (also in parenthesised sub-queries)
//   AS 'alias' -> AS "alias"                   [alias] = expr in a select list -> expr AS "alias"
//   DATEADD(day, ...) -> DATEADD('day', ...)   CONVERT(datetime, x) -> CAST(x AS timestamp)
//   EXEC proc @a = v, ... -> SELECT * FROM proc("a" => v, ...)          INSERT t (...) -> INSERT INTO t (...)
using System;
using System.Collections.Generic;
using System.Text;

namespace Kaseya.DataAccess
{
    internal static class TSqlRewriter
    {
        private enum Kind { Space, Word, Bracket, Quoted, Str, Punct }

        private class Token
        {
            public Kind Kind;
            public string Text;
            public Token(Kind kind, string text) { Kind = kind; Text = text; }
            public bool Is(string word) { return Kind == Kind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase); }
            public bool IsPunct(char c) { return Kind == Kind.Punct && Text[0] == c; }
        }

        public static string Rewrite(string sql)
        {
            if (string.IsNullOrEmpty(sql))
                return sql;
            List<Token> t = Tokenize(sql);
            Exec(t);
            for (int i = 0; i < t.Count; i++)
            {
                if (t[i].Is("SELECT"))
                {
                    Top(t, i);
                    SelectAliases(t, i);
                }
                else if (t[i].Is("INSERT"))
                {
                    int j = Next(t, i);
                    if (j < t.Count && !t[j].Is("INTO"))
                        t.Insert(j, new Token(Kind.Word, "INTO "));
                }
                else if (t[i].Is("AS"))
                {
                    int j = Next(t, i);
                    if (j < t.Count && t[j].Kind == Kind.Str)
                        t[j] = new Token(Kind.Quoted, Ident(Unquote(t[j].Text)));
                }
                else if (t[i].Is("DATEADD") || t[i].Is("DATEDIFF"))
                {
                    int j = Next(t, i);
                    if (j < t.Count && t[j].IsPunct('('))
                    {
                        int k = Next(t, j);
                        if (k < t.Count && t[k].Kind == Kind.Word)
                            t[k] = new Token(Kind.Str, "'" + t[k].Text + "'");
                    }
                }
                else if (t[i].Is("CONVERT"))
                    Convert(t, i);
            }
            var sb = new StringBuilder();
            foreach (Token tok in t)
                sb.Append(tok.Kind == Kind.Bracket ? Ident(tok.Text.Substring(1, tok.Text.Length - 2).ToLowerInvariant()) : tok.Text);
            return sb.ToString();
        }

        private static List<Token> Tokenize(string s)
        {
            var list = new List<Token>();
            int i = 0;
            while (i < s.Length)
            {
                char c = s[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < s.Length && char.IsWhiteSpace(s[i])) i++;
                    list.Add(new Token(Kind.Space, s.Substring(start, i - start)));
                }
                else if (char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$')
                {
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                    list.Add(new Token(Kind.Word, s.Substring(start, i - start)));
                }
                else if (c == '[' || c == '"')
                {
                    char end = c == '[' ? ']' : '"';
                    // A bracketed name ends at the first ']', so T-SQL's doubled ]] inside a name
                    // is not understood.
                    i = s.IndexOf(end, i + 1);
                    i = i < 0 ? s.Length : i + 1;
                    list.Add(new Token(c == '[' ? Kind.Bracket : Kind.Quoted, s.Substring(start, i - start)));
                }
                else if (c == '\'')
                {
                    i++;
                    while (i < s.Length)
                    {
                        if (s[i] == '\'' && i + 1 < s.Length && s[i + 1] == '\'') i += 2;
                        else if (s[i] == '\'') { i++; break; }
                        else i++;
                    }
                    list.Add(new Token(Kind.Str, s.Substring(start, i - start)));
                }
                else
                {
                    i++;
                    list.Add(new Token(Kind.Punct, c.ToString()));
                }
            }
            return list;
        }

        private static string Unquote(string str)
        {
            return str.Substring(1, str.Length - 2).Replace("''", "'");
        }

        private static string Ident(string name)
        {
            return "\"" + name.Replace("\"", "\"\"") + "\"";
        }

        // index of the next non-space token after i
        private static int Next(List<Token> t, int i)
        {
            i++;
            while (i < t.Count && t[i].Kind == Kind.Space) i++;
            return i;
        }

        // index of the token that ends the current level from i: a ')' closing it, a ';' or the end
        private static int LevelEnd(List<Token> t, int i)
        {
            int depth = 0;
            for (; i < t.Count; i++)
            {
                if (t[i].IsPunct('(')) depth++;
                else if (t[i].IsPunct(')') && depth-- == 0) return i;
                else if (t[i].IsPunct(';') && depth == 0) return i;
            }
            return i;
        }

        // SELECT [DISTINCT] TOP n / TOP (n): drop it, append LIMIT n where the (sub-)query ends
        private static void Top(List<Token> t, int select)
        {
            int j = Next(t, select);
            if (j < t.Count && t[j].Is("DISTINCT"))
                j = Next(t, j);
            if (j >= t.Count || !t[j].Is("TOP"))
                return;
            int k = Next(t, j);
            if (k >= t.Count)
                return;
            // TOP n PERCENT and TOP n WITH TIES are not understood: only n is removed, and the
            // words after it stay in the select list.
            int last = k;
            string n = t[k].Text;
            if (t[k].IsPunct('('))
            {
                last = LevelEnd(t, k + 1);
                n = string.Empty;
                for (int m = k + 1; m < last; m++) n += t[m].Text;
            }
            int after = Next(t, last);
            t.RemoveRange(j, after - j);
            int end = LevelEnd(t, j);
            while (end > j && t[end - 1].Kind == Kind.Space) end--;
            t.Insert(end, new Token(Kind.Word, " LIMIT " + n.Trim()));
        }

        // [alias] = expr items of the select list starting after SELECT -> expr AS "alias"
        private static void SelectAliases(List<Token> t, int select)
        {
            int i = select + 1;
            while (i < t.Count)
            {
                int first = i < t.Count && t[i].Kind == Kind.Space ? Next(t, i - 1) : i;
                // end of the item: a top-level ',' or a clause keyword or the end of the level
                int depth = 0, end = first;
                for (; end < t.Count; end++)
                {
                    Token tok = t[end];
                    if (tok.IsPunct('(')) depth++;
                    else if (tok.IsPunct(')')) { if (depth-- == 0) break; }
                    else if (depth == 0 && (tok.IsPunct(',') || tok.IsPunct(';') || tok.Is("FROM") || tok.Is("WHERE") || tok.Is("INTO")
                        || tok.Is("ORDER") || tok.Is("GROUP") || tok.Is("HAVING") || tok.Is("UNION") || tok.Is("LIMIT")))
                        break;
                }
                if (first < end && t[first].Kind == Kind.Bracket)
                {
                    int eq = Next(t, first);
                    if (eq < end && t[eq].IsPunct('=') && !(eq + 1 < t.Count && t[eq + 1].Kind == Kind.Punct && "=<>!".IndexOf(t[eq + 1].Text[0]) >= 0))
                    {
                        int exprStart = Next(t, eq);
                        int exprEnd = end;
                        while (exprEnd > exprStart && t[exprEnd - 1].Kind == Kind.Space) exprEnd--;
                        string alias = t[first].Text.Substring(1, t[first].Text.Length - 2);
                        List<Token> expr = t.GetRange(exprStart, exprEnd - exprStart);
                        t.RemoveRange(first, exprEnd - first);
                        expr.Add(new Token(Kind.Word, " AS "));
                        expr.Add(new Token(Kind.Quoted, Ident(alias)));
                        t.InsertRange(first, expr);
                        end = end - (exprEnd - first) + expr.Count;
                    }
                }
                if (end >= t.Count || !t[end].IsPunct(','))
                    return;
                i = end + 1;
            }
        }

        // CONVERT(datetime, x) -> CAST(x AS timestamp)
        private static void Convert(List<Token> t, int i)
        {
            int open = Next(t, i);
            if (open >= t.Count || !t[open].IsPunct('('))
                return;
            int type = Next(t, open);
            if (type >= t.Count || !t[type].Is("datetime"))
                return;
            int comma = Next(t, type);
            if (comma >= t.Count || !t[comma].IsPunct(','))
                return;
            // SQL Server also takes a style as a third argument; that is not handled here and
            // stays inside the CAST.
            int close = LevelEnd(t, comma + 1);
            if (close >= t.Count)
                return;
            t.Insert(close, new Token(Kind.Word, " AS timestamp"));
            t.RemoveRange(open + 1, comma - open);
            t[i] = new Token(Kind.Word, "CAST");
        }

        // EXEC proc @a = v, @b = w (and EXECUTE) -> SELECT * FROM proc("a" => v, "b" => w)
        private static void Exec(List<Token> t)
        {
            for (int i = 0; i < t.Count; i++)
            {
                if (!(t[i].Is("EXEC") || t[i].Is("EXECUTE")))
                    continue;
                int j = Next(t, i);
                var name = new StringBuilder();
                while (j < t.Count && (t[j].Kind == Kind.Word || t[j].Kind == Kind.Bracket || t[j].IsPunct('.')))
                {
                    name.Append(t[j].Kind == Kind.Bracket ? Ident(t[j].Text.Substring(1, t[j].Text.Length - 2).ToLowerInvariant()) : t[j].Text);
                    j++;
                }
                int end = j;
                while (end < t.Count && !t[end].IsPunct(';')) end++;
                var args = new StringBuilder();
                int k = j;
                while (k < end)
                {
                    int depth = 0, argEnd = k;
                    for (; argEnd < end; argEnd++)
                    {
                        if (t[argEnd].IsPunct('(')) depth++;
                        else if (t[argEnd].IsPunct(')')) depth--;
                        else if (depth == 0 && t[argEnd].IsPunct(',')) break;
                    }
                    int a = t[k].Kind == Kind.Space ? Next(t, k - 1) : k;
                    if (a < argEnd)
                    {
                        if (args.Length > 0) args.Append(", ");
                        int eq = Next(t, a);
                        int from = a;
                        if (t[a].Kind == Kind.Word && t[a].Text.StartsWith("@") && eq < argEnd && t[eq].IsPunct('='))
                        {
                            args.Append(Ident(t[a].Text.Substring(1).ToLowerInvariant())).Append(" => ");
                            from = Next(t, eq);
                        }
                        for (int m = from; m < argEnd; m++) args.Append(t[m].Text);
                    }
                    k = argEnd + 1;
                }
                t.RemoveRange(i, end - i);
                t.Insert(i, new Token(Kind.Word, "SELECT * FROM " + name + "(" + args.ToString().TrimEnd() + ")"));
            }
        }
    }
}
