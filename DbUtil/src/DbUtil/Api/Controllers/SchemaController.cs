/*
 * Serves authorized HTTP endpoints that report database structure for a stored connection: schema
 * lists, column metadata, detailed table info and the objects in one schema. Each endpoint looks
 * up the connection record by id, answers 404 when it is absent, then switches on the connection
 * type to a private loader for that engine. The SQL loaders send catalog queries through the
 * engine's data interface and map the returned DataTable rows by column position into response
 * objects; MongoDB is asked for database and collection names through its own service methods.
 * Names from the request or the server are placed into SQL text through small quoting helpers that
 * double the dialect's quote character. Every endpoint turns any exception into a 500 response
 * carrying the exception message.
 */
using System.Data;
using DbUtil.Entities.Responses;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using JalteRix.Business;
using JalteRix.Data;

namespace DbUtil.Api.Controllers;

/// <summary>
/// Provides database schema introspection endpoints.
/// </summary>
[ApiController]
[Route("v1/api/connections")]
[Authorize]
public class SchemaController : ControllerBase
{
    /// <summary>
    /// Source of the stored connection records; every endpoint calls it first and returns 404 when
    /// it yields null.
    /// </summary>
    private readonly IConnectionService _connectionService;
    /// <summary>
    /// The SQL runners take query text plus the connection string and return a DataTable; all
    /// mappings below read cells by index, so the column order in each SELECT is what the mapping
    /// depends on.
    /// </summary>
    private readonly IOracleData        _oracle;
    private readonly IPostGreSqlData    _pg;
    private readonly IMySqlData         _mysql;
    /// <summary>
    /// Unlike the SQL runners, the MongoDB service is not given query text; it is asked directly
    /// for database names and for the collections of one database.
    /// </summary>
    private readonly IMongoData         _mongo;
    private readonly IMsSqlData         _mssql;
    private readonly IEncryptionService _encryption;

    /// <summary>
    /// Dependencies arrive through constructor injection and are only stored here; nothing is
    /// queried until an endpoint runs.
    /// </summary>
    public SchemaController(
        IConnectionService connectionService,
        IOracleData        oracleData,
        IPostGreSqlData    pgData,
        IMySqlData         mysqlData,
        IMongoData         mongoData,
        IMsSqlData         msSqlData,
        IEncryptionService encryptionService)
    {
        _connectionService = connectionService;
        _oracle            = oracleData;
        _pg                = pgData;
        _mysql             = mysqlData;
        _mongo             = mongoData;
        _mssql             = msSqlData;
        _encryption        = encryptionService;
    }

