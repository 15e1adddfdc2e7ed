// Stands in for SQL Server's T-SQL parser: splits scripts and batches into statements and rewrites
// the T-SQL forms that 004's SQL and schema use into SQLite's dialect. Only those forms are known.
using System.Text;

namespace SqlServerStandIn
{
    internal enum TokenKind { Space, Word, Quoted, Text, Number, Param, Symbol }

    internal readonly record struct Token(TokenKind Kind, string Value)
    {
        public bool Is(string word) => Kind == TokenKind.Word && string.Equals(Value, word, StringComparison.OrdinalIgnoreCase);

        public bool IsSymbol(string symbol) => Kind == TokenKind.Symbol && Value == symbol;

        /// <summary>The name of a plain or bracketed identifier, without its brackets.</summary>
        public string Name => Kind == TokenKind.Quoted ? Value.Substring(1, Value.Length - 2) : Value;
    }

    internal static class SqlText
    {
        /// <summary>
        /// Splits a script at the lines that hold only GO, as SQL Server's tools do.
        /// </summary>
        public static List<string> SplitGo(string script)
        {
            var batches = new List<string>();
            var current = new StringBuilder();
            foreach (string line in script.Replace("\r\n", "\n").Split('\n'))
            {
                // A line holding GO with a repeat count, such as GO 2, is not a separator here,
                // whereas sqlcmd and SQL Server Management Studio take it as one and run the batch
                // that many times.
                if (line.Trim().Equals("GO", StringComparison.OrdinalIgnoreCase))
                {
                    batches.Add(current.ToString());
                    current.Clear();
                }
                else
                {
                    current.Append(line).Append('\n');
                }
            }
            batches.Add(current.ToString());
            return batches.Where(b => b.Trim().Length > 0).ToList();
        }

