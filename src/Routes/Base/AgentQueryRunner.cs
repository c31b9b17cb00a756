using MySql.Data.MySqlClient;
using Npgsql;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace TalroTix.Routes.Base {

    /// <summary>
    /// Runs a natural-language-to-SQL request (the model writes the query, not the server)
    /// through an engine driver, for the PostgreSQL, MySQL/MariaDB and SQL Server databases.
    /// The node can only READ: the guard refuses every other statement (one statement per call,
    /// no data-changing keyword, no side-effecting or waiting function, a read must come first),
    /// the reader holds at most <c>maxRows</c> rows, and the statement runs inside a transaction
    /// that is rolled back right after the read.
    /// <para>
    /// Defense lines, not a sandbox: on PostgreSQL and MySQL/MariaDB the transaction can be made
    /// read-only, so a statement that still writes is refused by the server. SQL Server and
    /// CrateDB only get the per-call guard and the rollback; beyond that the privileges the
    /// DataSource grants are the answer. An unquoted procedure call or COPY is refused outright.
    /// </para>
    /// <para>
    /// One connection per call, torn down when the read is done.
    /// </para>
    /// </summary>
    public static class AgentQueryRunner {

        /// <summary>The words a read query may start with.</summary>
        private static readonly HashSet<string> ReadStarts = new(StringComparer.OrdinalIgnoreCase)
            { "SELECT", "WITH", "SHOW", "EXPLAIN", "DESCRIBE", "DESC" };

        /// <summary>The identifier-shaped words of a statement that write data or a file, or lock rows.</summary>
        private static readonly HashSet<string> WriteKeywords = new(StringComparer.OrdinalIgnoreCase) {
            // Data, file or lock writes buried inside an otherwise-read statement:
            // "SELECT … INTO OUTFILE" (MySQL) and "SELECT … FOR UPDATE" (a read that LOCKS).
            // INTO is refused because SQL Server's and PostgreSQL's SELECT INTO create and fill a table.
             "INTO", "OUTFILE", "DUMPFILE", "INSERT", "UPDATE", "DELETE",
            "MERGE", "UPSERT", "TRUNCATE", "DROP", "ALTER", "CREATE",
            "GRANT", "REVOKE", "COPY", "CALL", "EXEC", "EXECUTE",
        };

        /// <summary>
        /// Functions that act outside the transaction even though their statement is a
        /// read: dblink (PostgreSQL's database links), the server's signals and files, large
        /// objects, configuration, locks, and other engines reached through SQL Server's functions.
        /// Advisory locks stay visible to the other sessions after the transaction ends.
        /// </summary>
        private static readonly HashSet<string> SideEffectFunctions = new(StringComparer.OrdinalIgnoreCase) {
            "dblink", "dblink_exec", "dblink_connect", "dblink_connect_u", "dblink_send_query", "dblink_open", "dblink_fetch",
            "pg_terminate_backend", "pg_cancel_backend", "pg_reload_conf", "pg_rotate_logfile",
            "pg_promote", "pg_switch_wal", "pg_create_restore_point", "pg_logical_emit_message", "pg_notify",
            "pg_read_file", "pg_read_binary_file", "pg_ls_dir", "pg_stat_file",
            "pg_file_write", "pg_file_rename", "pg_file_unlink", "pg_file_sync",
            "lo_import", "lo_export", "lo_unlink", "lo_create", "lo_from_bytea", "lo_put",
            "set_config", "pg_advisory_lock", "pg_advisory_lock_shared",
            "pg_try_advisory_lock", "pg_try_advisory_lock_shared",
            // query_to_xml runs its text as a statement, hidden from the guard inside a string
            "query_to_xml", "query_to_xml_and_xmlschema", "query_to_xmlschema", "cursor_to_xml", "load_file",
            "sys_exec", "sys_eval", "get_lock", "xp_cmdshell", "openrowset", "opendatasource", "openquery",
        };

        /// <summary>The functions that only WAIT (a sleep, or a benchmark loop), so a read cannot hold the connection for nothing.</summary>
        private static readonly HashSet<string> DelayFunctions = new(StringComparer.OrdinalIgnoreCase) {
            "pg_sleep", "pg_sleep_for", "pg_sleep_until", "sleep", "benchmark", "system$wait",
        };

        /// <summary>Connection-string secrets and user names, masked out of the errors the model sees.</summary>
        private static readonly Regex ConnectionSecrets = new("(?i)(password|pwd|user id|uid|username)\\s*=\\s*[^;]*", RegexOptions.Compiled);

        /// <summary>
        /// Whether the engine can run the statement inside a read-only transaction:
        /// PostgreSQL and MySQL/MariaDB, but not CrateDB.
        /// </summary>
        public static bool HasReadOnlyTransactions(SqlDialect dialect, bool isCrateDb) =>
            !isCrateDb && (dialect == SqlDialect.Postgres || dialect == SqlDialect.MySql);

        /// <summary>
        /// Checks one SQL statement on the lexer's tokens. A function named through a quoted
        /// identifier is checked by the identifier's body too.
        /// </summary>
        /// <returns>What the model should fix before it tries again, or <c>null</c> when the statement may run.</returns>
        public static string StatementProblem(string query, SqlDialect dialect) {
            if (string.IsNullOrWhiteSpace(query)) return "the query is empty.";

            List<SqlToken> tokens = SqlLexer.Tokenize(query, dialect);
            foreach (SqlToken token in tokens) {
                // Unclosed quotes and comments are refused before statements are counted. Inside
                // such a token a semicolon or keyword would be hidden from every later check.
                if (token.Unterminated)
                    return "the query has an unclosed quote or comment.";

                // MySQL and MariaDB execute a /*! … */ comment: a statement the guard cannot see a keyword through.
                if (token.Executable)
                    return "executable comments (/*! … */) are not allowed.";

                // Whether a backslash escapes inside quotes depends on the server's mode, so the
                // lexer cannot know where such a quote ends.
                if (token.Kind == SqlTokenKind.Literal && query.IndexOf('\\', token.Start, token.Length) >= 0)
                    return "a backslash inside a quoted string or identifier is not allowed: the server's quoting mode (NO_BACKSLASH_ESCAPES, ANSI_QUOTES, standard_conforming_strings) decides where it ends. Write the value without one, or doubling the quote ('it''s').";

                // Outside PostgreSQL a server may not end a line comment at a lone '\r', and would
                // read the rest of the statement as comment text.
                if (token.Kind == SqlTokenKind.LineComment && dialect != SqlDialect.Postgres && EndsAtLoneCarriageReturn(query, token))
                    return "a line comment cannot end in a carriage return without a line feed: use \\n or \\r\\n line breaks.";
            }

            // A query made only of semicolons and comments counts 0 and is refused here. This also
            // guarantees that FindIndex below finds a significant token.
            if (Statements(tokens) != 1)
                return "send one statement per call.";

            // Non-ASCII letters and spaces outside quotes can be folded into other words by a server.
            foreach (SqlToken token in tokens)
                if ((token.Kind == SqlTokenKind.Whitespace || token.Kind == SqlTokenKind.Word || token.Kind == SqlTokenKind.Number || token.Kind == SqlTokenKind.Symbol) && HasNonAscii(query, token))
                    return "non-ASCII characters are only allowed inside quoted strings, quoted identifiers and comments: quote a non-ASCII name (\"medição\") and use ASCII spaces.";
            // This index is never -1 here, because the single-statement check above proved there
            // is at least one significant token.
            int first = tokens.FindIndex(token => !token.IsTrivia);
            SqlToken starter = tokens[first];
            if (starter.Kind != SqlTokenKind.Word || !ReadStarts.Contains(starter.Text(query)))
                return "a read query must start with SELECT, WITH, SHOW, EXPLAIN or DESCRIBE.";
            // SHOW decides whether CREATE may appear, but only directly after the starting word,
            // as checked in the loop.
            bool show = string.Equals(starter.Text(query), "SHOW", StringComparison.OrdinalIgnoreCase);
            for (int i = first; i < tokens.Count; i++) {
                SqlToken token = tokens[i];
                if (token.Kind == SqlTokenKind.Word) {
                    string word = token.Text(query);

                    // "SHOW CREATE TABLE" draws the table's definition; the word is writing
                    // in every other position.
                    if (show && i > first && string.Equals(word, "CREATE", StringComparison.OrdinalIgnoreCase) && PreviousWord(tokens, i) == first)
                        continue;

                    // A write keyword: data changed, a file written, or a lock.
                    if (WriteKeywords.Contains(word))
                        return $"a read query cannot use {word.ToUpperInvariant()}: it writes data, a file or a variable, or locks rows.";

                    // A function that writes data, files or signals, reads another engine, or acts beyond the transaction, nested under a read.
                    if (SideEffectFunctions.Contains(word))
                        return $"a read query cannot call {word.ToLowerInvariant()}: it acts outside the read-only transaction.";

                    // WAITFOR is SQL Server's sleep, a statement by its own grammar.
                    if (string.Equals(word, "WAITFOR", StringComparison.OrdinalIgnoreCase))
                        return DelayProblem("WAITFOR");

                    // A delay function called: it only holds the connection.
                    if (DelayFunctions.Contains(word) && IsCalled(tokens, i, query))
                        return DelayProblem(word.ToLowerInvariant());
                } else if (token.Kind == SqlTokenKind.Literal) {
                    // A quoted identifier can name a function too, so its body goes through the same lists.
                    if (IsIdentifierQuote(token.Quote, dialect) || (dialect == SqlDialect.MySql && token.Quote == SqlQuote.Double && IsCalled(tokens, i, query))) {
                        // PostgreSQL's U&"…" escapes can spell any name, so a read refuses them.
                        if (dialect == SqlDialect.Postgres && i >= 2 && tokens[i - 1].Kind == SqlTokenKind.Symbol && query[tokens[i - 1].Start] == '&' && tokens[i - 2].Kind == SqlTokenKind.Word && (tokens[i - 2].Text(query) == "U" || tokens[i - 2].Text(query) == "u"))
                            return "Unicode-escaped identifiers (U&\"…\") are not allowed.";

                        // The body is the identifier without its quotes, so "pg_sleep" and
                        // [xp_cmdshell] meet the same lists as the bare words. The lists ignore
                        // case.
                        string body = SqlLexer.Body(query, token);
                        if (SideEffectFunctions.Contains(body))
                            return $"a read query cannot call {body.ToLowerInvariant()}: it acts outside the read-only transaction.";

                        // Like the bare word, a quoted delay name is refused only when it is
                        // called.
                        if (DelayFunctions.Contains(body) && IsCalled(tokens, i, query))
                            return DelayProblem(body.ToLowerInvariant());
                    }
                }
            }
            // Null is the only result that lets RunAsync go on to execute the statement.
            return null;
        }

        /// <summary>Whether a token spans a non-ASCII character.</summary>
        private static bool HasNonAscii(string query, SqlToken token) {
            // The scan covers the token's own span only, from Start up to but not including End.
            for (int i = token.Start; i < token.End; i++)
                if (query[i] >= 128) return true;
            return false;
        }

        /// <summary>
        /// The statement the executor sends, with trailing comments and semicolons cut off.
        /// </summary>
        internal static string ExecutableText(string query, SqlDialect dialect) {
            List<SqlToken> tokens = SqlLexer.Tokenize(query, dialect);
            int end = tokens.FindLastIndex(token => !token.IsTrivia && token.Kind != SqlTokenKind.Semicolon);
            // For example, "SELECT 1; -- done" becomes "SELECT 1". When every token is trivia or a
            // semicolon, end is -1 and the text is returned unchanged. The guard has already
            // refused that case as zero statements.
            return end >= 0 ? query[..tokens[end].End] : query;
        }

        /// <summary>
        /// Runs one guarded statement. The per-call guard refuses anything but a single read
        /// starting with SELECT, WITH, SHOW, EXPLAIN, DESCRIBE or DESC. On MySQL/MariaDB the
        /// statement runs inside a transaction opened with START TRANSACTION and ended with a
        /// ROLLBACK; on the other engines inside a driver transaction that is rolled back as soon
        /// as the read ends, so nothing the statement did is committed. Failures reach the model as
        /// <c>query_failed</c>, with connection secrets masked. Rows come back as JSON-safe values,
        /// at most <c>maxRows</c>; <c>truncated</c> is set when there were more.
        /// </summary>
        /// <remarks>
        /// <paramref name="readOnlyTransaction"/> makes the transaction read-only on PostgreSQL
        /// (SET TRANSACTION READ ONLY) and on MySQL/MariaDB (START TRANSACTION READ ONLY).
        /// </remarks>
        public static async Task<AgentQueryResult> RunAsync(Func<DbConnection> connect, SqlDialect dialect, bool readOnlyTransaction,
            string query, int maxRows, TimeSpan timeout, CancellationToken cancellationToken) {
            string problem = StatementProblem(query, dialect);
            if (problem != null) return AgentQueryResult.Refused("query_refused", problem);

            // The guard checks the text as the model wrote it. Only afterwards are trailing
            // comments and semicolons cut, so the text that runs is a prefix of the checked text.
            query = ExecutableText(query, dialect);
            try {
                await using DbConnection connection = connect();

                // MySql.Data would split a batch of statements on its own: the connection string turns that off.
                if (dialect == SqlDialect.MySql) RefuseBatches(connection);
                await connection.OpenAsync(cancellationToken).ConfigureAwait(false);
                if (dialect == SqlDialect.MySql) {
                    await ExecuteAsync(connection, null,
                        readOnlyTransaction ? "START TRANSACTION READ ONLY" : "START TRANSACTION",
                        timeout, cancellationToken).ConfigureAwait(false);

                    try {
                        // A null transaction is passed on purpose, because on MySQL the
                        // transaction lives on the connection, not in a DbTransaction object.
                        var (rows, truncated) = await ReadRowsAsync(connection, null, dialect, query, maxRows, timeout, cancellationToken).ConfigureAwait(false);
                        return new AgentQueryResult(true, null, null, rows, truncated);
                    } finally {
                        // The ROLLBACK runs whether the read succeeded, failed or was cancelled,
                        // so nothing opened by START TRANSACTION is ever committed on this
                        // connection.
                        await RollbackQuietlyAsync(connection).ConfigureAwait(false);
                    }
                }

                // On this path the transaction is opened before SET TRANSACTION READ ONLY, which
                // PostgreSQL only accepts before the transaction's first query. Putting the read
                // ahead of it would leave the transaction writable.
                await using DbTransaction transaction = await connection.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
                try {
                    if (readOnlyTransaction && dialect == SqlDialect.Postgres)
                        await ExecuteAsync(connection, transaction, "SET TRANSACTION READ ONLY", timeout, cancellationToken).ConfigureAwait(false);

                    var (rows, truncated) = await ReadRowsAsync(connection, transaction, dialect, query, maxRows, timeout, cancellationToken).ConfigureAwait(false);
                    return new AgentQueryResult(true, null, null, rows, truncated);
                } finally {
                    // The transaction is always rolled back, even after a successful read. A
                    // successful statement is never committed.
                    await RollbackQuietlyAsync(transaction).ConfigureAwait(false);
                }
            } catch (OperationCanceledException) {
                // Cancellation is rethrown instead of being turned into query_failed. This lets
                // the caller tell a cancelled call apart from a failed query.
                throw;
            } catch (DbException caught1) {
                // A write that slipped the guard fails the transaction, and a server can refuse any
                // read anyway (a permission, a lock timeout, data it cannot convert): the model needs
                // the reason, not an exception.
                return AgentQueryResult.Refused("query_failed", Clean(caught1.Message));
            } catch (InvalidOperationException caught2) {
                // Driver state errors, and the wrong-connection-type errors thrown by
                // RefuseBatches and ExecuteReaderAsync, reach the model as query_failed with
                // secrets masked.
                return AgentQueryResult.Refused("query_failed", Clean(caught2.Message));
            } catch (Exception caught3) {
                // Any other failure is reported with its type's name.
                return AgentQueryResult.Refused("query_failed", $"the query failed ({caught3.GetType().Name}): {Clean(caught3.Message)}");
            }
        }

        /// <summary>The read that draws the schema in the right dialect, for the agent's context, leaving out the system schemas.</summary>
        public static string SchemaQuery(SqlDialect dialect, bool isCrateDb) => dialect switch {
            SqlDialect.MySql => "SELECT table_schema, table_name, column_name, data_type FROM information_schema.columns "
                + "WHERE table_schema NOT IN ('mysql', 'information_schema', 'performance_schema', 'sys') "
                + "ORDER BY table_schema, table_name, ordinal_position",
            SqlDialect.SqlServer => "SELECT TABLE_SCHEMA AS table_schema, TABLE_NAME AS table_name, COLUMN_NAME AS column_name, DATA_TYPE AS data_type "
                + "FROM INFORMATION_SCHEMA.COLUMNS ORDER BY TABLE_SCHEMA, TABLE_NAME, ORDINAL_POSITION",
            _ when isCrateDb => "SELECT table_schema, table_name, column_name, data_type FROM information_schema.columns "
                + "WHERE table_schema NOT IN ('sys', 'information_schema', 'pg_catalog', 'blob') "
                + "ORDER BY table_schema, table_name, ordinal_position",
            _ => "SELECT table_schema, table_name, column_name, data_type FROM information_schema.columns "
                + "WHERE table_schema NOT IN ('pg_catalog', 'information_schema') "
                + "ORDER BY table_schema, table_name, ordinal_position"
        };

        /// <summary>
        /// Groups the schema reader's flat columns rows into the structure the agent works from:
        /// one entry per schema-qualified table, with its columns as written ("name type").
        /// The engines return the column names in lower or upper case, so the lookup ignores
        /// the case, and the result keeps the catalog's order.
        /// </summary>
        public static IReadOnlyList<Dictionary<string, object>> GroupSchema(IReadOnlyList<Dictionary<string, object>> rows) {
            string Text(Dictionary<string, object> row, string column) {
                foreach (var (name, value) in row)
                    if (string.Equals(name, column, StringComparison.OrdinalIgnoreCase)) return value?.ToString() ?? string.Empty;
                return string.Empty;
            }
            List<Dictionary<string, object>> tables = [];
            // GroupBy keeps the order in which each key first appears, so tables follow the
            // catalog's ORDER BY. A key looks like "public.orders". Rows with no schema or table
            // column group under ".".
            foreach (var table in rows.GroupBy(row => Text(row, "table_schema") + "." + Text(row, "table_name"))) {
                tables.Add(new Dictionary<string, object> {
                    ["table"] = table.Key,
                    ["columns"] = table.Select(row => Text(row, "column_name") + " " + Text(row, "data_type")).ToList(),
                });
            }
            return tables;
        }

        /// <summary>
        /// Turns MySql.Data's AllowBatch off, so the driver never sends more than the one statement.
        /// </summary>
        private static void RefuseBatches(DbConnection connection) {
            if (connection is not MySqlConnection mysql)
                throw new InvalidOperationException("A MySQL or MariaDB agent query needs a MySql.Data connection.");
            // The builder copies every other setting from the existing string and only forces
            // AllowBatch off.
            MySqlConnectionStringBuilder builder = new(mysql.ConnectionString) { AllowBatch = false };
            connection.ConnectionString = builder.ConnectionString;
        }

        private static Task<DbDataReader> ExecuteReaderAsync(DbConnection connection, DbTransaction transaction, SqlDialect dialect, string query, TimeSpan timeout, CancellationToken cancellationToken) {
            if (dialect == SqlDialect.Postgres) {
                // A batch command reaches PostgreSQL through the extended protocol as written,
                // which refuses more than one statement in its text.
                if (connection is not NpgsqlConnection)
                    throw new InvalidOperationException("A PostgreSQL agent query needs an Npgsql connection.");
                DbBatch batch = connection.CreateBatch();
                batch.Transaction = transaction;
                // Worked example: a 2.5 s timeout becomes 3 s, and 0.2 s becomes 1 s, the floor of
                // TimeoutSeconds.
                batch.Timeout = TimeoutSeconds(timeout);
                DbBatchCommand batchCommand = batch.CreateBatchCommand();
                batchCommand.CommandText = query;
                batch.BatchCommands.Add(batchCommand);
                // From here the batch belongs to the returned reader, and disposing that reader
                // disposes the batch.
                return ReadBatchAsync(batch, cancellationToken);
            }
            else {
                DbCommand command = connection.CreateCommand();
                command.Transaction = transaction;
                command.CommandText = query;
                command.CommandTimeout = TimeoutSeconds(timeout);
                return ReadCommandAsync(command, cancellationToken);
            }
        }

        /// <summary>
        /// Wraps the batch's reader so that disposing the reader disposes the batch too; on a
        /// failed start the batch is disposed here, since no reader exists to do it.
        /// </summary>
        private static async Task<DbDataReader> ReadBatchAsync(DbBatch batch, CancellationToken cancellationToken) {
            try {
                return new OwningReader(await batch.ExecuteReaderAsync(CommandBehavior.Default, cancellationToken).ConfigureAwait(false), batch);
            } catch {
                await batch.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        /// <summary>The batch reader's twin for the engines read through a plain command.</summary>
        private static async Task<DbDataReader> ReadCommandAsync(DbCommand command, CancellationToken cancellationToken) {
            try {
                return new OwningReader(await command.ExecuteReaderAsync(CommandBehavior.Default, cancellationToken).ConfigureAwait(false), command);
            } catch {
                // This is the plain-command case of the same ownership rule.
                await command.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }

        private static async Task<(List<Dictionary<string, object>> Rows, bool Truncated)> ReadRowsAsync(DbConnection connection, DbTransaction transaction, SqlDialect dialect, string query, int maxRows, TimeSpan timeout, CancellationToken cancellationToken) {
            // MySql.Data's async reads are synchronous underneath: the MySQL read runs on a worker
            // task and is bounded by the command timeout.
            if (connection is MySqlConnection)
                return await Task.Run(() => ReadMySqlRows(connection, query, maxRows, timeout), CancellationToken.None).ConfigureAwait(false);

            DbDataReader reader = await ExecuteReaderAsync(connection, transaction, dialect, query, timeout, cancellationToken).ConfigureAwait(false);
            await using (reader) {
                List<Dictionary<string, object>> rows = [];
                bool truncated = false;
                while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false)) {
                    // The loop reads one row past the cap before it stops, so truncated is only
                    // set when a further row really exists. With maxRows 100 and exactly 100 rows,
                    // the 101st Read returns false and truncated stays false. With 101 rows, that
                    // 101st row is read, not added, and the loop breaks. A maxRows of 0 returns no
                    // rows and marks truncated as soon as any row exists.
                    if (rows.Count >= maxRows) { truncated = true; break; }
                    rows.Add(RowOf(reader));
                }
                return (rows, truncated);
            }
        }

        /// <summary>The synchronous read loop for MySql.Data.</summary>
        private static (List<Dictionary<string, object>> Rows, bool Truncated) ReadMySqlRows(DbConnection connection, string query, int maxRows, TimeSpan timeout) {
            using DbCommand command = connection.CreateCommand();
            command.CommandText = query;
            command.CommandTimeout = TimeoutSeconds(timeout);
            using DbDataReader reader = command.ExecuteReader();

            List<Dictionary<string, object>> rows = [];
            while (reader.Read()) {
                // This is the same one-past-the-cap rule as the async loop: the row that proves
                // there are more rows is read but never returned.
                if (rows.Count >= maxRows) return (rows, true);
                rows.Add(RowOf(reader));
            }
            return (rows, false);
        }

        private static Dictionary<string, object> RowOf(DbDataReader reader) {
            // Columns are keyed by the name the reader reports. If two columns share a name, the
            // later one overwrites the earlier in the row.
            Dictionary<string, object> row = new(reader.FieldCount, StringComparer.Ordinal);
            for (int i = 0; i < reader.FieldCount; i++)
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : JsonSafe(reader.GetValue(i));
            return row;
        }

        private static async Task ExecuteAsync(DbConnection connection, DbTransaction transaction, string sql, TimeSpan timeout, CancellationToken cancellationToken) {
            await using DbCommand command = connection.CreateCommand();
            command.Transaction = transaction;
            command.CommandText = sql;
            // Every helper statement, including START TRANSACTION, SET TRANSACTION READ ONLY and
            // ROLLBACK, gets the same whole-second timeout as the read.
            command.CommandTimeout = TimeoutSeconds(timeout);

            // MySql.Data's async calls are synchronous underneath: the MySQL statement runs on a
            // worker task, bounded by its command timeout.
            if (connection is MySqlConnection)
                await Task.Run(command.ExecuteNonQuery, CancellationToken.None).ConfigureAwait(false);
            else
                await command.ExecuteNonQueryAsync(cancellationToken).ConfigureAwait(false);
        }

        /// <summary>Ends the driver transaction; best-effort, a transaction left open must not outlive the call that opened it.</summary>
        private static async Task RollbackQuietlyAsync(DbTransaction transaction) {
            // CancellationToken.None lets the rollback run even when the caller's token has
            // already fired. Errors are swallowed so they cannot replace the read's own result or
            // exception.
            try { await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false); } catch (Exception) { }
        }

        /// <summary>The connection-level twin, for MySQL and MariaDB.</summary>
        private static async Task RollbackQuietlyAsync(DbConnection connection) {
            // The ROLLBACK gets its own fixed 5-second timeout, independent of the query timeout,
            // and ignores cancellation like the driver-level twin.
            try { await ExecuteAsync(connection, null, "ROLLBACK", TimeSpan.FromSeconds(5), CancellationToken.None).ConfigureAwait(false); } catch (Exception) { }
        }

        /// <summary>A cell's value in a shape System.Text.Json writes whatever the type behind it.</summary>
        internal static object JsonSafe(object value) => value switch {
            null or DBNull => null,
            string or bool or byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal or Guid => value,
            DateTime dateTime => dateTime.ToString("O", CultureInfo.InvariantCulture),
            DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("O", CultureInfo.InvariantCulture),
            byte[] blob => Convert.ToBase64String(blob),
            // Any other driver type goes as its text.
            _ => TextOf(value)
        };

        /// <summary>A driver value's ToString can throw; the type's name stands in then.</summary>
        private static string TextOf(object value) {
            // If ToString returns null or throws, the type's name is returned instead, so a cell
            // always has some text.
            try { return value.ToString() ?? value.GetType().Name; } catch (Exception) { return value.GetType().Name; }
        }

        /// <summary>
        /// The timeout is rounded up to whole seconds, with a floor of 1 s and a ceiling of
        /// int.MaxValue. A zero or negative TimeSpan still gives 1 s, and 0.1 s becomes 1 s.
        /// </summary>
        private static int TimeoutSeconds(TimeSpan timeout) => (int)Math.Clamp(Math.Ceiling(timeout.TotalSeconds), 1, int.MaxValue);

        /// <summary>
        /// Each match keeps its key and masks the value up to the next ';'. For example,
        /// "Password=abc;Host=x" becomes "Password=***;Host=x". A null message becomes an empty
        /// string.
        /// </summary>
        private static string Clean(string message) => ConnectionSecrets.Replace(message ?? string.Empty, "$1=***");

        /// <summary>
        /// The number of statements a query is made of: every terminator ends one, and empty
        /// statements between terminators count as none.
        /// </summary>
        internal static int Statements(string query, SqlDialect dialect) =>
            Statements(SqlLexer.Tokenize(query, dialect));

        private static int Statements(List<SqlToken> tokens) {
            int count = 0;
            bool inStatement = false;
            foreach (SqlToken token in tokens) {
                if (token.Kind == SqlTokenKind.Semicolon) {
                    if (inStatement) count++;
                    inStatement = false;
                } else if (!token.IsTrivia) inStatement = true;
            }
            // Worked examples: "SELECT 1;;" counts 1, "SELECT 1; SELECT 2" counts 2, and "; ;"
            // counts 0. A last statement without a terminator is added by inStatement.
            return count + (inStatement ? 1 : 0);
        }

        /// <summary>Whether a line comment ends at a '\r' that no '\n' follows.</summary>
        private static bool EndsAtLoneCarriageReturn(string query, SqlToken comment) =>
            comment.End < query.Length && query[comment.End] == '\r'
            && (comment.End + 1 >= query.Length || query[comment.End + 1] != '\n');

        private static string DelayProblem(string name) =>
            $"a read query cannot call {name}: it only waits, holding the connection. The query timeout bounds any other slow query.";

        /// <summary>The index of the nearest significant token before index, or -1 when there is none.</summary>
        private static int PreviousWord(List<SqlToken> tokens, int index) {
            // Returns the index of the nearest non-trivia token, skipping comments and whitespace,
            // or -1 at the start.
            for (int i = index - 1; i >= 0; i--)
                if (!tokens[i].IsTrivia) return i;
            return -1;
        }

        /// <summary>Whether the next significant token after index is an opening parenthesis, so the word is called.</summary>
        private static bool IsCalled(List<SqlToken> tokens, int index, string query) {
            for (int i = index + 1; i < tokens.Count; i++)
                if (!tokens[i].IsTrivia)
                    return tokens[i].Kind == SqlTokenKind.Symbol && query[tokens[i].Start] == '(';
            return false;
        }

        /// <summary>Whether the quoting marks an identifier: a [bracketed] name, backticks, or double quotes outside MySQL.</summary>
        private static bool IsIdentifierQuote(SqlQuote quote, SqlDialect dialect) =>
            quote is SqlQuote.Bracket or SqlQuote.Backtick || (quote == SqlQuote.Double && dialect != SqlDialect.MySql);

        /// <summary>A reader that disposes the command or batch it came from along with itself.</summary>
        private sealed class OwningReader : DbDataReader {
            private readonly DbDataReader inner;
            private readonly IAsyncDisposable owner;

            public OwningReader(DbDataReader inner, IAsyncDisposable owner) {
                this.inner = inner;
                this.owner = owner;
            }

            public override object this[int ordinal] => inner[ordinal];

            public override object this[string name] => inner[name];

            public override int Depth => inner.Depth;

            public override int FieldCount => inner.FieldCount;

            public override bool HasRows => inner.HasRows;

            public override bool IsClosed => inner.IsClosed;

            public override int RecordsAffected => inner.RecordsAffected;

            public override bool GetBoolean(int ordinal) => inner.GetBoolean(ordinal);

            public override byte GetByte(int ordinal) => inner.GetByte(ordinal);

            public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) => inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);

            public override char GetChar(int ordinal) => inner.GetChar(ordinal);

            public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) => inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);

            public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);

            public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);

            public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);

            public override double GetDouble(int ordinal) => inner.GetDouble(ordinal);

            public override Type GetFieldType(int ordinal) => inner.GetFieldType(ordinal);

            public override float GetFloat(int ordinal) => inner.GetFloat(ordinal);

            public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);

            public override short GetInt16(int ordinal) => inner.GetInt16(ordinal);

            public override int GetInt32(int ordinal) => inner.GetInt32(ordinal);

            public override long GetInt64(int ordinal) => inner.GetInt64(ordinal);

            public override string GetName(int ordinal) => inner.GetName(ordinal);

            public override int GetOrdinal(string name) => inner.GetOrdinal(name);

            public override string GetString(int ordinal) => inner.GetString(ordinal);

            public override object GetValue(int ordinal) => inner.GetValue(ordinal);

            public override int GetValues(object[] values) => inner.GetValues(values);

            public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);

            public override bool NextResult() => inner.NextResult();

            public override bool Read() => inner.Read();

            public override Task<bool> ReadAsync(CancellationToken cancellationToken) => inner.ReadAsync(cancellationToken);

            public override Task<bool> NextResultAsync(CancellationToken cancellationToken) => inner.NextResultAsync(cancellationToken);

            public override System.Collections.IEnumerator GetEnumerator() => inner.GetEnumerator();

            public override async ValueTask DisposeAsync() {
                // The reader is disposed before the command or batch that produced it.
                await inner.DisposeAsync().ConfigureAwait(false);
                await owner.DisposeAsync().ConfigureAwait(false);
            }

            protected override void Dispose(bool disposing) {
                if (disposing) {
                    inner.Dispose();
                    (owner as IDisposable)?.Dispose();
                }
                base.Dispose(disposing);
            }
        }
    }
}
