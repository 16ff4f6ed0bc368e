/*
 * Checks whether a SQLite database path is usable in three stages, each setting one flag on a
 * DbAccessStatus: writing and deleting a temporary file in the database's directory, then running
 * a scalar command, then running a non-query command, each on its own connection. A failure in the
 * first stage returns at once. Failures in the later two are caught, so the write check still runs
 * after a failed read check. LastError keeps only the first failure's message.
 */
using Microsoft.Data.Sqlite;

namespace JalteRix.Data;

/// <summary>
/// High-level classification of the data-access layer — SQLite file read-only / writable, with a
/// write attempt when probing the SQLite file.
/// </summary>
internal static class DbAccessProbe {
    public static async Task<DbAccessStatus> ProbeAsync(string databasePath) {
        DbAccessStatus status = new();
        try {
            // A relative path is resolved against the current directory first. When no directory
            // results, the file test is skipped but PathAccessible is still set.
            string? directory = Path.GetDirectoryName(Path.GetFullPath(databasePath));
            if (!string.IsNullOrEmpty(directory)) {
                Directory.CreateDirectory(directory);
                // The fresh Guid keeps this probe file's name from matching that of any other
                // probe.
                string probe = Path.Combine(directory, $"{a.cj.ajt()}{Guid.NewGuid().ToString(a.cj.aju())}{a.cj.ajv()}");
                await File.WriteAllTextAsync(probe, a.cj.ajw());
                File.Delete(probe);
            }
            status.PathAccessible = true;
        } catch (Exception ex) {
            if (status.LastError == null) status.LastError = a.cj.ajx() + ex.Message;
            return status;
        }
        string connString;
        {
            SqliteConnectionStringBuilder builder = new();
            builder.DataSource = databasePath;
            // With ReadWriteCreate, opening the connection creates the database file if it is
            // missing.
            builder.Mode = SqliteOpenMode.ReadWriteCreate;
            connString = builder.ToString();
        }
        try {
            await using SqliteConnection connection = new(connString);
            await connection.OpenAsync();
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = a.cj.ajy();
            await command.ExecuteScalarAsync();
            status.CanRead = true;
        } catch (Exception ex) {
            if (status.LastError == null) status.LastError = a.cj.ajz() + ex.Message;
        }
        try {
            await using SqliteConnection connection = new(connString);
            await connection.OpenAsync();
            await using SqliteCommand command = connection.CreateCommand();
            command.CommandText = a.cj.aka();
            await command.ExecuteNonQueryAsync();
            status.CanWrite = true;
        } catch (Exception ex) {
            if (status.LastError == null) status.LastError = a.cj.akb() + ex.Message;
        }
        return status;
    }
}

public sealed class DbAccessStatus{
    public bool PathAccessible { get; set; }
    public bool CanRead { get; set; }
    public bool CanWrite { get; set; }
    public string? LastError { get; set; }
}
