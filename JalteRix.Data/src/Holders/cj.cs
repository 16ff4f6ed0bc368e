/*
 * Named SQL parameters, column names, SQL text, MongoDB settings and rule strings for the data
 * library, each returned by its own parameterless accessor. Most Users SQL comes from SqlScripts,
 * but the two DELETE statements are written inline. The parameter accessors return the same names
 * that those statements bind. The accessors that use nameof return their own method name, so ajt()
 * returns "ajt".
 */
using JalteRix.Data.Setup;

namespace a;

/// <summary>
/// Holder of the data library's hidden strings. Members that callers need as working values
/// (SQL, parameter and column names, formats, settings keys, operator rules) return them, taking
/// the SQL from SqlScripts where it stands there; the others return their own name.
/// </summary>
internal static class cj
{
    // Users parameters
    internal static string aje() => "@UserId";
    /// <summary>
    /// Parameter names carry their '@' prefix. Column names in the next group have no prefix.
    /// </summary>
    internal static string apt() => "@Email";
    internal static string apu() => "@PasswordHash";
    internal static string apv() => "@DisplayName";
    internal static string apw() => "@IsAdmin";
    internal static string aom() => "@IsActive";
    internal static string apx() => "@MustChangePassword";

    // Users SQL
    internal static string apy() => SqlScripts.InsertUser;
    internal static string aqb() => SqlScripts.GetUserByEmail;
    internal static string aqc() => SqlScripts.GetUserById;
    internal static string aly() => SqlScripts.GetAllUsers;
    internal static string aqh() => SqlScripts.UpdateUser;
    internal static string aqg() => SqlScripts.UpdateUserPassword;
    internal static string aqe() => SqlScripts.AdminResetUserPassword;
    internal static string aqf() => SqlScripts.UpdateUserLastLogin;
    internal static string aqd() => SqlScripts.CountUsers;
    internal static string apz() => "DELETE FROM UserRoles WHERE UserId = @UserId;";
    internal static string aqa() => "DELETE FROM Users WHERE UserId = @UserId;";

    // Users columns
    internal static string alz() => "UserId";
    internal static string ama() => "Email";
    internal static string amb() => "PasswordHash";
    internal static string amc() => "DisplayName";
    internal static string amd() => "IsAdmin";
    internal static string ajp() => "IsActive";
    internal static string ame() => "MustChangePassword";
    internal static string ajr() => "CreatedAt";
    internal static string amf() => "LastLoginAt";

    // Access probe
    internal static string ajt() => nameof(ajt);
    /// <summary>
    /// A literal one-letter value. The nameof accessors around it return their own names.
    /// </summary>
    internal static string aju() => "N";
    internal static string ajv() => nameof(ajv);
    internal static string ajw() => nameof(ajw);
    internal static string ajx() => nameof(ajx);
    /// <summary>
    /// A read that needs no table, so it succeeds on any database that opens.
    /// </summary>
    internal static string ajy() => "SELECT 1;";
    internal static string ajz() => nameof(ajz);
    /// <summary>
    /// Succeeds only where the database accepts writes. When both statements run, no sys_probe
    /// table is left behind.
    /// </summary>
    internal static string aka() => "CREATE TABLE IF NOT EXISTS sys_probe (x INTEGER); DROP TABLE sys_probe;";
    internal static string akb() => nameof(akb);

    // MongoDB
    internal static string akd() => "Mongo:RowLimit";
    /// <summary>
    /// A full type name, given as text rather than as a type reference.
    /// </summary>
    internal static string ake() => "MongoDB.Driver.MongoConnectionException";
    /// <summary>
    /// An empty JSON filter, which matches every document.
    /// </summary>
    internal static string akf() => "{}";
    /// <summary>
    /// Matches a $where key, bare or wrapped in " or ', followed by optional whitespace and a
    /// colon. Both {"$where": ...} and {$where : ...} match.
    /// </summary>
    internal static string akg() => @"[""']?\$where[""']?\s*:";
    /// <summary>
    /// The same key pattern as the $where rule, for $function, $accumulator and $eval.
    /// </summary>
    internal static string akh() => @"[""']?\$(function|accumulator|eval)[""']?\s*:";
    /// <summary>
    /// The database name and command name of a MongoDB ping.
    /// </summary>
    internal static string aoy() => "admin";
    internal static string aoz() => "ping";
}
