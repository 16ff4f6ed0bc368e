/*
 * Runs SQL text against an Oracle database and returns the result as an in-memory DataTable, along
 * with text checks for queries and connection strings. ExecuteQueryAsync first awaits a warm-up
 * task that is created once per connection string and kept in a shared dictionary. It then opens a
 * fresh connection and runs the command under a timeout read from configuration. It copies at most
 * 1000 rows into the table, converting each cell through a chain of fallbacks. IsSafeQuery and
 * BuildPaginationQuery are static, need no connection, and depend on patterns and text defined in
 * OracleStatics.
 */
using Oracle.ManagedDataAccess.Client;
using System.Collections.Concurrent;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace JalteRix.Data
{
    public class OracleData : IOracleData
    {
        /// <summary>
        /// Timeout in milliseconds, read once at construction; it defaults to 1000 when the
        /// configuration key is absent.
        /// </summary>
        private readonly int _queryTimeoutMs;
        /// <summary>
        /// Keyed by the exact connection-string text, so two strings that differ only in spacing or
        /// order get separate warm-ups.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<Task>> _warmedUpPools = new();

        public OracleData(IConfiguration configuration)
        {
            _queryTimeoutMs = configuration.GetValue(OracleStatics.QueryTimeoutConfigKey, 1000);
        }

        public async Task<DataTable> ExecuteQueryAsync(string sqlQuery, string connectionString, CancellationToken cancellationToken = default)
        {
            // The Lazy wrapper keeps concurrent GetOrAdd calls from racing, so each pool is warmed up once
            var lazyTask = _warmedUpPools.GetOrAdd(connectionString, cs => new Lazy<Task>(() => WarmUpConnectionPoolAsync(cs), LazyThreadSafetyMode.ExecutionAndPublication));
            // Because WarmUpConnectionPoolAsync swallows every exception, the cached task always
            // completes successfully, and a failed warm-up is not retried for that string.
            await lazyTask.Value;

            return await GetToDataTableAsync(connectionString, sqlQuery, _queryTimeoutMs, cancellationToken);
        }

        // Opens one connection to wake the pool before the first query
        private static async Task WarmUpConnectionPoolAsync(string connectionString)
        {
            try
            {
                await using var conn = new OracleConnection(connectionString);
                await conn.OpenAsync();
            }
            catch
            {
                // Errors while warming up are ignored (add logging here if needed)
            }
        }

        private static async Task<DataTable> GetToDataTableAsync(string connectionString, string sqlQuery, int queryTimeoutMs, CancellationToken cancellationToken)
        {
            var dt = new DataTable();

            // A new connection is opened and disposed on each call, so nothing is shared between
            // queries except the pool behind the connection string.
            await using var conn = new OracleConnection(connectionString);
            await conn.OpenAsync(cancellationToken);

            await using var cmd = new OracleCommand(sqlQuery, conn);
            // CommandTimeout is in whole seconds.
            cmd.CommandTimeout = (queryTimeoutMs + 999) / 1000;
            // Fetches the whole value of LONG / LONG RAW columns
            cmd.InitialLONGFetchSize = -1;

            OracleDataReader reader;
            try
            {
                reader = await cmd.ExecuteReaderAsync(cancellationToken);
            }
            catch (OracleException ex) when (ex.Number == 50071 || ex.Message.Contains("NJS-510")) // timeout error codes
            {
                // Only the two matched timeout cases are rewrapped, with the configured
                // milliseconds and the driver message; every other OracleException propagates
                // unchanged.
                throw new InvalidOperationException($"쿼리 실행 시간 초과 ({queryTimeoutMs}ms). 원인: {ex.Message}");
            }

            await using (reader)
            {
                for (int i = 0; i < reader.FieldCount; i++)
                    dt.Columns.AddUnique(reader.GetName(i), i);

                int rowCount = 0;

                // The row cap of 1000 is checked after ReadAsync, so a result with 5000 rows
                // yields a table of 1000 rows.
                while (await reader.ReadAsync(cancellationToken) && rowCount < 1000)
                {
                    DataRow row = dt.NewRow();
                    for (int i = 0; i < reader.FieldCount; i++)
                    {
                        if (await reader.IsDBNullAsync(i))
                            row[i] = DBNull.Value;
                        else
                        {
                            try
                            {
                                // First: the ordinary .NET value
                                var val = reader.GetValue(i);
                                // BitConverter gives hex pairs joined by dashes, so bytes {0x0A,
                                // 0xFF} become "0A-FF" and then "0A FF".
                                if (val is byte[] bytes)
                                    row[i] = BitConverter.ToString(bytes).Replace("-", " ");
                                else
                                    row[i] = val;
                            }
                            catch
                            {
                                // Second (fallback): special types (LOB, ROWID, ...) as their string form
                                try
                                {
                                    // Oracle.ManagedDataAccess gives the native Oracle type (OracleClob, ...) through GetOracleValue()
                                    var oracleVal = reader.GetOracleValue(i);
                                    // A null native value is stored as the literal text "[NULL]"
                                    // rather than DBNull.
                                    row[i] = oracleVal?.ToString() ?? "[NULL]";
                                }
                                catch
                                {
                                    // Third: the last resort
                                    try
                                    {
                                        row[i] = reader.GetString(i);
                                    }
                                    catch
                                    {
                                        // When all three reads fail, the cell receives this fixed
                                        // message, so a failed conversion never aborts the row or
                                        // the query.
                                        row[i] = "[해당 타입은 문자열로 읽을 수 없습니다]";
                                    }
                                }
                            }
                        }
                    }
                    dt.Rows.Add(row);
                    rowCount++;
                }
            }

            return dt;
        }

        /// <summary>
        /// Matches when a Data Source value starts with "(DESCRIPTION" or holds a slash before the
        /// next semicolon. For example, "User Id=a;Data Source=host:1521/svc" matches, while "Data
        /// Source=server" does not.
        /// </summary>
        public bool IsOracleConnString(string connString) =>
            Regex.IsMatch(connString, @"(^|;)\s*Data Source\s*=\s*(\(DESCRIPTION|[^;]*/)", RegexOptions.IgnoreCase);

        /// <summary>
        /// Whether the query is a SELECT (or WITH) that contains no DROP, ALTER, DELETE, INSERT, UPDATE or TRUNCATE.
        /// </summary>
        public static bool IsSafeQuery(string query)
        {
            // The query must match the SELECT pattern and none of the six keyword patterns; the
            // first failing check returns false.
            string cleaned = query.Trim();
            if (!Regex.IsMatch(cleaned, OracleStatics.IsSafeSelectQueryPattern, RegexOptions.IgnoreCase))
            {
                return false;
            }
            if (Regex.IsMatch(cleaned, OracleStatics.IsSafeDropPattern, RegexOptions.IgnoreCase))
            {
                return false;
            }
            if (Regex.IsMatch(cleaned, OracleStatics.IsSafeAlterPattern, RegexOptions.IgnoreCase))
            {
                return false;
            }
            if (Regex.IsMatch(cleaned, OracleStatics.IsSafeDeletePattern, RegexOptions.IgnoreCase))
            {
                return false;
            }
            if (Regex.IsMatch(cleaned, OracleStatics.IsSafeInsertPattern, RegexOptions.IgnoreCase))
            {
                return false;
            }
            if (Regex.IsMatch(cleaned, OracleStatics.IsSafeUpdatePattern, RegexOptions.IgnoreCase))
            {
                return false;
            }
            if (Regex.IsMatch(cleaned, OracleStatics.IsSafeTruncatePattern, RegexOptions.IgnoreCase))
            {
                return false;
            }
            return true;
        }

        public static string BuildPaginationQuery(string rawQuery)
        {
            // The keyword is matched anywhere in the text, ignoring case, so a query that already
            // contains it is returned untouched.
            if (rawQuery.Contains(OracleStatics.PaginationCheckKeyword, StringComparison.OrdinalIgnoreCase))
                return rawQuery;

            // Only trailing semicolons are stripped before the suffix is appended, so "SELECT 1;;"
            // becomes "SELECT 1" plus the suffix.
            return rawQuery.TrimEnd(';') + OracleStatics.PaginationQuerySuffix;
        }
    }
}
