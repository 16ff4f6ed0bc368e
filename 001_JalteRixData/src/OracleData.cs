using Oracle.ManagedDataAccess.Client;
using System.Collections.Concurrent;
using System.Data;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;

namespace JalteRix.Data
{
    public class OracleData : IOracleData
    {
        private readonly int _queryTimeoutMs;
        private readonly ConcurrentDictionary<string, Lazy<Task>> _warmedUpPools = new();

        public OracleData(IConfiguration configuration)
        {
            _queryTimeoutMs = configuration.GetValue(OracleStatics.QueryTimeoutConfigKey, 1000);
        }

        public async Task<DataTable> ExecuteQueryAsync(string sqlQuery, string connectionString, CancellationToken cancellationToken = default)
        {
            // 레이지 래퍼를 사용하여 ConcurrentDictionary GetOrAdd 시 Race Condition 방지 및 중복 호출 제거
            var lazyTask = _warmedUpPools.GetOrAdd(connectionString, cs => new Lazy<Task>(() => WarmUpConnectionPoolAsync(cs), LazyThreadSafetyMode.ExecutionAndPublication));
            await lazyTask.Value;

            return await GetToDataTableAsync(connectionString, sqlQuery, _queryTimeoutMs, cancellationToken);
        }

        // 서버 시작 시 커넥션 안의 강제로 깨우기
        private static async Task WarmUpConnectionPoolAsync(string connectionString)
        {
            try
            {
                await using var conn = new OracleConnection(connectionString);
                await conn.OpenAsync();
            }
            catch
            {
                // 워밍업 중 발생하는 오류는 무시 (로깅 필요 시 추가)
            }
        }

        private static async Task<DataTable> GetToDataTableAsync(string connectionString, string sqlQuery, int queryTimeoutMs, CancellationToken cancellationToken)
        {
            var dt = new DataTable();

            await using var conn = new OracleConnection(connectionString);
            await conn.OpenAsync(cancellationToken);

            await using var cmd = new OracleCommand(sqlQuery, conn);
            // CommandTimeout is in whole seconds.
            cmd.CommandTimeout = (queryTimeoutMs + 999) / 1000;
            // LONG / LONG RAW 컬럼 데이터를 전부 가져오도록 설정
            cmd.InitialLONGFetchSize = -1;

            OracleDataReader reader;
            try
            {
                reader = await cmd.ExecuteReaderAsync(cancellationToken);
            }
            catch (OracleException ex) when (ex.Number == 50071 || ex.Message.Contains("NJS-510")) // 타임아웃 에러 코드
            {
                throw new InvalidOperationException($"쿼리 실행 시간 초과 ({queryTimeoutMs}ms). 원인: {ex.Message}");
            }

            await using (reader)
            {
                for (int i = 0; i < reader.FieldCount; i++)
                    dt.Columns.AddUnique(reader.GetName(i), i);

                int rowCount = 0;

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
                                // 1순위: 일반적인 타입 변환 시도
                                var val = reader.GetValue(i);
                                if (val is byte[] bytes)
                                    row[i] = BitConverter.ToString(bytes).Replace("-", " ");
                                else
                                    row[i] = val;
                            }
                            catch
                            {
                                // 2순위(Fallback): 특수 타입(LOB, ROWID 등) 문자열 강제 변환
                                try
                                {
                                    // Oracle.ManagedDataAccess는 GetOracleValue()로 원본 Oracle 타입(OracleClob 등) 획득 가능
                                    var oracleVal = reader.GetOracleValue(i);
                                    row[i] = oracleVal?.ToString() ?? "[NULL]";
                                }
                                catch
                                {
                                    // 3순위: 철저한 사후 방어 (최후의 수단)
                                    try
                                    {
                                        row[i] = reader.GetString(i);
                                    }
                                    catch
                                    {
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

        public bool IsOracleConnString(string connString) =>
            Regex.IsMatch(connString, @"(^|;)\s*Data Source\s*=\s*(\(DESCRIPTION|[^;]*/)", RegexOptions.IgnoreCase);

        /// <summary>
        /// SELECT 쿼리이며 DROP, ALTER, DELETE, INSERT, UPDATE, TRUNCATE 를 포함하지 않는지 여부
        /// </summary>
        public static bool IsSafeQuery(string query)
        {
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
            if (rawQuery.Contains(OracleStatics.PaginationCheckKeyword, StringComparison.OrdinalIgnoreCase))
                return rawQuery;

            return rawQuery.TrimEnd(';') + OracleStatics.PaginationQuerySuffix;
        }
    }
}
