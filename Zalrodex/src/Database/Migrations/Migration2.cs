/*
 * Third migration, schema version 2 to 3: makes sure ServiceConfiguration has an UpdatesServerUrl
 * column, writes Config.UpdatesServerUrl into every row, and sets user_version to 3. ColumnExists
 * lets Run add the column only when it is absent, which happens after Migration1.Run removed it.
 * Rollback drops the column only when it is present.
 */
using Zalrodex.Database.Extensions;
using Zalrodex.Interfaces;
using Zalrodex.Models;
using System;

namespace Zalrodex.Database.Migrations;

public class Migration2(IConfig config, ISqLiteDatabase sqLiteDatabase) : IMigration
{
    private readonly IConfig _config = config;
    private readonly ISqLiteDatabase _sqLiteDatabase = sqLiteDatabase;

    public void Run()
    {
        Console.WriteLine("[Migration2] Running...");
        try
        {
            using var command = _sqLiteDatabase.Connection.CreateCommand();
            // The column is missing after Migration1.Run but present after Migration1.Rollback, so
            // it is added only when absent.
            if (!command.Connection!.ColumnExists("ServiceConfiguration", "UpdatesServerUrl"))
            {
                command.CommandText = "ALTER TABLE ServiceConfiguration ADD COLUMN UpdatesServerUrl TEXT";
                command.ExecuteNonQuery();
            }

            // Every run overwrites any stored URL with the current value of
            // Config.UpdatesServerUrl.
            command.CommandText = "UPDATE ServiceConfiguration SET UpdatesServerUrl = @url";
            command.Parameters.AddWithValue("@url", Config.UpdatesServerUrl);
            command.ExecuteNonQuery();

            command.CommandText = "PRAGMA user_version = 3";
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Migration2] Run Error: {ex.Message}{ex.StackTrace}");
            Rollback();
        }
        Console.WriteLine("[Migration2] Run DONE...");
    }

    public void Rollback()
    {
        Console.WriteLine("[Migration2] Performing Rollback...");
        try
        {
            using var command = _sqLiteDatabase.Connection.CreateCommand();
            // Whether or not the column existed, the version is set back to 2 afterwards.
            if (command.Connection!.ColumnExists("ServiceConfiguration", "UpdatesServerUrl"))
            {
                command.CommandText = "ALTER TABLE ServiceConfiguration DROP COLUMN UpdatesServerUrl";
                command.ExecuteNonQuery();
            }

            command.CommandText = "PRAGMA user_version = 2";
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Migration2] Rollback Error: {ex.Message}{ex.StackTrace}");
        }
        Console.WriteLine("[Migration2] Rollback DONE...");
    }
}
