/*
 * Stores the service's settings in the ServiceConfiguration table of config.db, in a per-platform
 * directory created at construction. One SqliteConnection is opened lazily and reused by every
 * call, and it is reopened when found closed or broken. Writers are UPDATE statements without a
 * WHERE clause, so they change every row and do nothing when the table is empty; readers take the
 * first row only. Accounts are kept as JSON encrypted with a fingerprint value. Every method logs
 * and swallows its exceptions, returning 0 or null where it has a result.
 */
using Zalrodex.Encryption;
using Zalrodex.Interfaces;
using Zalrodex.Models;
using Microsoft.Data.Sqlite;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Data;
using System.Text;

namespace Zalrodex.Database;

public sealed class SqLiteDatabase : ISqLiteDatabase
{
    private const string ServiceConfigTableName = "ServiceConfiguration";
    private SqliteConnection? _connection;

    /// <summary>
    /// Each access checks the state and reopens the same connection object when it is Closed or
    /// Broken, so callers can use the returned connection directly.
    /// </summary>
    public SqliteConnection Connection
    {
        get
        {
            _connection ??= new SqliteConnection("Data Source= " + Path.Combine(_directory, "config.db") + ";");
            if (_connection.State == ConnectionState.Closed || _connection.State == ConnectionState.Broken)
                _connection.Open();
            return _connection;
        }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this path is already set when the
    /// constructor creates the directory.
    /// </summary>
    private readonly string _directory = Program.IsWindows()
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "rcs")
        : Path.Combine("/etc", "tachograph-rcs");

    public SqLiteDatabase()
    {
        try
        {
            // Returns without error when the directory already exists. On failure the object is
            // still built and ReturnValue is set to 2.
            Directory.CreateDirectory(_directory);
        }
        catch (Exception e)
        {
            Console.WriteLine("[SqLiteDatabase] Unable to create sqlite database directory: " + e.Message + " " +
                              e.StackTrace);
            Program.ReturnValue = 2;
        }
    }

    ~SqLiteDatabase()
    {
        // Closes the shared connection when the object is collected; no other member here closes
        // it.
        _connection?.Close();
    }

