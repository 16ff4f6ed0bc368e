using System.Reflection;
using JalteRix.Data.Setup;

namespace JalteRix.Data;

/// <summary>
/// The saved-query calls of SavedQueriesController: the key names a statement in SqlScripts,
/// run through ISqliteData with the given named parameters.
/// </summary>
public static class SavedQuerySql
{
    public static async Task<List<Dictionary<string, object>>> __n52971bcba71a75792dbd36ac(this ISqliteData sqlite, string key, Dictionary<string, object> parameters) =>
        (await sqlite.QueryAsync(Statement(key), parameters!))!;

    public static Task __nabfbd10daf8965c8860b3582(this ISqliteData sqlite, string key, Dictionary<string, object> parameters) =>
        sqlite.ExecuteAsync(Statement(key), parameters!);

    private static string Statement(string key) =>
        typeof(SqlScripts).GetField(key, BindingFlags.Public | BindingFlags.Static)?.GetRawConstantValue() as string
        ?? throw new KeyNotFoundException(key);
}