        /// <summary>
        /// Cuts T-SQL into tokens. Comments become blanks; N'..' becomes a plain string.
        /// </summary>
        public static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
                    tokens.Add(new Token(TokenKind.Space, " "));
                }
                else if (c == '-' && At(sql, i + 1) == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    tokens.Add(new Token(TokenKind.Space, " "));
                }
                else if (c == '/' && At(sql, i + 1) == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? sql.Length : end + 2;
                    tokens.Add(new Token(TokenKind.Space, " "));
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1) == '\''))
                {
                    if (c != '\'') start = ++i;
                    // A string or quoted name that never closes runs to the end of the text with
                    // no error here, where SQL Server reports an unclosed quotation mark.
                    i = Closing(sql, i + 1, '\'');
                    tokens.Add(new Token(TokenKind.Text, sql.Substring(start, i - start)));
                }
                else if (c == '[' || c == '"')
                {
                    i = Closing(sql, i + 1, c == '[' ? ']' : '"');
                    tokens.Add(new Token(TokenKind.Quoted, sql.Substring(start, i - start)));
                }
                else if (c == '@')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '@' or '#' or '$')) i++;
                    tokens.Add(new Token(TokenKind.Param, sql.Substring(start, i - start)));
                }
                else if (char.IsDigit(c) || (c == '.' && char.IsDigit(At(sql, i + 1))))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    // Only digits and dots make a number here, so a float literal such as 1.5E3,
                    // which SQL Server reads as one number, becomes the number 1.5 and the word
                    // E3.
                    tokens.Add(new Token(TokenKind.Number, sql.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c is '_' or '#')
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] is '_' or '#' or '$')) i++;
                    // A word stops at @ here, though SQL Server allows @ after the first character
                    // of a regular identifier.
                    tokens.Add(new Token(TokenKind.Word, sql.Substring(start, i - start)));
                }
                else
                {
                    i++;
                    tokens.Add(new Token(TokenKind.Symbol, c.ToString()));
                }
            }
            return tokens;
        }

        /// <summary>
        /// Splits tokens into statements at the semicolons outside parentheses, trimming blanks.
        /// </summary>
        public static List<List<Token>> SplitStatements(List<Token> tokens)
        {
            var statements = new List<List<Token>>();
            var current = new List<Token>();
            int depth = 0;
            foreach (Token t in tokens)
            {
                if (t.IsSymbol("(")) depth++;
                if (t.IsSymbol(")")) depth--;
                // Statements are cut only at semicolons. SQL Server also accepts statements that
                // follow one another with no semicolon, and here such statements stay together as
                // one.
                if (t.IsSymbol(";") && depth == 0)
                {
                    statements.Add(current);
                    current = new List<Token>();
                }
                else
                {
                    current.Add(t);
                }
            }
            statements.Add(current);
            return statements.Select(Trim).Where(s => s.Count > 0).ToList();
        }

        public static List<Token> Trim(List<Token> tokens)
        {
            int start = 0, end = tokens.Count;
            while (start < end && tokens[start].Kind == TokenKind.Space) start++;
            while (end > start && tokens[end - 1].Kind == TokenKind.Space) end--;
            return tokens.GetRange(start, end - start);
        }

        public static string Join(IEnumerable<Token> tokens) => string.Concat(tokens.Select(t => t.Value));

        /// <summary>The tokens that are not blanks.</summary>
        public static List<Token> Words(List<Token> tokens) => tokens.Where(t => t.Kind != TokenKind.Space).ToList();

        /// <summary>
        /// Rewrites one T-SQL statement (no MERGE, no DDL) into SQLite: drops the dbo. prefix and
        /// table hints (WITH (HOLDLOCK)), turns SCOPE_IDENTITY() into last_insert_rowid(), an
        /// UPDATE's OUTPUT inserted.x into RETURNING x, and lowers parameter names, since SQL
        /// Server matches them ignoring case and SQLite does not.
        /// </summary>
        public static List<Token> Rewrite(List<Token> tokens)
        {
            var result = new List<Token>();
            List<Token>? returning = null;
            for (int i = 0; i < tokens.Count; i++)
            {
                Token t = tokens[i];
                if ((t.Is("dbo") || t.Value.Equals("[dbo]", StringComparison.OrdinalIgnoreCase)) && At(tokens, i + 1).IsSymbol("."))
                {
                    i++;
                }
                else if (t.Is("WITH") && Next(tokens, i).IsSymbol("("))
                {
                    i = Match(tokens, NextIndex(tokens, i));
                }
                else if (t.Is("SCOPE_IDENTITY"))
                {
                    result.Add(new Token(TokenKind.Word, "last_insert_rowid"));
                }
                else if (t.Kind == TokenKind.Param)
                {
                    result.Add(new Token(TokenKind.Param, t.Value.ToLowerInvariant()));
                }
                else if (t.Is("OUTPUT") && tokens.Count > 0 && Words(tokens)[0].Is("UPDATE"))
                {
                    returning = new List<Token> { new Token(TokenKind.Word, " RETURNING ") };
                    for (i++; i < tokens.Count && !tokens[i].Is("WHERE") && !tokens[i].Is("FROM"); i++)
                    {
                        if ((tokens[i].Is("inserted") || tokens[i].Is("deleted")) && At(tokens, i + 1).IsSymbol("."))
                            i++;
                        else
                            returning.Add(tokens[i]);
                    }
                    i--;
                }
                else
                {
                    result.Add(t);
                }
            }
            if (returning != null)
                result.AddRange(returning);
            return result;
        }

        /// <summary>
        /// Turns MERGE target [WITH (hints)] AS T USING (VALUES (...)) AS U (cols) ON cond WHEN
        /// MATCHED THEN UPDATE SET ... WHEN NOT MATCHED THEN INSERT (...) VALUES (...) into an
        /// UPDATE and an INSERT ... WHERE NOT EXISTS. The source values are put in place of U.col,
        /// so each comparison takes the target column's collation.
        /// </summary>
        public static List<List<Token>> RewriteMerge(List<Token> statement)
        {
            List<Token> w = Words(Rewrite(statement));
            int i = 1;
            if (w[i].Is("INTO")) i++;
            Token target = w[i++];
            if (w[i].Is("AS")) i++;
            string targetAlias = w[i].Is("USING") ? target.Name : w[i++].Name;
            Expect(w[i++].Is("USING") && w[i++].IsSymbol("(") && w[i++].Is("VALUES") && w[i].IsSymbol("("), "MERGE ... USING (VALUES (...))");
            int valuesEnd = Match(w, i);
            List<List<Token>> values = SplitCommas(w.GetRange(i + 1, valuesEnd - i - 1));
            i = valuesEnd + 2;
            if (w[i].Is("AS")) i++;
            string sourceAlias = w[i++].Name;
            int columnsEnd = Match(w, i);
            List<string> columns = SplitCommas(w.GetRange(i + 1, columnsEnd - i - 1)).Select(c => c[0].Name).ToList();
            i = columnsEnd + 1;
            Expect(w[i++].Is("ON") && columns.Count == values.Count, "MERGE ... ON");

            // Source columns become their values; target columns lose their alias.
            List<Token> Substitute(List<Token> part)
            {
                var output = new List<Token>();
                for (int k = 0; k < part.Count; k++)
                {
                    bool dotted = k + 2 < part.Count && part[k + 1].IsSymbol(".");
                    if (dotted && part[k].Name.Equals(sourceAlias, StringComparison.OrdinalIgnoreCase))
                    {
                        int column = columns.FindIndex(c => c.Equals(part[k + 2].Name, StringComparison.OrdinalIgnoreCase));
                        Expect(column >= 0, $"MERGE source column {part[k + 2].Value}");
                        output.Add(new Token(TokenKind.Symbol, "("));
                        output.AddRange(Spaced(values[column]));
                        output.Add(new Token(TokenKind.Symbol, ")"));
                        k += 2;
                    }
                    else if (dotted && part[k].Name.Equals(targetAlias, StringComparison.OrdinalIgnoreCase))
                    {
                        output.Add(part[k + 2]);
                        k += 2;
                    }
                    else
                    {
                        output.Add(part[k]);
                    }
                    output.Add(new Token(TokenKind.Space, " "));
                }
                return output;
            }

            int whenAt = w.FindIndex(i, t => t.Is("WHEN"));
            Expect(whenAt > 0, "MERGE ... WHEN");
            string condition = Join(Substitute(w.GetRange(i, whenAt - i)));
            string table = target.Value;
            var statements = new List<List<Token>>();
            while (whenAt >= 0 && whenAt < w.Count)
            {
                int next = w.FindIndex(whenAt + 1, t => t.Is("WHEN"));
                int end = next < 0 ? w.Count : next;
                bool notMatched = w[whenAt + 1].Is("NOT");
                int then = w.FindIndex(whenAt, t => t.Is("THEN"));
                List<Token> action = Substitute(w.GetRange(then + 1, end - then - 1));
                Expect(w[then + 1].Is(notMatched ? "INSERT" : "UPDATE"), "MERGE ... WHEN MATCHED THEN UPDATE ... WHEN NOT MATCHED THEN INSERT");
                string sql = notMatched
                    ? InsertSelect(action, table, condition)
                    : $"UPDATE {table} {Join(action.Skip(2))} WHERE {condition}";
                statements.Add(Tokenize(sql));
                whenAt = next;
            }
            return statements;
        }

        // INSERT (cols) VALUES (vals) → INSERT INTO table (cols) SELECT vals WHERE NOT EXISTS (...)
        private static string InsertSelect(List<Token> action, string table, string condition)
        {
            List<Token> a = Words(action);
            int columnsEnd = Match(a, 1);
            int valuesStart = columnsEnd + 2;
            Expect(a[0].Is("INSERT") && a[1].IsSymbol("(") && a[columnsEnd + 1].Is("VALUES"), "MERGE ... INSERT (...) VALUES (...)");
            int valuesEnd = Match(a, valuesStart);
            return $"INSERT INTO {table} {Join(Spaced(a.GetRange(1, columnsEnd)))} SELECT {Join(Spaced(a.GetRange(valuesStart + 1, valuesEnd - valuesStart - 1)))}" +
                   $" WHERE NOT EXISTS (SELECT 1 FROM {table} WHERE {condition})";
        }

        public static List<List<Token>> SplitCommas(List<Token> tokens)
        {
            var parts = new List<List<Token>> { new List<Token>() };
            int depth = 0;
            foreach (Token t in tokens)
            {
                if (t.IsSymbol("(")) depth++;
                if (t.IsSymbol(")")) depth--;
                if (t.IsSymbol(",") && depth == 0)
                    parts.Add(new List<Token>());
                else
                    parts[^1].Add(t);
            }
            return parts.Select(Trim).ToList();
        }

        /// <summary>The index of the parenthesis that closes the one at open.</summary>
        public static int Match(List<Token> tokens, int open)
        {
            int depth = 0;
            for (int i = open; i < tokens.Count; i++)
            {
                if (tokens[i].IsSymbol("(")) depth++;
                if (tokens[i].IsSymbol(")") && --depth == 0) return i;
            }
            throw new NotSupportedException("Unclosed parenthesis");
        }

        public static void Expect(bool condition, string form)
        {
            if (!condition)
                throw new NotSupportedException($"The stand-in does not take this form: {form}");
        }

        private static IEnumerable<Token> Spaced(IEnumerable<Token> tokens) => tokens.SelectMany(t => new[] { t, new Token(TokenKind.Space, " ") });

        private static int NextIndex(List<Token> tokens, int i)
        {
            do i++; while (i < tokens.Count && tokens[i].Kind == TokenKind.Space);
            return i;
        }

        private static Token Next(List<Token> tokens, int i) => At(tokens, NextIndex(tokens, i));

        private static Token At(List<Token> tokens, int i) => i < tokens.Count ? tokens[i] : new Token(TokenKind.Space, "");

        private static char At(string s, int i) => i < s.Length ? s[i] : '\0';

        // The index just past the quote that closes a quoted run; a doubled quote stays inside.
        private static int Closing(string s, int i, char quote)
        {
            while (i < s.Length)
            {
                if (s[i] == quote)
                {
                    if (At(s, i + 1) != quote) return i + 1;
                    i++;
                }
                i++;
            }
            return i;
        }
    }
}
