/*
 * Reports whether an SQLite database file holds a table of a given name by querying sqlite_master;
 * a missing file or any thrown error yields false, and the error is logged through Tracer.
 */
using Microsoft.Data.Sqlite;
using System;
using System.IO;

using Zalbevan;

internal static class DatabaseUtilities
{
    public static bool TableExists(string dbPath, string tableName)
    {
        try
        {
            // Avoids opening a missing path, which the default connection mode would create as an
            // empty database.
            if (!File.Exists(dbPath))
            {
                return false;
            }

            using var conn = new SqliteConnection("Data Source=" + dbPath);
            conn.Open();

            using var cmd = conn.CreateCommand();
            cmd.CommandText = "select type, name from sqlite_master where type = 'table' and name = $tableName";
            cmd.Parameters.AddWithValue("$tableName", tableName ?? String.Empty);
            using (var dataReader = cmd.ExecuteReader())
            {
                return dataReader.HasRows;
            }
        }
        catch (Exception e)
        {
            Tracer.Error(e, $"Could not check if table '{tableName}' exists in database {dbPath}");
            return false;
        }
    }
}
