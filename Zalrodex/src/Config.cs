/*
 * Holds the service's settings and accounts, starting from the property defaults here.
 * InitConfigAccounts replaces those defaults with the stored row, then loads the accounts under a
 * freshly computed fingerprint and derives the id sent to the fleet server. Every account change
 * that succeeds ends in PushAccountsToDatabase, which writes the settings and the whole account
 * set in one call. ToJSON and FromNewConfig exchange settings with the UI, and Export and Import
 * move them through an AES-encrypted JSON text. The lock objects are handed to other components,
 * and nothing here locks them.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using Newtonsoft.Json;
using Zalrodex.Encryption;
using Zalrodex.Interfaces;
using Zalrodex.Models;
using Zalrodex.Readers;
using Zalrodex.Util;

namespace Zalrodex;

/// <summary>
/// The shared settings and accounts. Defaults are Migration0's; InitConfigAccounts loads the
/// stored ones, and every account change is written back whole through PushAccountsToDatabase.
/// </summary>
public class Config(ISqLiteDatabase sqLiteDatabase) : IConfig
{
    private readonly ISqLiteDatabase _sqLiteDatabase = sqLiteDatabase;
    /// <summary>
    /// Serialises PushAccountsToDatabase only; the concurrent dictionaries themselves are changed
    /// without it.
    /// </summary>
    private readonly object _pushLock = new();
    /// <summary>
    /// Null until InitConfigAccounts runs, so ToJSON sends a null DtcoId before that.
    /// </summary>
    private string? _dtcoId;

    // Internal, so ConfigReflectionConverter (public members only) neither exports nor imports them.
    internal static bool IsReadersServiceUp { get; set; }

    /// <summary>
    /// Where the Windows update check fetches updates.json; Migration2 stores it in the
    /// UpdatesServerUrl column, which Migration0 and the Migration1 rollback fill with this value.
    /// </summary>
    internal static string UpdatesServerUrl { get; } = "https://drive.google.com/uc?id=YOUR_FILE_ID&export=download";

    /// <summary>
    /// Set only from the stored row in InitConfigAccounts. CopySettings never touches it, so an
    /// export carries the empty default and an import keeps the current value.
    /// </summary>
    public string Salt { get; set; } = "";
    public bool AutoAssign { get; set; } = true;

    /// <summary>
    /// On Windows this is the system drive's root plus the folder name: a System folder of
    /// C:\Windows\system32 gives C:\DTCO_Files.
    /// </summary>
    public string DownloadDir { get; set; } = Path.Combine(Program.IsWindows()
        ? Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.System))!
        : "/usr/share/tachograph-rcs", "DTCO_Files");

    /// <summary>
    /// In megabytes: the download refuses to start below 200 * 1024 * 1024 = 209,715,200 free
    /// bytes.
    /// </summary>
    public int DownloadSize { get; set; } = 200;
    public string MyServer { get; set; } = "my.geotab.com";
    /// <summary>
    /// When true, every downloaded file goes to one "downloads" subfolder instead of driver and
    /// vehicle subfolders.
    /// </summary>
    public bool DownloadFolderNoDrvVehSplit { get; set; }
    /// <summary>
    /// Keys are new Guid strings from AddUserFromAccountForm, and each Account's Databases are
    /// keyed by database name. InitConfigAccounts and Import replace the whole dictionary.
    /// </summary>
    public ConcurrentDictionary<string, Account> Accounts { get; set; } = new();
    /// <summary>
    /// Not copied by CopySettings, so readers are neither exported nor imported.
    /// </summary>
    public SortedDictionary<string, Reader> Readers { get; set; } = new();

    /// <summary>
    /// Sent as meta with each message to the fleet server; set by InitConfigAccounts.
    /// </summary>
    public object StateInformation { get; private set; }

    /// <summary>
    /// One queue per database name, created on that database's first message by EnqueueMessage.
    /// </summary>
    public ConcurrentDictionary<string, ConcurrentQueue<object>> OutgoingMessageDic { get; set; } = new();
    public object ReadersLock { get; set; } = new();

    // Seconds, as the readers multiply them by 1000 for their waits.
    public int IntervalCardUpdate { get; set; } = 60;
    public int IntervalCardInUse { get; set; } = 5;
    public int IntervalCardIdle { get; set; } = 60;
    public int CardWaitChangeToAvailable { get; set; } = 90;
    public int IntervalFastDBConnection { get; set; } = 30;
    public int IntervalUpload { get; set; } = 10;
    public int IntervalDownload { get; set; } = 60;
    public int IntervalCheckCredentials { get; set; } = 300;
    public bool LisleEnabled { get; set; } = true;
    public object RemoveDatabaseLock { get; set; } = new();

    /// <summary>
    /// Seconds: DatabaseConnection adds it to a Parser.time() stamp and compares with Parser.time().
    /// </summary>
    public int CardActivityThreshold { get; set; } = 60;

    public object GetTachoSettingsLock { get; set; } = new();
    public object GetUserLock { get; set; } = new();

    /// <summary>
    /// Stands for a stored password in what GetStatus sends; EditUser keeps the stored one when
    /// it gets this back.
    /// </summary>
    public string PASSSTR { get; set; } = "********";

    public object MulticallDevicesLock { get; set; } = new();
    public object MulticallDriversLock { get; set; } = new();
    public object GetVersionLock { get; set; } = new();
    public object DownloadsLock { get; set; } = new();
    public object UploadsLock { get; set; } = new();
    public object GetSecurityGroupLock { get; set; } = new();
    public bool UseLogger { get; set; } = true;
    public bool WebServiceLogger { get; set; }

    /// <summary>
    /// Must run before ToJSON or Export, because StateInformation and the id are only set here.
    /// </summary>
    public void InitConfigAccounts()
    {
        // With no stored row, the defaults above stay in place.
        var stored = _sqLiteDatabase.GetDatabaseServiceConfigurations();
        if (stored != null)
        {
            Salt = stored.Salt;
            DownloadDir = stored.DownloadDir;
            MyServer = stored.MyServer;
            UseLogger = stored.UseLogger;
            WebServiceLogger = stored.WebServiceLogger;
            DownloadFolderNoDrvVehSplit = stored.DownloadFolderNoDrvVehSplit;
            LisleEnabled = stored.LisleEnabled;
            IntervalCheckCredentials = stored.IntervalCheckCredentials;
            IntervalUpload = stored.IntervalUpload;
            IntervalDownload = stored.IntervalDownload;
            IntervalFastDBConnection = stored.IntervalFastDBConnection;
            IntervalCardUpdate = stored.IntervalCardUpdate;
            IntervalCardInUse = stored.IntervalCardInUse;
            IntervalCardIdle = stored.IntervalCardIdle;
            CardWaitChangeToAvailable = stored.CardWaitChangeToAvailable;
            DownloadSize = stored.DownloadSize;
            AutoAssign = stored.AutoAssign;
        }

        // The cached fingerprint may have been derived with another salt.
        FingerPrint.ResetValue();
        // Computed only after the stored Salt has been applied, so the accounts are looked up with
        // this installation's value.
        var fingerPrint = FingerPrint.Value(this);
        var accounts = _sqLiteDatabase.GetServiceConfigurationsAccounts(fingerPrint);
        // A failed read keeps whatever dictionary was there, which is the empty default on first
        // start.
        if (accounts != null)
            Accounts = accounts;
        else
            Console.WriteLine("[Config] InitConfigAccounts: stored accounts could not be read");

        // The id is derived from the fingerprint rather than being it, as the fingerprint is the
        // accounts' key.
        _dtcoId = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(fingerPrint)))[..16];
        // The id above is the first 16 of the 64 upper-case hex characters of the SHA-256, that
        // is, its first 8 bytes. serviceVersion is null when the assembly has no file-version
        // attribute.
        StateInformation = new
        {
            dtcoId = _dtcoId,
            serviceVersion = typeof(Config).Assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version
        };
        Console.WriteLine($"[Config] InitConfigAccounts: {Accounts.Count} accounts loaded");
    }

    public void EnqueueMessage(object message, string databaseName)
    {
        // Concurrent callers for a new name still end up sharing the single queue the dictionary
        // keeps.
        OutgoingMessageDic.GetOrAdd(databaseName, _ => new ConcurrentQueue<object>()).Enqueue(message);
    }

    /// <summary>
    /// Sends the whole account set with the settings on every change, not just the changed entry.
    /// Salt and CardActivityThreshold are not among the values passed.
    /// </summary>
    public void PushAccountsToDatabase()
    {
        // One writer at a time, so an older snapshot never lands after a newer one.
        lock (_pushLock)
        {
            _sqLiteDatabase.PushNewServiceConfiguration(FingerPrint.Value(this), Accounts, DownloadDir, MyServer,
                UseLogger, WebServiceLogger, DownloadFolderNoDrvVehSplit, LisleEnabled, IntervalCheckCredentials,
                IntervalUpload, IntervalDownload, IntervalFastDBConnection, IntervalCardUpdate, IntervalCardInUse,
                IntervalCardIdle, CardWaitChangeToAvailable, DownloadSize, AutoAssign);
        }
    }

    public void SetWebServiceLogger(bool newValue)
    {
        // Only in memory; the value is stored at the next PushAccountsToDatabase.
        WebServiceLogger = newValue;
    }

    public void SetUseLogger(bool newValue)
    {
        UseLogger = newValue;
    }

    /// <summary>
    /// "update" replaces the Account (databaseKey null) or that Database only while it still equals
    /// reference; "add" adds newValue as databaseKey; "remove" removes databaseKey.
    /// </summary>
    public void TryAccountsOperation(string operation, string accountKey, object? newValue = null,
        string? databaseKey = null, object? reference = null)
    {
        // An unknown operation string matches no case, so it is logged as not applied.
        var applied = false;
        switch (operation)
        {
            // TryUpdate replaces the value only if the current one equals reference, so a change
            // made meanwhile by another caller is not overwritten.
            case "update" when databaseKey == null:
                applied = newValue is Account account && reference is Account oldAccount &&
                          Accounts.TryUpdate(accountKey, account, oldAccount);
                break;
            // Fails without change when the account is missing or newValue or reference is not a
            // Database.
            case "update":
                applied = Accounts.TryGetValue(accountKey, out var updated) && newValue is Models.Database database &&
                          reference is Models.Database oldDatabase &&
                          updated.Databases.TryUpdate(databaseKey, database, oldDatabase);
                break;
            // TryAdd never overwrites: an existing databaseKey makes this not applied.
            case "add":
                applied = databaseKey != null && Accounts.TryGetValue(accountKey, out var added) &&
                          newValue is Models.Database newDatabase && added.Databases.TryAdd(databaseKey, newDatabase);
                break;
            case "remove":
                applied = databaseKey != null && Accounts.TryGetValue(accountKey, out var removed) &&
                          removed.Databases.TryRemove(databaseKey, out _);
                break;
        }

        // Nothing is written when nothing changed.
        if (applied)
            PushAccountsToDatabase();
        else
            Console.WriteLine($"[Config] TryAccountsOperation {operation} {accountKey} {databaseKey}: not applied");
    }

    /// <summary>
    /// Fills each database's Status and Error from its live connection, and databases without a
    /// connection keep their own values. The password is masked with PASSSTR.
    /// </summary>
    public ConfigResponse ToJSON(IDatabaseConnectionManager dcm)
    {
        var accounts = new Dictionary<string, Account>();
        foreach (var pair in Accounts)
        {
            var account = pair.Value;
            var databases = new ConcurrentDictionary<string, Models.Database>();
            foreach (var db in account.Databases)
            {
                var database = db.Value;
                // Connections are keyed by DatabaseConnectionId(account, database), so the lookup
                // must use that same id.
                if (dcm.DatabasesConnections.TryGetValue(dcm.DatabaseConnectionId(account, database), out var connection))
                {
                    database.Status = connection.CurrentDatabase.Status;
                    database.Error = connection.CurrentDatabase.Error;
                }

                databases[db.Key] = database;
            }

            account.Databases = databases;
            account.Password = PASSSTR;
            accounts[pair.Key] = account;
        }

        // UseUILogger carries WebServiceLogger. UseLogger and the intervals are not sent.
        return new ConfigResponse
        {
            Accounts = accounts,
            DownloadDir = DownloadDir,
            AutoAssign = AutoAssign,
            DownloadFolderNoDrvVehSplit = DownloadFolderNoDrvVehSplit,
            DownloadSize = DownloadSize,
            MyServer = MyServer,
            UseUILogger = WebServiceLogger,
            DtcoId = _dtcoId
        };
    }

    /// <summary>
    /// Takes only the settings the UI edits and ignores response.Accounts. Nothing is stored until
    /// the next PushAccountsToDatabase.
    /// </summary>
    public void FromNewConfig(ConfigResponse response)
    {
        DownloadDir = response.DownloadDir;
        AutoAssign = response.AutoAssign;
        DownloadFolderNoDrvVehSplit = response.DownloadFolderNoDrvVehSplit;
        DownloadSize = response.DownloadSize;
        MyServer = response.MyServer;
        WebServiceLogger = response.UseUILogger;
    }

    /// <summary>
    /// Returns false when fetching partner databases fails or the new key already exists. Otherwise
    /// the account is added and everything is pushed.
    /// </summary>
    public bool AddUserFromAccountForm(AccountForm accountForm)
    {
        var account = new Account
        {
            Username = accountForm.Username,
            Password = accountForm.Password,
            Databases = new ConcurrentDictionary<string, Models.Database>(),
            IsPartner = accountForm.IsPartner
        };

        if (account.IsPartner)
        {
            if (!AccountHelper.GetDatabasesFromPartner(account, out var partnerDatabases))
            {
                Console.WriteLine("[Config] AddUserFromAccountForm: fetching partner databases failed");
                return false;
            }

            account.Databases = partnerDatabases;
        }
        else
        {
            // Same names and defaults as EditUser gives new databases.
            foreach (var name in string.Join(',', accountForm.Databases).ToLower().Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                // For form entries ["Fleet&amp;One,abc", "", "ABC"], joining gives
                // "Fleet&amp;One,abc,,ABC"; lower-casing and splitting without empties gives
                // "fleet&amp;one", "abc", "abc". Decoding makes the key "fleet&one", and the
                // repeated "abc" lands on the same key, so two databases result.
                account.Databases[HttpUtility.HtmlDecode(name)] = new Models.Database
                {
                    Name = HttpUtility.HtmlDecode(name),
                    Status = DATABASE_STATUS.connecting,
                    SessionId = "",
                    DownloadFiles = false,
                    DownloadFilesSince = DateTime.ParseExact("1989/01/01", "yyyy/MM/dd",
                        System.Globalization.CultureInfo.InvariantCulture),
                    DtcoCompanySettings = new DtcoCompanySettings
                    {
                        TachographFileFormat = (double)TACHO_FILE_FORMAT.TGD
                    }
                };
            }
        }

        // A fresh Guid gives each account its key, so the same username can be added twice as
        // separate accounts.
        if (!Accounts.TryAdd(Guid.NewGuid().ToString(), account))
            return false;
        PushAccountsToDatabase();
        return true;
    }

    /// <summary>
    /// Removes each name from every account, and names must match the keys exactly. It is true if
    /// any removal happened, and an empty array gives false with no write.
    /// </summary>
    public bool DeleteDatabasesFromArray(string[] databases)
    {
        var changed = false;
        foreach (var account in Accounts.Values)
            foreach (var database in databases)
                changed |= account.Databases.TryRemove(database, out _);

        if (changed)
            PushAccountsToDatabase();
        return changed;
    }

    public bool DeleteUserFromUserId(string userKey)
    {
        if (!Accounts.TryRemove(userKey, out _))
            return false;
        PushAccountsToDatabase();
        return true;
    }

    /// <summary>
    /// Exports a copy holding only the stored settings and the accounts, so the live readers,
    /// queues and locks stay out of the file.
    /// </summary>
    public string Export(string password)
    {
        // The copy is only serialised, so it is built without a database; its locks, queues and
        // readers are fresh and empty.
        var copy = new Config(null!);
        CopySettings(this, copy);
        // The password is hashed into the AES key, and the random nonce makes each export's text
        // differ even for the same settings.
        return AesOperation.EncryptString(password,
            JsonConvert.SerializeObject(copy, new ConfigReflectionConverter()));
    }

    /// <summary>
    /// Reads into a separate Config first, so a failure changes nothing here; Salt stays this
    /// installation's, as the stored accounts are keyed with it.
    /// </summary>
    public bool Import(string password, string cipherConfig)
    {
        try
        {
            // A wrong password fails the tag check and throws, which leads to false below. An
            // empty cipherConfig decrypts to "", which deserialises to null and also gives false.
            var imported = JsonConvert.DeserializeObject<Config>(AesOperation.DecryptString(password, cipherConfig),
                new ConfigReflectionConverter());
            if (imported?.Accounts == null)
                return false;
            // This instance takes the imported Accounts dictionary itself, not a copy of it.
            CopySettings(imported, this);
            // Written at once, so the imported accounts and settings take effect on the next
            // InitConfigAccounts as well.
            PushAccountsToDatabase();
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine("[Config] Import failed: " + e.Message);
            return false;
        }
    }

    /// <summary>
    /// Copies the same settings InitConfigAccounts reads, except Salt. Readers, queues, locks,
    /// CardActivityThreshold and PASSSTR are left alone.
    /// </summary>
    private static void CopySettings(Config from, Config to)
    {
        // Assigned by reference, so after this call both Config objects share one dictionary.
        to.Accounts = from.Accounts;
        to.DownloadDir = from.DownloadDir;
        to.MyServer = from.MyServer;
        to.UseLogger = from.UseLogger;
        to.WebServiceLogger = from.WebServiceLogger;
        to.DownloadFolderNoDrvVehSplit = from.DownloadFolderNoDrvVehSplit;
        to.LisleEnabled = from.LisleEnabled;
        to.IntervalCheckCredentials = from.IntervalCheckCredentials;
        to.IntervalUpload = from.IntervalUpload;
        to.IntervalDownload = from.IntervalDownload;
        to.IntervalFastDBConnection = from.IntervalFastDBConnection;
        to.IntervalCardUpdate = from.IntervalCardUpdate;
        to.IntervalCardInUse = from.IntervalCardInUse;
        to.IntervalCardIdle = from.IntervalCardIdle;
        to.CardWaitChangeToAvailable = from.CardWaitChangeToAvailable;
        to.DownloadSize = from.DownloadSize;
        to.AutoAssign = from.AutoAssign;
    }
}
