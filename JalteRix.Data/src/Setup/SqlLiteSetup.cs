/*
 * Builds the SQLite schema by running the AppSql table statements through the repository one at a
 * time, each awaited in turn, then drops a legacy note table and its index.
 */
using JalteRix.Entity.App;

namespace JalteRix.Data.Setup;

public class SqlLiteSetup
{
    public static async Task Initialize(ISqliteData repo)
    {
        await repo.ExecuteAsync(AppSql.CreateAppTable);

        // The settings table is created when missing, so stored settings survive a restart.
        await repo.ExecuteAsync(AppSql.CreateAppPropertyTable);

        await repo.ExecuteAsync(AppSql.CreateReminderTable);
        await repo.ExecuteAsync(AppSql.CreateReminderScheduleTable);
        await repo.ExecuteAsync(AppSql.CreateReminderSnoozeTable);
        await repo.ExecuteAsync(AppSql.CreateReminderNoteTable);

        await repo.ExecuteAsync(AppSql.CreateUserPasswordTable);

        await DropLegacyNoteTable(repo);
    } 

    /// <summary>
    /// Each drop swallows any exception, so a failure here never stops Initialize, and IF EXISTS
    /// lets it run on databases that never had the table.
    /// </summary>
    private static async Task DropLegacyNoteTable(ISqliteData repo)
    {
        try { await repo.ExecuteAsync("DROP INDEX IF EXISTS idx_inote2_category;"); } catch { }
        try { await repo.ExecuteAsync("DROP TABLE IF EXISTS inote2;"); } catch { }
    }
}
