// Stands in for SQL Server's query engine: runs T-SQL batches on an in-memory SQLite database
// through Microsoft.Data.Sqlite, keeps the stored procedures that scripts create, and writes each
// statement's results as TDS tokens.
using System.Globalization;
using Microsoft.Data.Sqlite;

namespace SqlServerStandIn
{
    internal sealed class SqlEngine : IDisposable
    {
        private readonly SqliteConnection _db = new SqliteConnection("Data Source=:memory:");
        private readonly Dictionary<string, List<List<Token>>> _procedures = new Dictionary<string, List<List<Token>>>(StringComparer.OrdinalIgnoreCase);

        public SqlEngine()
        {
            _db.Open();
            // Text columns compare as under SQL Server's usual collation: case and trailing blanks
            // are ignored.
            _db.CreateCollation("TSQL", (a, b) => string.Compare(a.TrimEnd(' '), b.TrimEnd(' '), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Runs a T-SQL script batch by batch (GO separates them); the first error stops it.
        /// </summary>
        public void RunScript(string script)
        {
            foreach (string batch in SqlText.SplitGo(script))
            {
                var reply = new TdsWriter();
                Execute(batch, new Dictionary<string, object?>(), reply, rpc: false);
                if (reply.Failure != null)
                    throw new InvalidOperationException($"{reply.Failure} in:\n{batch}");
            }
        }

        /// <summary>
        /// Runs one batch with its parameters (names in lower case) and writes the replies. A batch
        /// from sp_executesql (rpc) ends with DONEPROC, a language batch with DONE. The first
        /// failing statement ends the batch with an error.
        /// </summary>
        public void Execute(string sql, Dictionary<string, object?> parameters, TdsWriter reply, bool rpc)
        {
            lock (_db)
            {
                try
                {
                    List<Token> tokens = SqlText.Tokenize(sql);
                    List<Token> words = SqlText.Words(tokens);
                    if (words.Count > 1 && words[0].Is("CREATE") && (words[1].Is("PROCEDURE") || words[1].Is("PROC")))
                        CreateProcedure(tokens);
                    else
                        foreach (List<Token> statement in SqlText.SplitStatements(tokens))
                            RunStatement(statement, parameters, reply, rpc ? TdsWriter.DoneInProc : TdsWriter.DoneToken);

                    if (rpc)
                        reply.ReturnStatus(0);
                    reply.Done(rpc ? TdsWriter.DoneProc : TdsWriter.DoneToken, TdsWriter.DoneFinal, 0);
                }
                catch (Exception ex)
                {
                    reply.Error(ex.Message, rpc);
                }
            }
        }

        private void RunStatement(List<Token> statement, Dictionary<string, object?> parameters, TdsWriter reply, byte doneToken)
        {
            List<Token> words = SqlText.Words(statement);
            Token first = words[0];
            // SET NOCOUNT ON and the like change nothing here.
            if (first.Is("SET"))
                return;
            if (first.Is("EXEC") || first.Is("EXECUTE"))
            {
                RunProcedure(SqlText.Words(SqlText.Rewrite(statement)), parameters, reply);
                return;
            }

            List<string> sqlite;
            if (first.Is("MERGE"))
                sqlite = SqlText.RewriteMerge(statement).Select(SqlText.Join).ToList();
            else if (first.Is("CREATE") && words[1].Is("TABLE"))
                sqlite = new List<string> { CreateTable(statement) };
            else
                sqlite = new List<string> { SqlText.Join(SqlText.Rewrite(statement)) };

            long count = 0;
            foreach (string text in sqlite)
                count += RunSqlite(text, parameters, reply);

            bool counted = first.Is("SELECT") || first.Is("INSERT") || first.Is("UPDATE") || first.Is("DELETE") || first.Is("MERGE");
            reply.Done(doneToken, (ushort)(TdsWriter.DoneMore | (counted ? TdsWriter.DoneCount : 0)), count);
        }

        /// <summary>
        /// Runs one SQLite statement. A result set is sent with each column typed by its declared
        /// T-SQL type; the count returned is its rows, or the rows changed.
        /// </summary>
        private long RunSqlite(string text, Dictionary<string, object?> parameters, TdsWriter reply)
        {
            using SqliteCommand command = _db.CreateCommand();
            command.CommandText = text;
            foreach (var (name, value) in parameters)
                command.Parameters.AddWithValue(name, value switch
                {
                    null => DBNull.Value,
                    decimal d => (double)d,
                    bool b => b ? 1L : 0L,
                    DateTime t => t.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
                    _ => value
                });

            using SqliteDataReader reader = command.ExecuteReader();
            if (reader.FieldCount == 0)
                return Math.Max(0, reader.RecordsAffected);

            // The declared type is read while the first row is current; expressions have none.
            var declared = new string[reader.FieldCount];
            for (int i = 0; i < declared.Length; i++)
            {
                try { declared[i] = reader.GetDataTypeName(i); }
                catch (InvalidOperationException) { declared[i] = ""; }
            }
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                reader.GetValues(row);
                rows.Add(row);
            }

            var columns = Enumerable.Range(0, declared.Length)
                .Select(i => ColumnType.For(reader.GetName(i), declared[i], rows.Select(r => r[i]).ToList()))
                .ToList();
            // Every value is converted before anything is written, so a bad value fails the
            // statement cleanly.
            var values = rows.Select(r => columns.Select((c, i) => c.Convert(r[i])).ToArray()).ToList();
            reply.Columns(columns);
            foreach (object?[] row in values)
                reply.Row(columns, row);
            return rows.Count;
        }

        /// <summary>
        /// EXEC [dbo.]name runs the procedure's statements, with the caller's parameters.
        /// </summary>
        private void RunProcedure(List<Token> words, Dictionary<string, object?> parameters, TdsWriter reply)
        {
            SqlText.Expect(words.Count == 2, "EXEC of a procedure with arguments");
            if (!_procedures.TryGetValue(words[1].Name, out List<List<Token>>? body))
                throw new InvalidOperationException($"Could not find stored procedure '{words[1].Name}'.");
            foreach (List<Token> statement in body)
                RunStatement(statement, parameters, reply, TdsWriter.DoneInProc);
            reply.ReturnStatus(0);
            reply.Done(TdsWriter.DoneProc, TdsWriter.DoneMore, 0);
        }

        /// <summary>
        /// CREATE PROC[EDURE] [dbo.]name AS [BEGIN] statements; [END]: keeps the statements.
        /// </summary>
        private void CreateProcedure(List<Token> tokens)
        {
            List<int> words = Enumerable.Range(0, tokens.Count).Where(i => tokens[i].Kind != TokenKind.Space).ToList();
            SqlText.Expect(words.Count > 4, "CREATE PROCEDURE name AS ...");
            int nameAt = words[tokens[words[3]].IsSymbol(".") ? 4 : 2];
            string name = tokens[nameAt].Name;
            int asAt = tokens.FindIndex(nameAt + 1, t => t.Is("AS"));
            SqlText.Expect(asAt > 0, "CREATE PROCEDURE name AS ...");
            List<Token> body = SqlText.Trim(tokens.GetRange(asAt + 1, tokens.Count - asAt - 1));
            if (body.Count > 1 && body[0].Is("BEGIN") && body[^1].Is("END"))
                body = body.GetRange(1, body.Count - 2);
            _procedures[name] = SqlText.SplitStatements(body);
        }

        /// <summary>
        /// CREATE TABLE in T-SQL becomes SQLite's, keeping each column's declared type as its
        /// SQLite type name (CHAR(12) as CHAR_12, DECIMAL(18,4) as DECIMAL_18_4) so replies use it.
        /// Text columns get the TSQL collation; an IDENTITY column becomes SQLite's
        /// autoincrementing key.
        /// </summary>
        private static string CreateTable(List<Token> statement)
        {
            List<Token> w = SqlText.Words(SqlText.Rewrite(statement));
            SqlText.Expect(w.Count > 4 && w[3].IsSymbol("("), "CREATE TABLE name (...)");
            int close = SqlText.Match(w, 3);
            var definitions = new List<string>();
            foreach (List<Token> item in SqlText.SplitCommas(w.GetRange(4, close - 4)))
            {
                var kept = item.Where(t => !t.Is("CLUSTERED") && !t.Is("NONCLUSTERED")).ToList();
                if (kept[0].Is("CONSTRAINT") || kept[0].Is("PRIMARY") || kept[0].Is("UNIQUE") || kept[0].Is("FOREIGN") || kept[0].Is("CHECK"))
                {
                    definitions.Add(string.Join(" ", kept.Select(t => t.Value)));
                    continue;
                }

                string type = kept[1].Name.ToUpperInvariant();
                int k = 2;
                if (k < kept.Count && kept[k].IsSymbol("("))
                {
                    int end = SqlText.Match(kept, k);
                    type += "_" + string.Join("_", kept.GetRange(k + 1, end - k - 1).Where(t => !t.IsSymbol(",")).Select(t => t.Value.ToUpperInvariant()));
                    k = end + 1;
                }
                type = type switch { "TEXT" => "VARCHAR_MAX", "NTEXT" => "NVARCHAR_MAX", "INTEGER" => "INT", "REAL" => "FLOAT_24", _ => type };

                bool identity = kept.Any(t => t.Is("IDENTITY"));
                var constraints = new List<string>();
                for (int j = k; j < kept.Count; j++)
                {
                    if (kept[j].Is("IDENTITY") && j + 1 < kept.Count && kept[j + 1].IsSymbol("("))
                        j = SqlText.Match(kept, j + 1);
                    else if (kept[j].Is("COLLATE"))
                        j++;
                    else if (!kept[j].Is("IDENTITY") && !(identity && (kept[j].Is("PRIMARY") || kept[j].Is("KEY"))))
                        constraints.Add(kept[j].Value);
                }

                bool text = type.StartsWith("CHAR") || type.StartsWith("NCHAR") || type.StartsWith("VARCHAR") || type.StartsWith("NVARCHAR");
                string column = identity ? "INTEGER PRIMARY KEY AUTOINCREMENT" : type + (text ? " COLLATE TSQL" : "");
                definitions.Add($"{kept[0].Value} {column} {string.Join(" ", constraints)}");
            }
            return $"CREATE TABLE {w[2].Value} ({string.Join(", ", definitions)})";
        }

        public void Dispose()
        {
            lock (_db)
                _db.Dispose();
        }
    }
}
