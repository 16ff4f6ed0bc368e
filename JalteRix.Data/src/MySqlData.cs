using System.Collections.Concurrent;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using MySqlConnector;

namespace JalteRix.Data
{
    /// <summary>
    /// Runs queries against MySQL and returns at most _maxRows rows per call. Connection strings
    /// are normalized and cached, and each distinct normalized string gets one opening attempt
    /// before its first query, tried again after a failure.
    /// </summary>
    public class MySqlData : IMySqlData
    {
        private readonly int _maxRows;
        private readonly int _queryTimeoutSeconds;
        /// <summary>
        /// Keyed by the normalized connection string. ExecutionAndPublication lets concurrent
        /// callers share a single opening attempt. A faulted attempt is removed, so the next call
        /// for that key opens again.
        /// </summary>
        private readonly ConcurrentDictionary<string, Lazy<Task>> _connectionChecks = new();
        /// <summary>
        /// Maps the string after USE rewriting to its normalized form; this class never removes
        /// entries, so each distinct input, including each database chosen by USE, is normalized
        /// once and checked once.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _toConnectionStringCache = new();

        public MySqlData(IConfiguration configuration)
        {
            // Missing settings fall back to 1000 rows and 30 seconds.
            _maxRows = configuration.GetValue("DataReadMax", 1000);
            _queryTimeoutSeconds = configuration.GetValue<int>("MySql:QueryTimeoutSeconds", 30);
        }

        public async Task<DataTable> ExecuteQueryAsync(string query,
            string connString, CancellationToken cancellationToken = default)
        {
            var effectiveQuery = query;
            var connectionString = connString;

            // A leading "USE db; ..." is taken off the query and moved into the connection string.
            var useMatch = Regex.Match(query.Trim(), @"^USE\s+(\[?[\w$]+\]?)\s*;?", RegexOptions.IgnoreCase);
            if (useMatch.Success)
            {
                var dbName = useMatch.Groups[1].Value;
                // Example: "USE shop; SELECT 1" with "Server=h;Database=a" leaves "SELECT 1" and
                // "Server=h;database=shop".
                effectiveQuery = query.Trim()[useMatch.Length..].Trim();

                if (connectionString.Contains("database=", StringComparison.OrdinalIgnoreCase))
                    connectionString = Regex.Replace(connectionString, @"(database\s*=\s*)[^;]+", "database=" + dbName, RegexOptions.IgnoreCase);
                else
                    connectionString = connectionString.TrimEnd(';') + ";Database=" + dbName;
            }

            // Lookup must follow the USE rewrite so the cache key and opening check cover the
            // chosen database.
            var effective = _toConnectionStringCache.GetOrAdd(connectionString, ToConnectionString);
            await _connectionChecks.OpenOnceAsync(effective, OpenConnectionAsync);

            return await ExecuteReaderAsync(effectiveQuery, effective, _maxRows, _queryTimeoutSeconds, cancellationToken);
        }

        private static string ToConnectionString(string connectionString)
        {
            if (connectionString.StartsWith("mysql://", StringComparison.OrdinalIgnoreCase) ||
                connectionString.StartsWith("mysql2://", StringComparison.OrdinalIgnoreCase))
                connectionString = FromMySqlUri(connectionString);

            // Any string containing "UID=", in any case, is returned untouched with no options
            // appended.
            if (connectionString.Contains("UID=", StringComparison.OrdinalIgnoreCase))
                return connectionString;

            // Trailing semicolons are trimmed first, so "Server=h;" becomes
            // "Server=h;Pooling=true;SslMode=Preferred;…" without an empty segment.
            return connectionString.TrimEnd(';') + ";Pooling=true;SslMode=Preferred;AllowUserVariables=True;TreatTinyAsBoolean=false;";
        }

