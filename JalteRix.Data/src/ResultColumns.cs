using System.Data;

namespace JalteRix.Data;

/// <summary>Result columns of the SQL data classes.</summary>
internal static class ResultColumns
{
    /// <summary>Adds a column by name; a name already taken gets its position appended.</summary>
    internal static void AddUnique(this DataColumnCollection columns, string name, int position) =>
        columns.Add(columns.Contains(name) ? $"{name}_{position}" : name);
}
