using JalteRix.Data.Setup;

namespace JalteRix.Entity.App;

/// <summary>
/// Start-up SQL run by SqlLiteSetup; the application tables are the ones SqlScripts creates.
/// This program keeps no reminders, so those steps run a statement that changes nothing.
/// </summary>
public static class AppSql
{
    private const string NoTable = "SELECT 1;";
    public const string CreateAppTable = SqlScripts.CreateAppStateTable;
    public const string CreateAppPropertyTable = "CREATE TABLE IF NOT EXISTS sys_app_property (k TEXT PRIMARY KEY, v TEXT);";
    public const string CreateReminderTable = NoTable;
    public const string CreateReminderScheduleTable = NoTable;
    public const string CreateReminderSnoozeTable = NoTable;
    public const string CreateReminderNoteTable = NoTable;
    public const string CreateUserPasswordTable = SqlScripts.CreateUsersTable;
}