        private static string FromMySqlUri(string uri)
        {
            var parsed = new Uri(uri);
            // Splitting at the first colon only lets a password contain colons; both parts are
            // percent-decoded.
            var userInfo = parsed.UserInfo.Split(':', 2);

            var user = Uri.UnescapeDataString(userInfo[0]);
            var password = userInfo.Length > 1 ? Uri.UnescapeDataString(userInfo[1]) : string.Empty;
            var host = parsed.Host;
            // Uri reports -1 for a scheme with no known default port, so a URI without a port gets
            // 3306.
            var port = parsed.Port > 0 ? parsed.Port : 3306;
            var database = parsed.AbsolutePath.TrimStart('/');

            return new MySqlConnectionStringBuilder { Server = host, Port = (uint)port, Database = database, UserID = user, Password = password }.ConnectionString + ";";
        }

        /// <summary>
        /// Opens and disposes a connection only to surface connection errors before any query runs;
        /// it takes no cancellation token.
        /// </summary>
        private static async Task OpenConnectionAsync(string connectionString)
        {
            await using var connection = new MySqlConnection(connectionString);
            await connection.OpenAsync();
        }

        private static async Task<DataTable> ExecuteReaderAsync(string query,
            string connectionString, int maxRows, int timeoutSeconds, CancellationToken cancellationToken)
        {
            var dataTable = new DataTable();

            await using var connection = new MySqlConnection(connectionString);
            await connection.OpenAsync(cancellationToken);

            await using var command = new MySqlCommand(query, connection) { CommandTimeout = timeoutSeconds };
            await using var reader = await command.ExecuteReaderAsync(cancellationToken);

            // Columns are added by name; a name already taken gets its position appended.
            for (var i = 0; i < reader.FieldCount; i++)
                dataTable.Columns.AddUnique(reader.GetName(i), i);

            var count = 0;
            // With maxRows 1000 and 1500 result rows, 1000 rows are returned and the rest are left
            // unread.
            while (await reader.ReadAsync(cancellationToken) && count < maxRows)
            {
                var row = dataTable.NewRow();

                for (var i = 0; i < reader.FieldCount; i++)
                    row[i] = reader.IsDBNull(i) ? DBNull.Value : reader[i];

                dataTable.Rows.Add(row);
                count++;
            }

            return dataTable;
        }

        public bool IsMySqlConnString(string connectionString)
        {
            var normalized = connectionString.Trim();

            if (!Regex.IsMatch(normalized, @"(^|;)\s*(Server|Host|Data Source|DataSource)\s*=", RegexOptions.IgnoreCase))
                return false;

            // Each following check rejects keys this code treats as belonging to other providers.
            if (Regex.IsMatch(normalized, @"(^|;)\s*(Integrated Security|TrustServerCertificate)\s*=", RegexOptions.IgnoreCase))
                return false;
            if (Regex.IsMatch(normalized, @"(^|;)\s*(Encrypt|Multiple Active Result Sets)\s*=", RegexOptions.IgnoreCase))
                return false;
            if (Regex.IsMatch(normalized, @"(^|;)\s*(TNS)\s*=", RegexOptions.IgnoreCase))
                return false;
            if (Regex.IsMatch(normalized, @"(^|;)\s*(Oracle Client Version|DBA Privilege)\s*=", RegexOptions.IgnoreCase))
                return false;
            // The space is literal, so the "SslMode=" key written by ToConnectionString does not
            // trigger this rejection.
            if (Regex.IsMatch(normalized, @"(^|;)\s*(SSL Mode|Trust Server Certificate)\s*=", RegexOptions.IgnoreCase))
                return false;
            if (Regex.IsMatch(normalized, @"(^|;)\s*(Checkpoint)\s*=", RegexOptions.IgnoreCase))
                return false;
            // Only a key named exactly Version at a segment start matches; "Oracle Client Version"
            // is caught above instead.
            if (Regex.IsMatch(normalized, @"(^|;)\s*Version=", RegexOptions.IgnoreCase))
                return false;

            return true;
        }
    }
}
