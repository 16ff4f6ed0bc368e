/*
 * Every member is a parameterless static method that returns one fixed string, with no shared
 * state. The literal values are IConfiguration keys in colon-separated form, environment variable
 * names, file suffixes, claim names and route prefixes. Members written with nameof return their
 * own method name, so renaming one changes the text it gives.
 */
namespace App;

/// <summary>
/// Text table of the API. Keys, formats and paths hold their working values; messages return
/// their own member name.
/// </summary>
public static class StringTable
{
    public static string GetText40() => "Database:Path";
    public static string GetText41() => nameof(GetText41);
    public static string GetText42() => "Database:AuditPath";
    public static string GetText43() => nameof(GetText43);
    /// <summary>
    /// GetText45 and GetText46 are the suffixes SQLite adds to a database file name for its
    /// write-ahead log and shared-memory files.
    /// </summary>
    public static string GetText45() => "-wal";
    public static string GetText46() => "-shm";
    /// <summary>
    /// These two are environment variable names, not colon-separated configuration keys.
    /// </summary>
    public static string GetText47() => "XDG_DATA_HOME";
    public static string GetText48() => "HOME";
    public static string GetText49() => nameof(GetText49);
    public static string GetText50() => nameof(GetText50);
    /// <summary>
    /// GetText51 and GetText93 forward other constants instead of holding a literal, so their
    /// values follow those members.
    /// </summary>
    public static string GetText51() => Bootstrap.InstanceKeys.KeysFileName;
    /// <summary>
    /// AuthService.CreateToken reads this same key for the JWT signing secret.
    /// </summary>
    public static string GetText52() => "Jwt:Secret";
    public static string GetText53() => "Encryption:MasterKey";
    public static string GetText54() => "Encryption:PreviousKeys";
    /// <summary>
    /// IConfiguration reads an array through numbered child keys, so this names the first entry
    /// under GetText54. GetText56 keeps the trailing separator, so appending 1 to it gives the
    /// second entry's key.
    /// </summary>
    public static string GetText55() => "Encryption:PreviousKeys:0";
    public static string GetText56() => "Encryption:PreviousKeys:";
    public static string GetText57() => nameof(GetText57);
    public static string GetText58() => nameof(GetText58);
    public static string GetText59() => "o";
    public static string GetText60() => nameof(GetText60);
    public static string GetText61() => nameof(GetText61);
    public static string GetText62() => nameof(GetText62);
    public static string GetText63() => "N";
    public static string GetText64() => nameof(GetText64);
    public static string GetText65() => nameof(GetText65);
    public static string GetText66() => nameof(GetText66);
    public static string GetText67() => nameof(GetText67);
    public static string GetText68() => nameof(GetText68);
    public static string GetText69() => nameof(GetText69);
    /// <summary>
    /// GetText71, GetText92 and GetText94 match the claim names that AuthService.CreateToken
    /// writes, and GetText93 matches the role value it gives admins.
    /// </summary>
    public static string GetText71() => "userid";
    public static string GetText78() => nameof(GetText78);
    public static string GetText89() => "o";
    public static string GetText92() => "role";
    public static string GetText93() => DbUtil.Entities.UserRoles.Admin;
    public static string GetText94() => "email";
    public static string GetText96() => nameof(GetText96);
    public static string GetText97() => nameof(GetText97);
    public static string GetText98() => nameof(GetText98);
    public static string GetText99() => "Logging:LogLevel:Default";
    public static string GetText100() => nameof(GetText100);
    public static string GetText101() => nameof(GetText101);
    public static string GetText121() => nameof(GetText121);
    public static string GetText142() => nameof(GetText142);
    public static string GetText160() => "/v1/api/folders/";
    /// <summary>
    /// An empty JSON object, the same text MongoQueryParser uses as its default filter.
    /// </summary>
    public static string GetText174() => "{}";
    public static string GetText188() => nameof(GetText188);
    public static string GetText189() => nameof(GetText189);
    public static string GetText190() => nameof(GetText190);
    public static string GetText192() => nameof(GetText192);
    public static string GetText193() => nameof(GetText193);
    public static string GetText194() => nameof(GetText194);
    public static string GetText197() => nameof(GetText197);
    public static string GetText198() => nameof(GetText198);
    public static string GetText199() => nameof(GetText199);
    public static string GetText200() => nameof(GetText200);
    public static string GetText201() => "/v1/api/roles/";
}
