/*
 * Adds a connection helper that reports whether a SQLite table has a named column, so migrations
 * can add or drop a column only when needed.
 */
using Microsoft.Data.Sqlite;

namespace Zalrodex.Database.Extensions;

public static class SQLiteExtensions
{
    public static bool ColumnExists(this SqliteConnection connection, string tableName, string columnName)
    {
        using var command = new SqliteCommand("SELECT * FROM pragma_table_info(@tableName);", connection);
        command.Parameters.AddWithValue("@tableName", tableName);
        using var reader = command.ExecuteReader();

        while (reader.Read())
        {
            if (reader.GetString(1) == columnName)
            {
                return true;
            }
        }

        return false;
    }
}
