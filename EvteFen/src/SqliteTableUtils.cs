/*
 * Reports whether a named table exists in a SQLite database file. It returns false instead of
 * throwing when the file is missing or any step fails, and logs the exception in the failure case.
 */
using System;
using System.IO;

using Zalbevan;

using Microsoft.Data.Sqlite;

static class SqliteTableUtils
{
    public static Boolean TableExists(String dbName, String tableName)
    {
        try
        {
            // This check comes first because opening a connection to a missing path can create a
            // new, empty database file.
            if (!File.Exists(dbName))
            {
                return false;
            }

            using (var dbConnection = new SqliteConnection($"Data Source={dbName}"))
            {
                dbConnection.Open();

                var dbcmd = dbConnection.CreateCommand();
                dbcmd.CommandText = "select type, name from sqlite_master where type = 'table' AND NAME = $tableName";
                // The name is bound as a parameter rather than spliced into the SQL, and a null
                // name is sent as an empty string.
                dbcmd.Parameters.AddWithValue("$tableName", tableName ?? String.Empty);

                using (var reader = dbcmd.ExecuteReader())
                {
                    if (reader.HasRows)
                    {
                        return true;
                    }

                    return false;
                }
            }
        }
        catch (Exception ex)
        {
            Tracer.Error(ex, $"TableExists() exception. Table: {tableName} DB Path: {dbName}");
            return false;
        }
    }
}
