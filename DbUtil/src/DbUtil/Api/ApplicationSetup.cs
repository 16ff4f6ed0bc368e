/*
 * Registers the application's services with the dependency injection container and prepares the
 * two local SQLite database files. ConfigureServices works out the main and audit database paths
 * from configuration or the data directory and stores them in the static path fields. It then
 * copies legacy database files into place, and only after that creates the SQLite data objects as
 * singletons bound to those paths. Database-specific data classes and the query parser map are
 * singletons, while setup data classes and most business services are scoped. InitSqlLiteDatabase
 * runs against the registered SQLite data object once the app is built.
 */
using App;
using Bootstrap;
using DbUtil.Entities.enums;
using JalteRix.Business;
using JalteRix.Business.Parsers;
using JalteRix.Data;
using JalteRix.Data.Setup;

namespace DbUtil.Api;

public class ApplicationSetup
{
    /// <summary>
    /// These start out holding the same strings used as configuration keys below, and
    /// ConfigureServices replaces them with resolved file paths.
    /// </summary>
    public static string SqliteDbPath = StringTable.GetText40();
    public static string AuditDbPath = StringTable.GetText42();

    public static void ConfigureServices(WebApplicationBuilder builder)
    {
        var services = builder.Services;
        var configuration = builder.Configuration;

        services.AddSingleton<IPostGreSqlData, PostGreSqlData>();
        services.AddSingleton<IOracleData, OracleData>();
        services.AddSingleton<IMongoData, MongoData>();
        services.AddSingleton<IMySqlData, MySqlData>();
        services.AddSingleton<IMsSqlData, MsSqlData>();
        services.AddSingleton<IRedisData, RedisData>();

        // Configured paths win; otherwise the databases live in the app's data directory.
        string resolvedDataDir = DataFolderLocator.Resolve();
        // The ?? fallback applies only when the setting is absent. A configured empty string is
        // not null, so it is used as the path.
        string localDbPath = configuration.GetValue<string>(StringTable.GetText40())
            ?? Path.Combine(resolvedDataDir, StringTable.GetText41());
        SqliteDbPath = localDbPath;
        string localDbAuditPath = configuration.GetValue<string>(StringTable.GetText42())
            ?? Path.Combine(resolvedDataDir, StringTable.GetText43());
        AuditDbPath = localDbAuditPath;

        // Copies a database file left by an older build to the resolved path before
        // SqliteData opens it.
        MigrateLegacyDb(StringTable.GetText41(), SqliteDbPath);
        MigrateLegacyDb(StringTable.GetText43(), localDbAuditPath);

        // These are built here rather than by the container so they receive the resolved paths,
        // and they are created after migration so they open the copied files.
        services.AddSingleton<ISqliteData>(new SqliteData(SqliteDbPath));
        services.AddSingleton<IAuditData>(new AuditData(localDbAuditPath));

        services.AddSingleton<IEncryptionService, EncryptionService>();

        services.AddScoped<IConnectionsSetupData, ConnectionsSetupData>();
        services.AddScoped<IRolesData, RolesData>();
        services.AddScoped<IUsersData, UsersData>();
        services.AddScoped<IFoldersData, JalteRix.Data.FoldersData>();
        services.AddScoped<IAppStateData, AppStateData>();

        services.AddScoped<IConnectionService, ConnectionService>();
        services.AddScoped<IQueryService, QueryService>();
        services.AddScoped<IRolesService, RolesService>();
        services.AddScoped<IAuthService, AuthService>();
        services.AddScoped<IFoldersService, JalteRix.Business.FoldersService>();

        services.AddSingleton<IAuditService, AuditService>();
        services.AddScoped<ISqliteService, SqliteService>();

        // MariaDb reuses the MySQL parser. Only the SQL Server parser needs a service, which is
        // resolved from the container the first time the dictionary is requested.
        services.AddSingleton<IReadOnlyDictionary<ConnectionType, IQueryParser>>(_ =>
            new Dictionary<ConnectionType, IQueryParser>
            {
                { ConnectionType.PostgreSql, new PostgreSqlQueryParser() },
                { ConnectionType.Oracle, new OracleQueryParser() },
                { ConnectionType.MySql, new MySqlQueryParser() },
                { ConnectionType.MongoDb, new MongoQueryParser() },
                { ConnectionType.MsSql, new MsSqlQueryParser(_.GetRequiredService<IMsSqlData>()) },
                { ConnectionType.MariaDb, new MySqlQueryParser() },
            });
    }

    /// <summary>
    /// Ensures the database exists and then runs setup. Failures are written to standard error
    /// instead of being thrown, so startup goes on.
    /// </summary>
    public async static void InitSqlLiteDatabase(WebApplication app)
    {
        var sqliteData = app.Services.GetRequiredService<ISqliteData>();
        try
        {
            await sqliteData.EnsureDatabaseAsync();
            await SqlLiteSetup.Initialize(sqliteData);
        }
        catch (Exception ex)
        {
            await Console.Error.WriteLineAsync($"SQLite database initialization failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Copies the largest database file an older build left in the working directory or
    /// beside the binary to the new path, along with any sidecar files, before SqliteData
    /// opens it. No-op if the new path already exists.
    /// </summary>
    private static void MigrateLegacyDb(string fileName, string newPath)
    {
        try
        {
            if (File.Exists(newPath))
                return;

            string[] candidates =
            [
                Path.Combine(Directory.GetCurrentDirectory(), fileName),
                Path.Combine(AppContext.BaseDirectory, fileName),
            ];

            string? source = null;
            long sourceSize = 0;
            foreach (var candidate in candidates)
            {
                if (!File.Exists(candidate)) continue;
                // A candidate that resolves to the target itself is skipped. The comparison
                // ignores case on every platform.
                if (string.Equals(Path.GetFullPath(candidate), Path.GetFullPath(newPath),
                    StringComparison.OrdinalIgnoreCase)) continue;
                long size = new FileInfo(candidate).Length;
                // Example: an empty file in the working directory and a 20 KB file beside the
                // binary select the second one. When sizes are equal, the working directory wins
                // because the comparison is strict.
                if (size > sourceSize)
                {
                    source = candidate;
                    sourceSize = size;
                }
            }

            // Empty files are never copied, so the data layer starts from a missing file instead.
            if (source is null || sourceSize == 0) return;

            Directory.CreateDirectory(Path.GetDirectoryName(newPath)!);
            // This copy does not overwrite, which is why the early return above requires the
            // target to be absent.
            File.Copy(source, newPath);
            // Sidecar files are copied with overwrite, so existing files at the target's sidecar
            // names are replaced by the source's.
            foreach (var suffix in new[] { StringTable.GetText45(), StringTable.GetText46() })
            {
                var sidecar = source + suffix;
                if (File.Exists(sidecar))
                    File.Copy(sidecar, newPath + suffix, overwrite: true);
            }
        }
        catch { /* best-effort */ }
    }
}
