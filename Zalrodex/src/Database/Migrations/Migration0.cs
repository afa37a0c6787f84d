using Zalrodex.Interfaces;
using Microsoft.Data.Sqlite;
using System;
using System.IO;

namespace Zalrodex.Database.Migrations;

public class Migration0(IConfig config, ISqLiteDatabase sqLiteDatabase) : IMigration
{
    private readonly IConfig _config = config;
    private readonly ISqLiteDatabase _sqLiteDatabase = sqLiteDatabase;

    /// <summary>
    /// Catches every exception itself, so callers learn of a failure only through
    /// Program.ReturnValue and the console output.
    /// </summary>
    public void Run()
    {
        Console.WriteLine("[Migration0] Running...");
        try
        {
            Console.WriteLine("[Migration0] Creating ServiceConfiguration Table...");
            // CREATE TABLE has no IF NOT EXISTS, so it throws when ServiceConfiguration already
            // exists; the catch block then runs Rollback, which drops that table.
            using (var createTableCmd = new SqliteCommand(@"
                    CREATE TABLE ServiceConfiguration (
                        Accounts TEXT,
                        UpdatesServerUrl VARCHAR(200),
                        DownloadDir VARCHAR(4096),
                        MyServer VARCHAR(200),
                        UseLogger BOOLEAN,
                        AutoAssign BOOLEAN,
                        WebServiceLogger BOOLEAN,
                        DownloadFolderNoDrvVehSplit BOOLEAN,
                        LisleEnabled BOOLEAN,
                        IntervalCheckCredentials INT,
                        IntervalUpload INT,
                        IntervalDownload INT,
                        IntervalFastDBConnection INT,
                        IntervalCardUpdate INT,
                        IntervalCardInUse INT,
                        IntervalCardIdle INT,
                        CardWaitChangeToAvailable INT,
                        DownloadSize INT
                    )", _sqLiteDatabase.Connection))
            {
                createTableCmd.ExecuteNonQuery();
            }

            // On Windows the root is the root of the drive that holds the system folder, for
            // example C:\ when that folder is C:\Windows\System32; on other systems it is a fixed
            // directory.
            var path = Program.IsWindows()
                ? Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System))
                : "/usr/share/tachograph-rcs";

            // The columns are named explicitly, so their order here need not match the order in
            // CREATE TABLE; all 18 columns get a value.
            using var insertCmd = new SqliteCommand(@"INSERT INTO ServiceConfiguration (
                        Accounts,
                        UpdatesServerUrl,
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
                        AutoAssign)
                            VALUES (
                        @Accounts,
                        @UpdatesServerUrl,
                        @DownloadDir,
                        @MyServer,
                        @UseLogger,
                        @WebServiceLogger,
                        @DownloadFolderNoDrvVehSplit,
                        @LisleEnabled,
                        @IntervalCheckCredentials,
                        @IntervalUpload,
                        @IntervalDownload,
                        @IntervalFastDBConnection,
                        @IntervalCardUpdate,
                        @IntervalCardInUse,
                        @IntervalCardIdle,
                        @CardWaitChangeToAvailable,
                        @DownloadSize,
                        @AutoAssign)", _sqLiteDatabase.Connection);

            // Accounts starts as an empty string; Migration1 later reads this column back as
            // AES-encrypted JSON.
            insertCmd.Parameters.AddWithValue("@Accounts", "");
            insertCmd.Parameters.AddWithValue("@UpdatesServerUrl", Config.UpdatesServerUrl);
            // Gives C:\DTCO_Files in the Windows example and /usr/share/tachograph-rcs/DTCO_Files
            // elsewhere.
            insertCmd.Parameters.AddWithValue("@DownloadDir", $"{Path.Combine(path, "DTCO_Files")}");
            insertCmd.Parameters.AddWithValue("@MyServer", "my.geotab.com");
            insertCmd.Parameters.AddWithValue("@UseLogger", true);
            insertCmd.Parameters.AddWithValue("@WebServiceLogger", false);
            insertCmd.Parameters.AddWithValue("@DownloadFolderNoDrvVehSplit", false);
            insertCmd.Parameters.AddWithValue("@LisleEnabled", true);
            // The interval and size defaults are stored as plain integers; their units are fixed
            // by the code that reads them.
            insertCmd.Parameters.AddWithValue("@IntervalCheckCredentials", 300);
            insertCmd.Parameters.AddWithValue("@IntervalUpload", 10);
            insertCmd.Parameters.AddWithValue("@IntervalDownload", 60);
            insertCmd.Parameters.AddWithValue("@IntervalFastDBConnection", 30);
            insertCmd.Parameters.AddWithValue("@IntervalCardUpdate", 60);
            insertCmd.Parameters.AddWithValue("@IntervalCardInUse", 5);
            insertCmd.Parameters.AddWithValue("@IntervalCardIdle", 60);
            insertCmd.Parameters.AddWithValue("@CardWaitChangeToAvailable", 90);
            insertCmd.Parameters.AddWithValue("@DownloadSize", 200);
            insertCmd.Parameters.AddWithValue("@AutoAssign", true);

            insertCmd.ExecuteNonQuery();

            // The version is written last, so it is recorded only after both the table and its row
            // exist.
            using var versionCmd = new SqliteCommand("PRAGMA user_version = 1", _sqLiteDatabase.Connection);
            versionCmd.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Migration0] ERROR: {ex.Message} {ex.StackTrace}");
            // Rollback runs no matter which step failed, including a failure of CREATE TABLE
            // itself.
            Rollback();
            // Sets the process return value to 2 to mark the failed migration.
            Program.ReturnValue = 2;
        }
        // Printed on both success and failure.
        Console.WriteLine("[Migration0] DONE...");
    }

    /// <summary>
    /// Drops ServiceConfiguration together with its data; any error, such as the table not
    /// existing, is only written to the console and not rethrown.
    /// </summary>
    public void Rollback()
    {
        Console.WriteLine("[Migration0] Performing Rollback...");
        Console.WriteLine("[Migration0] DROP ServiceConfiguration Table...");
        try
        {
            using var dropTableCommand = new SqliteCommand("DROP TABLE ServiceConfiguration;", _sqLiteDatabase.Connection);
            dropTableCommand.ExecuteNonQuery();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[Migration0] CRITICAL ERROR on Rollback... {ex.Message} {ex.StackTrace}");
        }
    }
}