    /// <summary>
    /// GET /v1/api/connections/{connectionId}/schema
    /// Returns tables, views and schemas (or databases and collections) for the given connection.
    /// </summary>
    [HttpGet("{connectionId}/schema")]
    public async Task<IActionResult> GetSchema(string connectionId)
    {
        // The try covers both the lookup and the loading, so a failure in the connection service
        // or in any catalog query ends as a 500 with the exception message in the body.
        try
        {
            var conn = await _connectionService.GetConnectionByIdAsync(connectionId);
            if (conn == null)
                return NotFound(new ErrorResponse("Connection not found."));

            // The connection string is not checked here; the null-forgiving operator only silences
            // the compiler, and the loaders receive whatever the record holds.
            var connStr = conn.ConnString!;

            // MySQL and MariaDB share one loader. Oracle and PostgreSQL return the flat
            // tables/views/schemas shape, while MySQL, MS SQL and MongoDB return a database list
            // with a per-database dictionary. Each arm wraps its result in Ok, which gives the
            // switch one result type; an unlisted type gets an empty SchemaListResponse with
            // status 200.
            return conn.Type switch
            {
                Entities.enums.ConnectionType.Oracle     => Ok(await GetOracleSchema(connStr)),
                Entities.enums.ConnectionType.PostgreSql => Ok(await GetPostgreSqlSchema(connStr)),
                Entities.enums.ConnectionType.MySql      => Ok(await GetMySqlSchema(connStr)),
                Entities.enums.ConnectionType.MariaDb    => Ok(await GetMySqlSchema(connStr)),
                Entities.enums.ConnectionType.MsSql      => Ok(await GetMsSqlSchema(connStr)),
                Entities.enums.ConnectionType.MongoDb    => Ok(await GetMongoSchema(connStr)),
                _                                        => Ok(new SchemaListResponse())
            };
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse(ex.Message));
        }
    }

    /// <summary>
    /// GET /v1/api/connections/{connectionId}/columns?table=TABLE_NAME
    /// Returns column metadata for the given table or view.
    /// </summary>
    [HttpGet("{connectionId}/columns")]
    public async Task<IActionResult> GetColumns(string connectionId, [FromQuery] string? table)
    {
        // Follows the same lookup, dispatch and 500-on-exception flow as GetSchema, adding a
        // required table name.
        try
        {
            var conn = await _connectionService.GetConnectionByIdAsync(connectionId);
            if (conn == null)
                return NotFound(new ErrorResponse("Connection not found."));

            // The table check comes after the lookup, so an unknown id answers 404 even when the
            // table parameter is also missing.
            if (string.IsNullOrWhiteSpace(table))
                return BadRequest(new ErrorResponse("Table name is required."));

            var connStr = conn.ConnString!;

            // MongoDB falls to the default arm and gets an empty list.
            var columns = conn.Type switch
            {
                Entities.enums.ConnectionType.Oracle     => await GetOracleColumns(connStr, table!),
                Entities.enums.ConnectionType.PostgreSql => await GetPgColumns(connStr, table!),
                Entities.enums.ConnectionType.MySql      => await GetMySqlColumns(connStr, table!),
                Entities.enums.ConnectionType.MariaDb    => await GetMySqlColumns(connStr, table!),
                Entities.enums.ConnectionType.MsSql      => await GetMsSqlColumns(connStr, table!),
                _                                        => new List<ColumnInfo>()
            };

            // A type without a column loader serializes as an empty JSON array with status 200,
            // not as an error.
            return Ok(columns);
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse(ex.Message));
        }
    }

    /// <summary>
    /// GET /v1/api/connections/{connectionId}/table-info?table=TABLE_NAME
    /// Returns rich metadata for a table: columns, indexes, constraints, keys and row count.
    /// </summary>
    [HttpGet("{connectionId}/table-info")]
    public async Task<IActionResult> GetTableInfo(string connectionId, [FromQuery] string? table)
    {
        try
        {
            var conn = await _connectionService.GetConnectionByIdAsync(connectionId);
            if (conn == null)
                return NotFound(new ErrorResponse("Connection not found."));

            // As in GetColumns, a blank or whitespace-only table name is rejected with 400 only
            // after the connection has been found.
            if (string.IsNullOrWhiteSpace(table))
                return BadRequest(new ErrorResponse("Table name is required."));

            var connStr = conn.ConnString!;

            // Only Oracle, PostgreSQL and MySQL have table-info loaders; MariaDB, MS SQL and
            // MongoDB fall to the default arm. The cast to object gives the ErrorResponse arm a
            // common type with the three TableInfoResponse arms, and the result is still sent
            // through Ok.
            var info = conn.Type switch
            {
                Entities.enums.ConnectionType.Oracle     => await GetOracleTableInfo(connStr, table!),
                Entities.enums.ConnectionType.PostgreSql => await GetPgTableInfo(connStr, table!),
                Entities.enums.ConnectionType.MySql      => await GetMySqlTableInfo(connStr, table!),
                _                                        => (object)new ErrorResponse("Table info not available.")
            };

            return Ok(info);
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse(ex.Message));
        }
    }

    /// <summary>
    /// GET /v1/api/connections/{connectionId}/schema-objects?schema=DBO
    /// Returns tables and views for a specific schema/database.
    /// </summary>
    [HttpGet("{connectionId}/schema-objects")]
    public async Task<IActionResult> GetSchemaObjects(string connectionId, [FromQuery] string? schema)
    {
        try
        {
            var conn = await _connectionService.GetConnectionByIdAsync(connectionId);
            if (conn == null)
                return NotFound(new ErrorResponse("Connection not found."));

            var connStr = conn.ConnString!;

            // The schema parameter is not validated; when the query string omits it, null reaches
            // the loaders and the quoting helpers turn it into an empty string inside the SQL
            // literal. Types other than Oracle, PostgreSQL and MySQL get an empty
            // TablesViewsResponse.
            var objects = conn.Type switch
            {
                Entities.enums.ConnectionType.Oracle     => await GetOracleSchemaObjects(connStr, schema!),
                Entities.enums.ConnectionType.PostgreSql => await GetPgSchemaObjects(connStr, schema!),
                Entities.enums.ConnectionType.MySql      => await GetMySqlSchemaObjects(connStr, schema!),
                _                                        => (object)new TablesViewsResponse()
            };

            return Ok(objects);
        }
        catch (Exception ex)
        {
            return StatusCode(StatusCodes.Status500InternalServerError, new ErrorResponse(ex.Message));
        }
    }

    // ---- Oracle -------------------------------------------------------

    private async Task<SchemaListResponse> GetOracleSchema(string connString)
    {
        // Tables and views come from the USER_ dictionary views, so only objects owned by the
        // connected user are listed, while ALL_USERS lists every user the session can see. The
        // three queries run one after another on separate calls.
        var tables = await _oracle.ExecuteQueryAsync("SELECT TABLE_NAME FROM USER_TABLES ORDER BY TABLE_NAME", connString);
        var views  = await _oracle.ExecuteQueryAsync("SELECT VIEW_NAME FROM USER_VIEWS ORDER BY VIEW_NAME",   connString);
        var schemas = await _oracle.ExecuteQueryAsync("SELECT USERNAME FROM ALL_USERS ORDER BY USERNAME",    connString);

        // Each list takes the first cell of every row; a DBNull cell reads as an empty string
        // through ToString, a null is replaced by one, and empty names are then dropped.
        return new SchemaListResponse
        {
            Tables  = tables.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).Where(s => s.Length > 0).ToList(),
            Views   = views.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).Where(s => s.Length > 0).ToList(),
            Schemas = schemas.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).Where(s => s.Length > 0).ToList()
        };
    }

    // ---- PostgreSQL ---------------------------------------------------

    private async Task<SchemaListResponse> GetPostgreSqlSchema(string connString)
    {
        // Tables and views are fixed to the public schema, while the schema list covers every
        // schema in information_schema.schemata; other schemas' objects are listed through the
        // schema-objects endpoint's loader.
        var tables  = await _pg.ExecuteQueryAsync("SELECT table_name FROM information_schema.tables WHERE table_schema = 'public' AND table_type = 'BASE TABLE' ORDER BY table_name",  connString);
        var views   = await _pg.ExecuteQueryAsync("SELECT table_name FROM information_schema.tables WHERE table_schema = 'public' AND table_type = 'VIEW' ORDER BY table_name",       connString);
        var schemas = await _pg.ExecuteQueryAsync("SELECT schema_name FROM information_schema.schemata ORDER BY schema_name",                                                           connString);

        return new SchemaListResponse
        {
            Tables  = tables.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).Where(s => s.Length > 0).ToList(),
            Views   = views.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).Where(s => s.Length > 0).ToList(),
            Schemas = schemas.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).Where(s => s.Length > 0).ToList()
        };
    }

    // ---- MySQL / MariaDB ----------------------------------------------

    private async Task<DatabaseCollectionsResponse> GetMySqlSchema(string connString)
    {
        // SHOW DATABASES returns every database visible to the account; no names are filtered out
        // here.
        var dbs = await _mysql.ExecuteQueryAsync("SHOW DATABASES", connString);
        var databases = dbs.Rows.Cast<DataRow>()
            .Select(r => r[0]?.ToString() ?? string.Empty)
            .Where(s => s.Length > 0).ToList();

        // Values are typed object so one response type can hold TablesViewsResponse entries for
        // the SQL engines and the Mongo service's collection lists in GetMongoSchema.
        var collections = new Dictionary<string, object>();
        // Only the first 20 databases get their tables and views loaded, but Databases keeps the
        // full list. Example: an account seeing 35 databases gets 35 names and 20 keys in
        // Collections.
        foreach (var db in databases.Take(20))
        {
            // A failure for one database stores an empty TablesViewsResponse under its name
            // instead of ending the whole listing with a 500.
            try
            {
                // The database name comes from the server but is still escaped with MySqlLiteral
                // before being placed inside the quoted literal.
                var t = await _mysql.ExecuteQueryAsync($"SELECT table_name FROM information_schema.tables WHERE table_schema = '{MySqlLiteral(db)}' AND table_type = 'BASE TABLE' ORDER BY table_name", connString);
                var v = await _mysql.ExecuteQueryAsync($"SELECT table_name FROM information_schema.tables WHERE table_schema = '{MySqlLiteral(db)}' AND table_type = 'VIEW' ORDER BY table_name", connString);
                // Unlike the database list, these per-database name lists are not filtered, so an
                // empty cell would stay as an empty string.
                collections[db] = new TablesViewsResponse
                {
                    Tables = t.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).ToList(),
                    Views  = v.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).ToList()
                };
            }
            catch { collections[db] = new TablesViewsResponse(); }
        }

        return new DatabaseCollectionsResponse { Databases = databases, Collections = collections };
    }

    // ---- MS SQL -------------------------------------------------------

    private async Task<DatabaseCollectionsResponse> GetMsSqlSchema(string connString)
    {
        // The four built-in system databases are excluded in SQL, so the list holds user databases
        // in name order.
        var dbs = await _mssql.ExecuteQueryAsync(
            "SELECT name FROM sys.databases WHERE name NOT IN ('master','tempdb','model','msdb') ORDER BY name", connString);
        // No empty-name filter is applied here, unlike the MySQL database list.
        var databases = dbs.Rows.Cast<DataRow>()
            .Select(r => r[0]?.ToString() ?? string.Empty)
            .ToList();

        var collections = new Dictionary<string, object>();
        // The same 20-database cap as the MySQL path applies; databases past the 20th appear in
        // Databases without a Collections entry.
        foreach (var db in databases.Take(20))
        {
            // An error for one database, for example one that cannot be queried through this
            // login, leaves an empty entry and the loop continues.
            try
            {
                // Three-part naming queries each database's own catalog through the single
                // connection; MsSqlIdentifier doubles any closing bracket so the name stays inside
                // the brackets.
                var t = await _mssql.ExecuteQueryAsync($"SELECT name FROM [{MsSqlIdentifier(db)}].sys.tables ORDER BY name", connString);
                var v = await _mssql.ExecuteQueryAsync($"SELECT name FROM [{MsSqlIdentifier(db)}].sys.views ORDER BY name",  connString);
                collections[db] = new TablesViewsResponse
                {
                    Tables = t.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).ToList(),
                    Views  = v.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).ToList()
                };
            }
            catch { collections[db] = new TablesViewsResponse(); }
        }

        return new DatabaseCollectionsResponse { Databases = databases, Collections = collections };
    }

    // ---- MongoDB ------------------------------------------------------

    private async Task<DatabaseCollectionsResponse> GetMongoSchema(string connString)
    {
        // The Mongo service result is materialized once, so the same list feeds both the 20-item
        // loop and the Databases field.
        var dbs       = await _mongo.GetDatabasesAsync(connString);
        var databases = dbs.ToList();
        var collections = new Dictionary<string, object>();

        // Same 20-database cap, but without a per-database try/catch, so a failure listing one
        // database's collections ends the request with a 500.
        foreach (var db in databases.Take(20))
        {
            var cols = await _mongo.GetCollectionsAsync(db, connString);
            // Each value is the list returned by the Mongo service, not the tables/views shape
            // used by the SQL engines.
            collections[db] = cols.ToList();
        }

        return new DatabaseCollectionsResponse { Databases = databases, Collections = collections };
    }

    // ---- Column loaders -----------------------------------------------

    private async Task<List<ColumnInfo>> GetOracleColumns(string connString, string table)
    {
        // The name is split on every dot; with a prefix, part 0 is the owner and part 1 the table,
        // searched in ALL_TAB_COLUMNS, and further parts are ignored, so HR.EMP.X reads owner HR
        // and table EMP. Without a dot, USER_TAB_COLUMNS limits the search to the connected user.
        // Names are compared exactly as sent, and Oracle stores unquoted names in upper case.
        var parts = table.Split('.');
        var sql = parts.Length > 1
            ? $"SELECT COLUMN_NAME, DATA_TYPE, TO_CHAR(DATA_LENGTH), NULLABLE FROM ALL_TAB_COLUMNS WHERE OWNER = '{SqlLiteral(parts[0])}' AND TABLE_NAME = '{SqlLiteral(parts[1])}' ORDER BY COLUMN_ID"
            : $"SELECT COLUMN_NAME, DATA_TYPE, TO_CHAR(DATA_LENGTH), NULLABLE FROM USER_TAB_COLUMNS WHERE TABLE_NAME = '{SqlLiteral(table)}' ORDER BY COLUMN_ID";

        var dt = await _oracle.ExecuteQueryAsync(sql, connString);
        // DATA_LENGTH is converted with TO_CHAR in SQL so it arrives as text; NULLABLE keeps
        // Oracle's Y or N value.
        return dt.Rows.Cast<DataRow>().Select(r => new ColumnInfo
        {
            Name     = r[0]?.ToString(),
            Type     = r[1]?.ToString(),
            Length   = r[2]?.ToString(),
            Nullable = r[3]?.ToString()
        }).ToList();
    }

    /// <summary>
    /// Splits the name like the Oracle loader but defaults the schema to public. Length is the
    /// character maximum length, else the numeric precision, else an empty string: varchar(50)
    /// gives "50", numeric(10,2) gives "10", date gives "". is_nullable arrives as YES or NO.
    /// </summary>
    private async Task<List<ColumnInfo>> GetPgColumns(string connString, string table)
    {
        var parts = table.Split('.');
        var schema = parts.Length > 1 ? parts[0] : "public";
        var tbl    = parts.Length > 1 ? parts[1] : table;
        var sql = $"SELECT column_name, data_type, COALESCE(character_maximum_length::text, numeric_precision::text, '') AS length, is_nullable FROM information_schema.columns WHERE table_schema = '{SqlLiteral(schema)}' AND table_name = '{SqlLiteral(tbl)}' ORDER BY ordinal_position";

        var dt = await _pg.ExecuteQueryAsync(sql, connString);
        return dt.Rows.Cast<DataRow>().Select(r => new ColumnInfo
        {
            Name     = r[0]?.ToString(),
            Type     = r[1]?.ToString(),
            Length   = r[2]?.ToString(),
            Nullable = r[3]?.ToString()
        }).ToList();
    }

    /// <summary>
    /// Returns COLUMN_TYPE, the full type text such as varchar(50) or int unsigned, instead of a
    /// separate length, so Length stays unset; Key carries COLUMN_KEY, which MySQL reports as PRI,
    /// UNI, MUL or empty.
    /// </summary>
    private async Task<List<ColumnInfo>> GetMySqlColumns(string connString, string table)
    {
        var parts = table.Split('.');
        // Without a database prefix the connection's current database is used.
        var db    = parts.Length > 1 ? parts[0] : await CurrentMySqlDatabase(connString);
        var tbl   = parts.Length > 1 ? parts[1] : table;
        // Both parts go through MySqlLiteral, which also escapes backslashes because MySQL treats
        // them as escape characters inside string literals by default.
        var sql   = $"SELECT COLUMN_NAME, COLUMN_TYPE, IS_NULLABLE, COLUMN_KEY FROM information_schema.columns WHERE TABLE_SCHEMA = '{MySqlLiteral(db)}' AND TABLE_NAME = '{MySqlLiteral(tbl)}' ORDER BY ORDINAL_POSITION";

        var dt = await _mysql.ExecuteQueryAsync(sql, connString);

        return dt.Rows.Cast<DataRow>().Select(r => new ColumnInfo
        {
            Name     = r[0]?.ToString(),
            Type     = r[1]?.ToString(),
            Nullable = r[2]?.ToString(),
            Key      = r[3]?.ToString()
        }).ToList();
    }

    /// <summary>
    /// Reads the first cell of SELECT DATABASE(); MySQL returns NULL when no default database is
    /// selected, and that reads as an empty string here, which GetMySqlTableInfo checks before
    /// building its table reference.
    /// </summary>
    private async Task<string> CurrentMySqlDatabase(string connString) =>
        (await _mysql.ExecuteQueryAsync("SELECT DATABASE()", connString)).Rows[0][0]?.ToString() ?? string.Empty;

    /// <summary>
    /// Defaults the schema to dbo. ISNULL takes the character length, else the numeric precision,
    /// with CONVERT turning the number into text; when both are NULL the cell reads as an empty
    /// string. varchar(max) reports a character length of -1, so its Length is "-1".
    /// </summary>
    private async Task<List<ColumnInfo>> GetMsSqlColumns(string connString, string table)
    {
        var parts  = table.Split('.');
        var schema = parts.Length > 1 ? parts[0] : "dbo";
        var tbl    = parts.Length > 1 ? parts[1] : table;
        var sql    = $"SELECT COLUMN_NAME, DATA_TYPE, ISNULL(CONVERT(VARCHAR, CHARACTER_MAXIMUM_LENGTH), CONVERT(VARCHAR, NUMERIC_PRECISION)) AS LENGTH, IS_NULLABLE FROM INFORMATION_SCHEMA.COLUMNS WHERE TABLE_SCHEMA = '{SqlLiteral(schema)}' AND TABLE_NAME = '{SqlLiteral(tbl)}' ORDER BY ORDINAL_POSITION";

        var dt = await _mssql.ExecuteQueryAsync(sql, connString);
        return dt.Rows.Cast<DataRow>().Select(r => new ColumnInfo
        {
            Name     = r[0]?.ToString(),
            Type     = r[1]?.ToString(),
            Length   = r[2]?.ToString(),
            Nullable = r[3]?.ToString()
        }).ToList();
    }

    // ---- Oracle Table Info --------------------------------------------

    private async Task<TableInfoResponse> GetOracleTableInfo(string connString, string table)
    {
        // owner stays null when there is no dot; every later query uses it to choose between ALL_
        // views filtered by owner and USER_ views for the connected user.
        var parts  = table.Split('.');
        var owner  = parts.Length > 1 ? parts[0] : null;
        var tbl    = parts.Length > 1 ? parts[1] : table;

        // The original dotted name is passed on, and the column loader repeats the same split, so
        // both always agree on owner and table.
        var columns = await GetOracleColumns(connString, table);

        // Row count
        var rcSql = owner != null ? $"SELECT COUNT(*) FROM \"{DoubleQuoteIdentifier(owner)}\".\"{DoubleQuoteIdentifier(tbl)}\""
                                   : $"SELECT COUNT(*) FROM \"{DoubleQuoteIdentifier(tbl)}\"";
        // The identifiers are double-quoted, which in Oracle makes the match case-sensitive, so
        // the name must be given in its stored case; the count runs a COUNT(*) on each request.
        var rcDt = await _oracle.ExecuteQueryAsync(rcSql, connString);
        // COUNT(*) returns one row, so "N/A" appears only when the runner hands back an empty
        // table.
        var rowCount = rcDt.Rows.Count > 0 ? rcDt.Rows[0][0]?.ToString() : "N/A";

        // Indexes
        var idxSql = owner != null ? $@"SELECT INDEX_NAME, COLUMN_NAME, COLUMN_POSITION FROM ALL_IND_COLUMNS WHERE TABLE_OWNER = '{SqlLiteral(owner)}' AND TABLE_NAME = '{SqlLiteral(tbl)}' ORDER BY INDEX_NAME, COLUMN_POSITION"
                                    : $@"SELECT INDEX_NAME, COLUMN_NAME, COLUMN_POSITION FROM USER_IND_COLUMNS WHERE TABLE_NAME = '{SqlLiteral(tbl)}' ORDER BY INDEX_NAME, COLUMN_POSITION";
        var idxDt = await _oracle.ExecuteQueryAsync(idxSql, connString);
        // One IndexInfo per indexed column, ordered by index then position, so a two-column index
        // appears as two entries sharing IndexName.
        var indexes = idxDt.Rows.Cast<DataRow>().Select(r => new IndexInfo
        {
            IndexName = r[0]?.ToString(),
            Column    = r[1]?.ToString(),
            Position  = r[2]?.ToString(),
        }).ToList();

        // Constraints
        var conSql = owner != null ? $@"SELECT CONSTRAINT_NAME, CONSTRAINT_TYPE, SEARCH_CONDITION FROM ALL_CONSTRAINTS WHERE OWNER = '{SqlLiteral(owner)}' AND TABLE_NAME = '{SqlLiteral(tbl)}' ORDER BY CONSTRAINT_TYPE, CONSTRAINT_NAME"
                                    : $@"SELECT CONSTRAINT_NAME, CONSTRAINT_TYPE, SEARCH_CONDITION FROM USER_CONSTRAINTS WHERE TABLE_NAME = '{SqlLiteral(tbl)}' ORDER BY CONSTRAINT_TYPE, CONSTRAINT_NAME";
        var conDt = await _oracle.ExecuteQueryAsync(conSql, connString);
        // Oracle's one-letter CONSTRAINT_TYPE codes are mapped to names and any other code passes
        // through unchanged. NOT NULL columns show up as C constraints whose Condition reads like
        // "COL" IS NOT NULL.
        var constraints = conDt.Rows.Cast<DataRow>().Select(r => new ConstraintInfo
        {
            Name      = r[0]?.ToString(),
            Type      = r[1]?.ToString() switch { "C" => "CHECK", "P" => "PRIMARY KEY", "U" => "UNIQUE", "R" => "FOREIGN KEY", _ => r[1]?.ToString() },
            Condition = r[2]?.ToString()
        }).ToList();

        // Primary key columns
        var pkSql = owner != null ? $@"SELECT cc.COLUMN_NAME FROM ALL_CONSTRAINTS c JOIN ALL_CONS_COLUMNS cc ON c.OWNER = cc.OWNER AND c.CONSTRAINT_NAME = cc.CONSTRAINT_NAME WHERE c.OWNER = '{SqlLiteral(owner)}' AND c.TABLE_NAME = '{SqlLiteral(tbl)}' AND c.CONSTRAINT_TYPE = 'P' ORDER BY cc.POSITION"
                                   : $@"SELECT cc.COLUMN_NAME FROM USER_CONSTRAINTS c JOIN USER_CONS_COLUMNS cc ON c.CONSTRAINT_NAME = cc.CONSTRAINT_NAME WHERE c.TABLE_NAME = '{SqlLiteral(tbl)}' AND c.CONSTRAINT_TYPE = 'P' ORDER BY cc.POSITION";
        // Columns of the P constraint in POSITION order give the key columns, so a composite key
        // on (A, B) yields [A, B] and a table without a key yields an empty list.
        var pkDt = await _oracle.ExecuteQueryAsync(pkSql, connString);
        var primaryKeys = pkDt.Rows.Cast<DataRow>().Select(r => r[0]?.ToString()!).ToList();

        // Foreign keys (from constraints table)
        var fkSql = owner != null ? $@"SELECT ac.CONSTRAINT_NAME, accc.COLUMN_NAME, rc.TABLE_NAME, rcc.COLUMN_NAME AS REF_COL
                                       FROM ALL_CONSTRAINTS ac
                                       JOIN ALL_CONS_COLUMNS accc ON ac.OWNER = accc.OWNER AND ac.CONSTRAINT_NAME = accc.CONSTRAINT_NAME
                                       JOIN ALL_CONSTRAINTS rc ON ac.R_OWNER = rc.OWNER AND ac.R_CONSTRAINT_NAME = rc.CONSTRAINT_NAME
                                       JOIN ALL_CONS_COLUMNS rcc ON rc.OWNER = rcc.OWNER AND rc.CONSTRAINT_NAME = rcc.CONSTRAINT_NAME AND rcc.POSITION = accc.POSITION
                                       WHERE ac.OWNER = '{SqlLiteral(owner)}' AND ac.TABLE_NAME = '{SqlLiteral(tbl)}' AND ac.CONSTRAINT_TYPE = 'R'"
                                    : $@"SELECT ac.CONSTRAINT_NAME, accc.COLUMN_NAME, rc.TABLE_NAME, rcc.COLUMN_NAME AS REF_COL
                                         FROM USER_CONSTRAINTS ac
                                         JOIN USER_CONS_COLUMNS accc ON ac.CONSTRAINT_NAME = accc.CONSTRAINT_NAME
                                         JOIN USER_CONSTRAINTS rc ON ac.R_CONSTRAINT_NAME = rc.CONSTRAINT_NAME
                                         JOIN USER_CONS_COLUMNS rcc ON rc.CONSTRAINT_NAME = rcc.CONSTRAINT_NAME AND rcc.POSITION = accc.POSITION
                                         WHERE ac.TABLE_NAME = '{SqlLiteral(tbl)}' AND ac.CONSTRAINT_TYPE = 'R'";
        // Each foreign-key column is paired with the referenced constraint's column of the same
        // POSITION, so a two-column key yields two rows sharing Name. RefTable holds the
        // referenced table name without its owner, and the USER_ branch only joins constraints
        // owned by the connected user.
        var fkDt = await _oracle.ExecuteQueryAsync(fkSql, connString);
        var foreignKeys = fkDt.Rows.Cast<DataRow>().Select(r => new ForeignKeyInfo
        {
            Name      = r[0]?.ToString(),
            Column    = r[1]?.ToString(),
            RefTable  = r[2]?.ToString(),
            RefColumn = r[3]?.ToString()
        }).ToList();

        // ColumnCount is the size of the loaded column list rather than a separate query, and
        // Table echoes the name as requested, prefix included.
        return new TableInfoResponse
        {
            Table        = table,
            RowCount     = rowCount,
            ColumnCount  = columns.Count,
            Columns      = columns,
            Indexes      = indexes,
            Constraints  = constraints,
            PrimaryKeys  = primaryKeys,
            ForeignKeys  = foreignKeys
        };
    }

    // ---- PostgreSQL Table Info ----------------------------------------

    private async Task<TableInfoResponse> GetPgTableInfo(string connString, string table)
    {
        // Same split as GetPgColumns, so the schema defaults to public without a dot.
        var parts  = table.Split('.');
        var schema = parts.Length > 1 ? parts[0] : "public";
        var tbl    = parts.Length > 1 ? parts[1] : table;

        var columns = await GetPgColumns(connString, table);

        // Row count
        var rcDt = await _pg.ExecuteQueryAsync($"SELECT COUNT(*) FROM \"{DoubleQuoteIdentifier(schema)}\".\"{DoubleQuoteIdentifier(tbl)}\"", connString);
        // The double-quoted identifiers in the count make the match case-sensitive in PostgreSQL;
        // COUNT(*) returns one row, so "N/A" shows only for an empty result table.
        var rowCount = rcDt.Rows.Count > 0 ? rcDt.Rows[0][0]?.ToString() : "N/A";

        // Indexes
        var idxDt = await _pg.ExecuteQueryAsync($@"SELECT indexname, indexdef FROM pg_indexes WHERE schemaname = '{SqlLiteral(schema)}' AND tablename = '{SqlLiteral(tbl)}'", connString);
        // pg_indexes gives one row per index with its full CREATE INDEX text in Definition, so
        // unlike Oracle and MySQL there is one entry per index, not per column, and Column and
        // Position stay unset.
        var indexes = idxDt.Rows.Cast<DataRow>().Select(r => new IndexInfo
        {
            IndexName = r[0]?.ToString(),
            Definition = r[1]?.ToString(),
        }).ToList();

        // Constraints
        var conDt = await _pg.ExecuteQueryAsync($@"SELECT con.conname, con.contype, pg_get_constraintdef(con.oid) FROM pg_constraint con JOIN pg_class cls ON cls.oid = con.conrelid JOIN pg_namespace nsp ON nsp.oid = cls.relnamespace WHERE nsp.nspname = '{SqlLiteral(schema)}' AND cls.relname = '{SqlLiteral(tbl)}' ORDER BY CASE con.contype WHEN 'p' THEN 1 WHEN 'u' THEN 2 WHEN 'f' THEN 3 ELSE 9 END", connString);
        // The contype letters are mapped to names and others, such as x for exclusion, pass
        // through unchanged. The SQL sorts primary key first, then unique, then foreign key, with
        // every other type last; Definition is the pg_get_constraintdef text.
        var constraints = conDt.Rows.Cast<DataRow>().Select(r => new ConstraintInfo
        {
            Name = r[0]?.ToString(),
            Type = r[1]?.ToString() switch { "p" => "PRIMARY KEY", "u" => "UNIQUE", "f" => "FOREIGN KEY", "c" => "CHECK", _ => r[1]?.ToString() },
            Definition = r[2]?.ToString()
        }).ToList();

        // The primary key's columns in key order, as on the Oracle path.
        var pkDt = await _pg.ExecuteQueryAsync($@"SELECT kcu.column_name FROM information_schema.table_constraints tc JOIN information_schema.key_column_usage kcu ON kcu.constraint_schema = tc.constraint_schema AND kcu.constraint_name = tc.constraint_name WHERE tc.table_schema = '{SqlLiteral(schema)}' AND tc.table_name = '{SqlLiteral(tbl)}' AND tc.constraint_type = 'PRIMARY KEY' ORDER BY kcu.ordinal_position", connString);
        var primaryKeys = pkDt.Rows.Cast<DataRow>().Select(r => r[0]?.ToString()!).ToList();
        // Foreign keys reuse the constraints already loaded instead of another query, matched on
        // the mapped Type text, and carry only Name and Definition, so Column, RefTable and
        // RefColumn stay unset.
        var foreignKeys = constraints.Where(c => c.Type == "FOREIGN KEY").Select(c => new ForeignKeyInfo { Name = c.Name, Definition = c.Definition }).ToList();

        return new TableInfoResponse
        {
            Table        = table,
            RowCount     = rowCount,
            ColumnCount  = columns.Count,
            Columns      = columns,
            Indexes      = indexes,
            Constraints  = constraints,
            PrimaryKeys  = primaryKeys,
            ForeignKeys  = foreignKeys
        };
    }

    // ---- MySQL Table Info ---------------------------------------------

    private async Task<TableInfoResponse> GetMySqlTableInfo(string connString, string table)
    {
        var parts   = table.Split('.');
        // Without a prefix the current database is looked up, and it can be an empty string when
        // the connection has none selected.
        var db      = parts.Length > 1 ? parts[0] : await CurrentMySqlDatabase(connString);
        var tbl     = parts.Length > 1 ? parts[1] : table;

        // The resolved database is passed on, so the columns loader does not look it up again.
        var columns = await GetMySqlColumns(connString, $"{db}.{tbl}");

        // Row count
        var tableRef = db.Length > 0 ? $"`{MySqlIdentifier(db)}`.`{MySqlIdentifier(tbl)}`" : $"`{MySqlIdentifier(tbl)}`";
        // With an empty database name the count uses the bare table, so the connection's default
        // applies; MySqlIdentifier doubles backticks so each name stays inside its backtick
        // quoting.
        var rcDt = await _mysql.ExecuteQueryAsync($"SELECT COUNT(*) FROM {tableRef}", connString);
        var rowCount = rcDt.Rows.Count > 0 ? rcDt.Rows[0][0]?.ToString() : "N/A";

        // Indexes
        var idxSql = $"SELECT INDEX_NAME, COLUMN_NAME, NON_UNIQUE, SEQ_IN_INDEX FROM information_schema.STATISTICS WHERE TABLE_SCHEMA = '{MySqlLiteral(db)}' AND TABLE_NAME = '{MySqlLiteral(tbl)}' ORDER BY INDEX_NAME, SEQ_IN_INDEX";
        var idxDt = await _mysql.ExecuteQueryAsync(idxSql, connString);
        // One entry per indexed column in sequence order; NON_UNIQUE is 0 for unique indexes and 1
        // otherwise, and the primary key appears under the index name PRIMARY.
        var indexes = idxDt.Rows.Cast<DataRow>().Select(r => new IndexInfo
        {
            IndexName  = r[0]?.ToString(),
            Column     = r[1]?.ToString(),
            NonUnique  = r[2]?.ToString(),
            Position   = r[3]?.ToString(),
        }).ToList();

        // Constraints from information_schema
        var whereClause = $"TABLE_SCHEMA = '{MySqlLiteral(db)}' AND TABLE_NAME = '{MySqlLiteral(tbl)}'";
        // whereClause is built once and reused by the constraint, foreign-key and primary-key
        // queries. MySQL already spells out CONSTRAINT_TYPE, such as PRIMARY KEY or FOREIGN KEY,
        // so no mapping is applied and no definition text is returned.
        var conDt = await _mysql.ExecuteQueryAsync($"SELECT CONSTRAINT_NAME, CONSTRAINT_TYPE FROM information_schema.TABLE_CONSTRAINTS WHERE {whereClause}", connString);
        var constraints = conDt.Rows.Cast<DataRow>().Select(r => new ConstraintInfo
        {
            Name = r[0]?.ToString(),
            Type = r[1]?.ToString()
        }).ToList();

        // Foreign keys
        var fkDt = await _mysql.ExecuteQueryAsync($"SELECT CONSTRAINT_NAME, COLUMN_NAME, REFERENCED_TABLE_NAME, REFERENCED_COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE WHERE {whereClause} AND REFERENCED_TABLE_NAME IS NOT NULL", connString);
        // KEY_COLUMN_USAGE also lists primary and unique key columns; the REFERENCED_TABLE_NAME IS
        // NOT NULL filter keeps only foreign-key columns, one row per column, so a two-column key
        // yields two entries sharing Name.
        var foreignKeys = fkDt.Rows.Cast<DataRow>().Select(r => new ForeignKeyInfo
        {
            Name      = r[0]?.ToString(),
            Column    = r[1]?.ToString(),
            RefTable  = r[2]?.ToString(),
            RefColumn = r[3]?.ToString()
        }).ToList();

        // The primary key's columns in key order.
        var pkDt = await _mysql.ExecuteQueryAsync($"SELECT COLUMN_NAME FROM information_schema.KEY_COLUMN_USAGE WHERE {whereClause} AND CONSTRAINT_NAME = 'PRIMARY' ORDER BY ORDINAL_POSITION", connString);
        // The filter relies on MySQL always naming the primary key constraint PRIMARY; a table
        // without a key yields an empty list.
        var primaryKeys = pkDt.Rows.Cast<DataRow>().Select(r => r[0]?.ToString()!).ToList();

        return new TableInfoResponse
        {
            Table        = table,
            RowCount     = rowCount,
            ColumnCount  = columns.Count,
            Columns      = columns,
            Indexes      = indexes,
            Constraints  = constraints,
            PrimaryKeys  = primaryKeys,
            ForeignKeys  = foreignKeys
        };
    }

    // ---- Schema-level object loaders ----------------------------------

    private async Task<SchemaObjectsResponse> GetOracleSchemaObjects(string connString, string schema)
    {
        // ALL_ views filtered by OWNER list only objects the session can see, and the owner is
        // matched exactly as sent, so it must be in its stored case, usually upper case.
        var tables = await _oracle.ExecuteQueryAsync($"SELECT TABLE_NAME FROM ALL_TABLES WHERE OWNER = '{SqlLiteral(schema)}' ORDER BY TABLE_NAME",  connString);
        var views  = await _oracle.ExecuteQueryAsync($"SELECT VIEW_NAME  FROM ALL_VIEWS  WHERE OWNER = '{SqlLiteral(schema)}' ORDER BY VIEW_NAME",    connString);
        // Schema echoes the request value, which is null when the query string omitted it.
        return new SchemaObjectsResponse
        {
            Schema = schema,
            Tables = tables.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).Where(s => s.Length > 0).ToList(),
            Views  = views.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).Where(s => s.Length > 0).ToList()
        };
    }

    /// <summary>
    /// Same queries as GetPostgreSqlSchema, but for the requested schema instead of public and
    /// without the schema list.
    /// </summary>
    private async Task<SchemaObjectsResponse> GetPgSchemaObjects(string connString, string schema)
    {
        var tables = await _pg.ExecuteQueryAsync($"SELECT table_name FROM information_schema.tables WHERE table_schema = '{SqlLiteral(schema)}' AND table_type = 'BASE TABLE' ORDER BY table_name", connString);
        var views  = await _pg.ExecuteQueryAsync($"SELECT table_name FROM information_schema.tables WHERE table_schema = '{SqlLiteral(schema)}' AND table_type = 'VIEW' ORDER BY table_name",       connString);
        return new SchemaObjectsResponse
        {
            Schema = schema,
            Tables = tables.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).Where(s => s.Length > 0).ToList(),
            Views  = views.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).Where(s => s.Length > 0).ToList()
        };
    }

    /// <summary>
    /// For MySQL the schema value is a database name, matched against table_schema and escaped with
    /// MySqlLiteral.
    /// </summary>
    private async Task<SchemaObjectsResponse> GetMySqlSchemaObjects(string connString, string schema)
    {
        var tables = await _mysql.ExecuteQueryAsync($"SELECT table_name FROM information_schema.tables WHERE table_schema = '{MySqlLiteral(schema)}' AND table_type = 'BASE TABLE' ORDER BY table_name", connString);
        var views  = await _mysql.ExecuteQueryAsync($"SELECT table_name FROM information_schema.tables WHERE table_schema = '{MySqlLiteral(schema)}' AND table_type = 'VIEW' ORDER BY table_name",       connString);
        return new SchemaObjectsResponse
        {
            Schema = schema,
            Tables = tables.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).Where(s => s.Length > 0).ToList(),
            Views  = views.Rows.Cast<DataRow>().Select(r => r[0]?.ToString() ?? string.Empty).Where(s => s.Length > 0).ToList()
        };
    }

    // ---- SQL quoting helpers ------------------------------------------

    private static string SqlLiteral(string? value) => value?.Replace("'", "''") ?? string.Empty;

    /// <summary>
    /// Each helper maps null to an empty string. SqlLiteral only doubles single quotes, which keeps
    /// them inside a quoted literal in Oracle, PostgreSQL and MS SQL; this MySQL variant also
    /// doubles backslashes, so a\b'c becomes a\\b''c.
    /// </summary>
    private static string MySqlLiteral(string? value) => value?.Replace("\\", "\\\\").Replace("'", "''") ?? string.Empty;

    /// <summary>
    /// Doubles backticks so a name such as a`b becomes a``b inside backtick quoting.
    /// </summary>
    private static string MySqlIdentifier(string? value) => value?.Replace("`", "``") ?? string.Empty;

    /// <summary>
    /// Doubles double quotes for Oracle and PostgreSQL quoted identifiers, so a"b becomes a""b; the
    /// quoting also makes the match case-sensitive.
    /// </summary>
    private static string DoubleQuoteIdentifier(string? value) => value?.Replace("\"", "\"\"") ?? string.Empty;

    /// <summary>
    /// Doubles closing brackets so a name such as a]b becomes a]]b inside the square brackets used
    /// on the MS SQL path.
    /// </summary>
    private static string MsSqlIdentifier(string? value) => value?.Replace("]", "]]") ?? string.Empty;
}