    public int GetUserVersion()
    {
        // Any failure, or a NULL result, leaves 0 here, which
        // DatabaseVersionChecker.CheckAndRunMigrations treats as an empty schema, so it runs every
        // migration.
        int userVersion = 0;
        try
        {
            // Check the user_version (schema version)
            using (var checkVersionCmd = new SqliteCommand("PRAGMA user_version", Connection))
            {
                var result = checkVersionCmd.ExecuteScalar();
                if (result != null && result != DBNull.Value)
                {
                    userVersion = Convert.ToInt32(result);
                    Console.WriteLine($"[DatabaseRepository] Current schema version: {userVersion}");
                }
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("[Database] Error on CheckVersion" + e.Message + e.StackTrace);
        }

        return userVersion;
    }

    public void UpdateAccounts(string accounts)
    {
        try
        {
            // Stores the string exactly as given, with no encryption.
            // GetServiceConfigurationsAccounts decrypts this column, so callers must pass text
            // already encrypted with the same fingerprint value.
            using var cmd = new SqliteCommand("UPDATE ServiceConfiguration SET Accounts = @accounts", Connection);
            cmd.Parameters.AddWithValue("@accounts", accounts);
            cmd.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            Console.WriteLine("[Database] ERROR on UpdateAccounts" + e.Message + e.StackTrace);
        }
    }

    public void UpdateServiceConfiguration(string downloadDir, bool downloadFolderNoDrvVehSplit, int downloadSize,
        bool autoAssign, string myServer, bool webServiceLogger)
    {
        try
        {
            // Only these six columns change; the others, Accounts included, keep their stored
            // values.
            using var cmd = new SqliteCommand("UPDATE ServiceConfiguration SET DownloadDir = @DownloadDir, " +
                                              "DownloadFolderNoDrvVehSplit = @DownloadFolderNoDrvVehSplit, " +
                                              "DownloadSize = @DownloadSize, " +
                                              "AutoAssign = @AutoAssign, " +
                                              "MyServer = @MyServer, " +
                                              "WebServiceLogger = @WebServiceLogger",
                Connection);
            cmd.Parameters.AddWithValue("@DownloadDir", downloadDir);
            cmd.Parameters.AddWithValue("@DownloadFolderNoDrvVehSplit", downloadFolderNoDrvVehSplit);
            cmd.Parameters.AddWithValue("@DownloadSize", downloadSize);
            cmd.Parameters.AddWithValue("@AutoAssign", autoAssign);
            cmd.Parameters.AddWithValue("@MyServer", myServer);
            cmd.Parameters.AddWithValue("@WebServiceLogger", webServiceLogger);
            cmd.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            Console.WriteLine("[Database] ERROR on UpdateServiceConfiguration" + e.Message + e.StackTrace);
        }
    }

    public void PushNewServiceConfiguration(string fingerPrintValue, ConcurrentDictionary<string, Account> accounts,
        string downloadDir, string myServer,
        bool useLogger, bool webServiceLogger, bool downloadFolderNoDrvVehSplit, bool lisleEnabled,
        int intervalCheckCredentials, int intervalUpload, int intervalDownload, int intervalFastDbConnection,
        int intervalCardUpdate,
        int intervalCardInUse, int intervalCardIdle, int cardWaitChangeToAvailable, int downloadSize,
        bool autoAssign)
    {
        try
        {
            // Writes every column that GetDatabaseServiceConfigurations reads except Salt, which
            // no method in this class writes.
            using var cmd = new SqliteCommand("UPDATE ServiceConfiguration SET Accounts = @Accounts,\r\n" +
                                              "                        DownloadDir = @DownloadDir,\r\n" +
                                              "                        MyServer = @MyServer,\r\n" +
                                              "                        UseLogger = @UseLogger,\r\n" +
                                              "                        WebServiceLogger = @WebServiceLogger,\r\n" +
                                              "                        DownloadFolderNoDrvVehSplit = @DownloadFolderNoDrvVehSplit,\r\n" +
                                              "                        LisleEnabled = @LisleEnabled,\r\n" +
                                              "                        IntervalCheckCredentials = @IntervalCheckCredentials,\r\n" +
                                              "                        IntervalUpload = @IntervalUpload,\r\n" +
                                              "                        IntervalDownload = @IntervalDownload,\r\n" +
                                              "                        IntervalFastDBConnection = @IntervalFastDBConnection,\r\n" +
                                              "                        IntervalCardUpdate = @IntervalCardUpdate,\r\n" +
                                              "                        IntervalCardInUse = @IntervalCardInUse,\r\n" +
                                              "                        IntervalCardIdle = @IntervalCardIdle,\r\n" +
                                              "                        CardWaitChangeToAvailable = @CardWaitChangeToAvailable,\r\n" +
                                              "                        DownloadSize = @DownloadSize,\r\n" +
                                              "                        AutoAssign = @AutoAssign",
                Connection);
            // The dictionary is serialized to JSON and then encrypted with fingerPrintValue, the
            // key GetServiceConfigurationsAccounts must be given to read it back.
            cmd.Parameters.AddWithValue("@Accounts",
                AesOperation.EncryptString(fingerPrintValue, JsonConvert.SerializeObject(accounts)));
            cmd.Parameters.AddWithValue("@DownloadDir", downloadDir);
            cmd.Parameters.AddWithValue("@MyServer", myServer);
            cmd.Parameters.AddWithValue("@UseLogger", useLogger);
            cmd.Parameters.AddWithValue("@WebServiceLogger", webServiceLogger);
            cmd.Parameters.AddWithValue("@DownloadFolderNoDrvVehSplit", downloadFolderNoDrvVehSplit);
            cmd.Parameters.AddWithValue("@LisleEnabled", lisleEnabled);
            cmd.Parameters.AddWithValue("@IntervalCheckCredentials", intervalCheckCredentials);
            cmd.Parameters.AddWithValue("@IntervalUpload", intervalUpload);
            cmd.Parameters.AddWithValue("@IntervalDownload", intervalDownload);
            cmd.Parameters.AddWithValue("@IntervalFastDBConnection", intervalFastDbConnection);
            cmd.Parameters.AddWithValue("@IntervalCardUpdate", intervalCardUpdate);
            cmd.Parameters.AddWithValue("@IntervalCardInUse", intervalCardInUse);
            cmd.Parameters.AddWithValue("@IntervalCardIdle", intervalCardIdle);
            cmd.Parameters.AddWithValue("@CardWaitChangeToAvailable", cardWaitChangeToAvailable);
            cmd.Parameters.AddWithValue("@DownloadSize", downloadSize);
            cmd.Parameters.AddWithValue("@AutoAssign", autoAssign);
            cmd.ExecuteNonQuery();
        }
        catch (Exception e)
        {
            Console.WriteLine("[Database] ERROR on PushNewServiceConfiguration" + e.Message + e.StackTrace);
        }
    }

    public ConfigDTO? GetDatabaseServiceConfigurations()
    {
        try
        {
            // The reader below fetches columns by their position in this list, so the list and the
            // ordinals must stay in step: DownloadDir is 0 and Salt is 16.
            using var cmd = new SqliteCommand("SELECT \r\n                DownloadDir,\r\n                MyServer,\r\n                UseLogger,\r\n                WebServiceLogger,\r\n                DownloadFolderNoDrvVehSplit,\r\n                LisleEnabled,\r\n                IntervalCheckCredentials,\r\n                IntervalUpload,\r\n                IntervalDownload,\r\n                IntervalFastDBConnection,\r\n                IntervalCardUpdate,\r\n                IntervalCardInUse,\r\n                IntervalCardIdle,\r\n                CardWaitChangeToAvailable,\r\n                DownloadSize,\r\n                AutoAssign, \r\n                Salt FROM ServiceConfiguration",
                Connection);
            using var reader = cmd.ExecuteReader();
            // Only the first row is read; with no row, the method falls through to return null.
            if (reader.Read())
            {
                return new ConfigDTO
                {
                    Salt = reader.IsDBNull(16) ? "" : reader.GetString(16),
                    DownloadDir = reader.GetString(0),
                    MyServer = reader.GetString(1),
                    UseLogger = reader.GetBoolean(2),
                    WebServiceLogger = reader.GetBoolean(3),
                    DownloadFolderNoDrvVehSplit = reader.GetBoolean(4),
                    LisleEnabled = reader.GetBoolean(5),
                    IntervalCheckCredentials = reader.GetInt32(6),
                    IntervalUpload = reader.GetInt32(7),
                    IntervalDownload = reader.GetInt32(8),
                    IntervalFastDBConnection = reader.GetInt32(9),
                    IntervalCardUpdate = reader.GetInt32(10),
                    IntervalCardInUse = reader.GetInt32(11),
                    IntervalCardIdle = reader.GetInt32(12),
                    CardWaitChangeToAvailable = reader.GetInt32(13),
                    DownloadSize = reader.GetInt32(14),
                    AutoAssign = reader.GetBoolean(15)
                };
            }
        }
        catch (Exception e)
        {
            Console.WriteLine("[Database] ERROR on FetchServiceConfiguration " + e.Message + " " + e.StackTrace);
        }

        return null;
    }

    public ConcurrentDictionary<string, Account>? GetServiceConfigurationsAccounts(string fingerPrintValue)
    {
        try
        {
            using var readCmd =
                new SqliteCommand("SELECT Accounts FROM ServiceConfiguration", Connection);
            using var reader = readCmd.ExecuteReader();
            // No row gives null. A NULL column is passed to decryption as an empty string.
            if (!reader.Read()) return null;
            var plainTextEncrypted = reader.IsDBNull(0) ? "" : reader.GetString(0);
            var decryptedPlainText = AesOperation.DecryptString(fingerPrintValue, plainTextEncrypted);
            // A stored JSON null gives an empty dictionary. A null return therefore means no row
            // or a failure, while an empty dictionary means no accounts are stored.
            return JsonConvert.DeserializeObject<ConcurrentDictionary<string, Account>>(decryptedPlainText) ?? new ConcurrentDictionary<string, Account>();
        }
        catch (Exception e)
        {
            Console.WriteLine("[Database] ERROR on GetAccounts " + e.Message + " " + e.StackTrace);
        }

        return null;
    }
}
