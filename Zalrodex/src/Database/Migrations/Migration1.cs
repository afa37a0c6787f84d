/*
 * Second migration, schema version 1 to 2: rebuilds ServiceConfiguration without UpdatesServerUrl,
 * adds a Salt column, and re-encrypts the stored accounts after setting a new salt. Run decrypts
 * the accounts with FingerPrint.Value(_config) before the salt changes, then sets _config.Salt and
 * calls FingerPrint.ResetValue before encrypting again. Rollback reverses this with an empty salt
 * and restores UpdatesServerUrl from Config.UpdatesServerUrl. Each method reuses one command,
 * swapping its text between statements. A failure in Run triggers Rollback, and a failure in
 * Rollback is only logged.
 */
using Zalrodex.Encryption;
using Zalrodex.Interfaces;
using Zalrodex.Models;
using Zalrodex.Util;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;

namespace Zalrodex.Database.Migrations;

public class Migration1(IConfig config, ISqLiteDatabase sqLiteDatabase) : IMigration
{
    private readonly IConfig _config = config;

    private readonly ISqLiteDatabase _sqLiteDatabase = sqLiteDatabase;

    public void Run()
    {
        Console.WriteLine("[Migration1] Running...");
        try
        {
            using var command = _sqLiteDatabase.Connection.CreateCommand();
            // CREATE TABLE AS SELECT copies every column except UpdatesServerUrl into a new table.
            // Dropping the old table and renaming the copy is how this migration removes that
            // column.
            command.CommandText = @"CREATE TABLE ServiceConfiguration_Migration AS SELECT
                Accounts,
                DownloadDir,
                MyServer,
                UseLogger,
                WebServiceLogger,
                DownloadFolderNoDrvVehSplit,
                LisleEnabled,
                IntervalCheckCredentials,
                IntervalUpload,
                IntervalDownload,
                IntervalFastDBConnection,
                IntervalCardUpdate,
                IntervalCardInUse,
                IntervalCardIdle,
                CardWaitChangeToAvailable,
                DownloadSize,
                AutoAssign
                FROM ServiceConfiguration";
            command.ExecuteNonQuery();

            command.CommandText = "DROP TABLE ServiceConfiguration";
            command.ExecuteNonQuery();

            command.CommandText = "ALTER TABLE ServiceConfiguration_Migration RENAME TO ServiceConfiguration";
            command.ExecuteNonQuery();

            // Added after the rename so it lands on the rebuilt table; existing rows hold NULL
            // here until the UPDATE below fills it.
            command.CommandText = "ALTER TABLE ServiceConfiguration ADD COLUMN Salt TEXT";
            command.ExecuteNonQuery();

            command.CommandText = "SELECT Accounts FROM ServiceConfiguration";
            // The open reader holds the command, so it must be closed before the same command runs
            // another statement.
            using var reader = command.ExecuteReader();

            if (!reader.Read())
            {
                // With no row there are no accounts to re-encrypt; Run returns here after the
                // table changes but before user_version is set to 2.
                return;
            }

            // Decrypts with the fingerprint taken before the salt changes, then parses the JSON
            // into accounts keyed by string; a null result becomes an empty dictionary.
            var accounts = JsonConvert.DeserializeObject<ConcurrentDictionary<string, Account>>(AesOperation.DecryptString(FingerPrint.Value(_config), reader.GetString(0))) ?? [];
            reader.Close();
            reader.DisposeAsync();

            // The salt is a new GUID in its 36-character hyphenated text form.
            var salt = Guid.NewGuid().ToString();
            _config.Salt = salt;
            // Resetting here, after the salt is set and before the next FingerPrint.Value call, is
            // what makes the re-encryption below use the new salt.
            FingerPrint.ResetValue();

            // The UPDATE has no WHERE clause, so it writes every row. Parameters bind by name, so
            // the order in which they are added does not matter.
            command.CommandText = "UPDATE ServiceConfiguration SET Salt = @salt, Accounts = @accounts";
            command.Parameters.AddWithValue("@accounts", AesOperation.EncryptString(FingerPrint.Value(_config), JsonConvert.SerializeObject(accounts)));
            command.Parameters.AddWithValue("@salt", salt);
            command.ExecuteNonQuery();

            // The version is written last, after the accounts are stored under the new salt.
            command.CommandText = "PRAGMA user_version = 2";
            command.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Migration1] Run Error: {ex.Message}{ex.StackTrace}");
            // Rollback runs from whatever point Run reached.
            Rollback();
        }
        Console.WriteLine("[Migration1] Run DONE...");
    }

    /// <summary>
    /// Restores the version-1 layout. It decrypts the accounts with the current fingerprint,
    /// rebuilds the table without Salt, re-adds UpdatesServerUrl, clears the salt, and re-encrypts.
    /// With no row, it returns before changing anything.
    /// </summary>
    public void Rollback()
    {
        Console.WriteLine("[Migration1] Performing Rollback...");
        try
        {
            using var command = _sqLiteDatabase.Connection.CreateCommand();
            command.CommandText = "SELECT Accounts FROM ServiceConfiguration";
            using var reader = command.ExecuteReader();

            if (!reader.Read())
            {
                return;
            }

            // Must run while _config still holds the salt the accounts were encrypted with, which
            // is before the salt is cleared below.
            var accounts = JsonConvert.DeserializeObject<ConcurrentDictionary<string, Account>>(AesOperation.DecryptString(FingerPrint.Value(_config), reader.GetString(0))) ?? [];
            reader.Close();
            reader.DisposeAsync();

            // Copies every column except Salt. UpdatesServerUrl is absent from the source as well,
            // so it is added back afterwards.
            command.CommandText = @"CREATE TABLE ServiceConfiguration_Rollback AS SELECT
                Accounts,
                DownloadDir,
                MyServer,
                UseLogger,
                WebServiceLogger,
                DownloadFolderNoDrvVehSplit,
                LisleEnabled,
                IntervalCheckCredentials,
                IntervalUpload,
                IntervalDownload,
                IntervalFastDBConnection,
                IntervalCardUpdate,
                IntervalCardInUse,
                IntervalCardIdle,
                CardWaitChangeToAvailable,
                DownloadSize,
                AutoAssign
                FROM ServiceConfiguration";
            command.ExecuteNonQuery();

            command.CommandText = "DROP TABLE ServiceConfiguration";
            command.ExecuteNonQuery();

            command.CommandText = "ALTER TABLE ServiceConfiguration_Rollback RENAME TO ServiceConfiguration";
            command.ExecuteNonQuery();

            command.CommandText = "ALTER TABLE ServiceConfiguration ADD COLUMN UpdatesServerUrl TEXT";
            command.ExecuteNonQuery();

            command.CommandText = "UPDATE ServiceConfiguration SET UpdatesServerUrl = @url";
            command.Parameters.AddWithValue("@url", Config.UpdatesServerUrl);
            command.ExecuteNonQuery();

            // Clearing the salt and resetting the fingerprint makes the re-encryption below use a
            // fingerprint computed without a salt.
            _config.Salt = "";
            FingerPrint.ResetValue();

            command.CommandText = "UPDATE ServiceConfiguration SET Accounts = @accounts";
            command.Parameters.AddWithValue("@accounts", AesOperation.EncryptString(FingerPrint.Value(_config), JsonConvert.SerializeObject(accounts)));
            command.ExecuteNonQuery();

            // Sets the version back to 1 only after the accounts are rewritten.
            command.CommandText = "PRAGMA user_version = 1";
            command.ExecuteNonQuery();

        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Migration1] Rollback Error: {ex.Message}{ex.StackTrace}");
        }
        Console.WriteLine("[Migration1] Rollback DONE...");
    }
}
