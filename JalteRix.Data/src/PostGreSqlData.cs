/*
 * Runs caller-supplied SQL against PostgreSQL and returns the rows as a DataTable, limited by a
 * configured row cap and command timeout. Each connection string is normalized once, which adds a
 * client encoding if none is named, and the result is cached. The normalized string goes through
 * OpenOnceAsync on the single-flight map before the query opens its own connection inside a
 * read-only transaction. Two standalone checks screen input: one looks for a Host key, the other
 * rejects SQL by pattern; ExecuteQueryAsync calls neither.
 */
using System.Collections.Concurrent;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Npgsql;

namespace JalteRix.Data
{
    /// <summary>JalteRix data access for PostgreSQL; implements IPostGreSqlData.</summary>
    public class PostGreSqlData : IPostGreSqlData
    {
        private readonly int _queryTimeout;
        private readonly int _maxRows;

        // Cache: original connection string -> normalized dsn.
        // Each string is normalized once; later calls read the cache.
        private readonly ConcurrentDictionary<string, string> _normalizeCache = new(StringComparer.Ordinal);

        // Concurrent queries share one opening attempt per dsn (single flight)
        private readonly ConcurrentDictionary<string, Lazy<Task>> _singleFlight = new();

        public PostGreSqlData(IConfiguration configuration)
        {
            // Seconds; falls back to 30 when the key is missing and is applied as CommandTimeout
            // on the query.
            _queryTimeout = configuration.GetValue<int?>(k.QrTimeout) ?? 30;
            _maxRows = configuration.GetValue("DataReadMax", 1000);
        }

        public async Task<DataTable> ExecuteQueryAsync(string sql, string connectionString, CancellationToken ct = default)
        {
            // GetOrAdd may run Normalize more than once under contention, but only one result is
            // stored per original string.
            var dsn = _normalizeCache.GetOrAdd(connectionString, Normalize);

            await _singleFlight.OpenOnceAsync(dsn, OpenConnectionAsync);
            return await QueryRows(sql, dsn, _maxRows, _queryTimeout, ct);
        }

        /// <summary>
        /// Opens a connection and disposes it, so a failed open surfaces as an exception and
        /// returns no data; it takes no cancellation token.
        /// </summary>
        private static async Task OpenConnectionAsync(string dsn)
        {
            await using var conn = new NpgsqlConnection(dsn);
            await conn.OpenAsync();
        }

        private static async Task<DataTable> QueryRows(string sql, string connectionString, int maxRows, int timeoutSeconds, CancellationToken ct = default)
        {
            var table = new DataTable();
            await using var conn = new NpgsqlConnection(connectionString);
            await conn.OpenAsync(ct);
            // PostgreSQL requires SET TRANSACTION READ ONLY before any query in the transaction;
            // the transaction is never committed, so disposal rolls it back.
            await using var tx = await conn.BeginTransactionAsync(ct);
            await using (var readOnly = new NpgsqlCommand("SET TRANSACTION READ ONLY", conn, tx))
                await readOnly.ExecuteNonQueryAsync(ct);
            await using var cmd = new NpgsqlCommand(sql, conn, tx) { CommandTimeout = timeoutSeconds };
            await using var reader = await cmd.ExecuteReaderAsync(ct);

            for (var i = 0; i < reader.FieldCount; i++)
                table.Columns.AddUnique(reader.GetName(i), i);

            // ReadAsync runs before the count test, and the loop stops once rc reaches maxRows, so
            // with maxRows 1000 the table holds at most 1000 rows.
            for (var rc = 0; await reader.ReadAsync(ct) && rc < maxRows; rc++)
            {
                var row = table.NewRow();
                for (var i = 0; i < reader.FieldCount; i++)
                    row[i] = reader.IsDBNull(i) ? DBNull.Value : reader[i];
                table.Rows.Add(row);
            }
            return table;
        }

        /// <summary>
        /// Example: "Host=db;" has no charset key, so its trailing ';' is trimmed and k.DbChsetVal
        /// is appended.
        /// </summary>
        private static string Normalize(string dsn)
        {
            // Adds the client encoding when the string names none
            if (!dsn.Contains(k.CharsetKey, StringComparison.OrdinalIgnoreCase))
                dsn = dsn.TrimEnd(';') + k.DbChsetVal;

            return dsn;
        }

        /// <summary>
        /// Host must start the string or follow a semicolon, with spaces allowed, so "Port=5432;
        /// host =x" matches.
        /// </summary>
        public bool IsPostGreSqlConnString(string connString) =>
            Regex.IsMatch(connString, @"(^|;)\s*Host\s*=", RegexOptions.IgnoreCase);

        /// <summary>
        /// Returns false at the first rule that matches; word boundaries keep identifiers such as
        /// updated_at from matching UPDATE.
        /// </summary>
        public static bool IsSafeSql(string sql)
        {
            string trimmed = sql.Trim();
            if (!Regex.IsMatch(trimmed, @"^\s*(SELECT|WITH)\b", RegexOptions.IgnoreCase))
                return false;

            if (Regex.IsMatch(trimmed, @"\bINTO\s+OUTFILE\b", RegexOptions.IgnoreCase))
                return false;

            if (Regex.IsMatch(trimmed, @"\bLOAD_FILE\b", RegexOptions.IgnoreCase))
                return false;

            if (Regex.IsMatch(trimmed, @"\bINTO\s+DUMPFILE\b", RegexOptions.IgnoreCase))
                return false;

            if (Regex.IsMatch(trimmed, @"\bEXEC\b|\bEXECUTE\b", RegexOptions.IgnoreCase))
                return false;

            if (Regex.IsMatch(trimmed, @"--|/\*|\*/", RegexOptions.IgnoreCase))
                return false;

            if (Regex.IsMatch(trimmed, @"\bSLEEP\s*\(|\bBENCHMARK\s*\(", RegexOptions.IgnoreCase))
                return false;

            // Trailing semicolons are stripped first, so "SELECT 1;;" passes this rule but "SELECT
            // 1; SELECT 2" does not.
            if (trimmed.TrimEnd(';').Contains(';'))
                return false;

            if (Regex.IsMatch(trimmed, @"\b(INSERT|UPDATE|DELETE|MERGE|TRUNCATE|COPY)\b", RegexOptions.IgnoreCase))
                return false;

            if (Regex.IsMatch(trimmed, @"\b(PG_SLEEP\w*|PG_READ_FILE|PG_READ_BINARY_FILE|PG_LS_DIR|LO_IMPORT|LO_EXPORT|DBLINK\w*)\b", RegexOptions.IgnoreCase))
                return false;

            return true;
        }
    }
}
