namespace DbUtil.Entities.enums;

/// <summary>
/// Stored as its number in the Connections table; 0 and 1 are the values that the legacy
/// connection-string parser checks for SQL Server and MongoDB.
/// </summary>
public enum ConnectionType
{
    MsSql = 0,
    MongoDb = 1,
    PostgreSql = 2,
    MySql = 3,
    Oracle = 4,
    MariaDb = 5,
    Redis = 6
}

public enum UserType
{
    User = 0,
    Admin = 1
}
