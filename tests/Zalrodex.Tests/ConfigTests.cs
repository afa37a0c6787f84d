/*
 * Tests how Config keeps accounts and settings in the SQLite file config.db, and supplies the
 * helpers the other test classes use to get a migrated database, simulate a restart and remove the
 * file. A typical test starts from FreshDatabase, changes something through Config, then reads it
 * back through Restarted, which sees only what reached the file. Cleanup must end each test
 * because all classes share one fixed path. Two tests cover AesOperation directly and show that an
 * unused SqLiteDatabase does not create the file.
 */
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Xunit;
using Zalrodex.Database;
using Zalrodex.Encryption;
using Zalrodex.Models;
using Zalrodex.Util;

namespace Zalrodex.Tests;

public class ConfigTests
{
    /// <summary>
    /// Fixed path shared by every test in the assembly; a test that leaves it behind hands its
    /// accounts to the next one.
    /// </summary>
    internal const string ConfigDb = "/etc/tachograph-rcs/config.db";

    /// <summary>
    /// A new config.db brought to version 3 and a Config loaded from it, as the service starts.
    /// </summary>
    internal static (Config, SqLiteDatabase) FreshDatabase()
    {
        // The order matters: accounts are read only after the checker has run the migrations on
        // the new file.
        var sqlite = EmptyDatabase();
        var config = new Config(sqlite);
        new DatabaseVersionChecker(config).CheckAndRunMigrations(config, sqlite);
        config.InitConfigAccounts();
        return (config, sqlite);
    }

    internal static SqLiteDatabase EmptyDatabase()
    {
        // Clearing the pools first means no pooled connection still points at the old file when it
        // is deleted.
        SqliteConnection.ClearAllPools();
        var sqlite = new SqLiteDatabase(); // creates the folder; connects on first use
        File.Delete(ConfigDb);
        FingerPrint.ResetValue();
        return sqlite;
    }

    /// <summary>
    /// What a restart of the service sees: a new connection and a new Config.
    /// </summary>
    internal static Config Restarted()
    {
        var config = new Config(new SqLiteDatabase());
        config.InitConfigAccounts();
        return config;
    }

    /// <summary>
    /// Leaves no config.db behind, so no later start of the service finds the test accounts.
    /// </summary>
    internal static void Cleanup(SqLiteDatabase sqlite)
    {
        sqlite.Connection.Close();
        SqliteConnection.ClearAllPools();
        File.Delete(ConfigDb);
    }

    internal static string StoredAccounts(SqLiteDatabase sqlite) =>
        (string)new SqliteCommand("SELECT Accounts FROM ServiceConfiguration", sqlite.Connection).ExecuteScalar()!;

    /// <summary>
    /// Passwords are secret-&lt;user&gt;, a value the tests search for in stored or exported text.
    /// </summary>
    private static AccountForm Form(string user, params string[] databases) =>
        new() { Username = user, Password = "secret-" + user, Databases = databases };

    [Fact]
    public void AccountsAddedEditedAndDeletedAreStoredEncryptedAndComeBack()
    {
        var (config, sqlite) = FreshDatabase();
        Assert.Empty(config.Accounts);

        // Names are normalised on the way in: "Alpha" becomes the key "alpha" and "b&amp;c" the
        // key "b&c", as the filter below and the checks after restart rely on.
        Assert.True(config.AddUserFromAccountForm(Form("fleet", "Alpha", "b&amp;c")));
        Assert.True(config.AddUserFromAccountForm(Form("other", "gamma")));
        var id = config.Accounts.Single(a => a.Value.Username == "fleet").Key;
        var otherId = config.Accounts.Single(a => a.Value.Username == "other").Key;

        // EditUser's update: new name, password kept, one database dropped.
        var edited = config.Accounts[id];
        edited.Username = "fleet2";
        edited.Databases = new(edited.Databases.Where(d => d.Key != "alpha"));
        // A null database name makes this an account-level update, here with a new username and
        // one database fewer.
        config.TryAccountsOperation("update", id, edited, null, config.Accounts[id]);
        // Deleting returns true only while the id exists; the second call finds nothing.
        Assert.True(config.DeleteUserFromUserId(otherId));
        Assert.False(config.DeleteUserFromUserId(otherId));

        var stored = StoredAccounts(sqlite);
        Assert.DoesNotContain("secret-fleet", stored);
        Assert.DoesNotContain("fleet2", stored);

        var account = Assert.Single(Restarted().Accounts);
        Assert.Equal(id, account.Key);
        Assert.Equal("fleet2", account.Value.Username);
        Assert.Equal("secret-fleet", account.Value.Password);
        Assert.Equal(["b&c"], account.Value.Databases.Keys);
        Assert.Equal("b&c", account.Value.Databases["b&c"].Name);

        // Removing the database by name also reaches the file: a restarted Config sees the account
        // with no databases.
        Assert.True(config.DeleteDatabasesFromArray(["b&c"]));
        Assert.Empty(Restarted().Accounts.Single().Value.Databases);
        Cleanup(sqlite);
    }

    [Fact]
    public void StaleReferenceDoesNotOverwriteANewerDatabase()
    {
        var (config, sqlite) = FreshDatabase();
        config.AddUserFromAccountForm(Form("fleet", "alpha"));
        var id = config.Accounts.Keys.Single();
        var read = config.Accounts[id].Databases["alpha"];

        // Both updates pass read as the expected current value; the second no longer matches what
        // the first stored, so the test expects it to be ignored rather than overwrite the newer
        // status with an error.
        var newer = read;
        newer.Status = DATABASE_STATUS.disabled;
        config.TryAccountsOperation("update", id, newer, "alpha", read);
        var stale = read;
        stale.Error = "errors.auth_error";
        config.TryAccountsOperation("update", id, stale, "alpha", read);

        Assert.Equal(DATABASE_STATUS.disabled, config.Accounts[id].Databases["alpha"].Status);
        Assert.Null(config.Accounts[id].Databases["alpha"].Error);
        Assert.Equal(DATABASE_STATUS.disabled, Restarted().Accounts[id].Databases["alpha"].Status);
        Cleanup(sqlite);
    }

    [Fact]
    public void SetConfigSettingsComeBackAfterRestart()
    {
        var (config, sqlite) = FreshDatabase();
        // What the SetConfig handler does with the message body.
        config.FromNewConfig(new ConfigResponse
        {
            DownloadDir = "/tmp/dtco", AutoAssign = false, DownloadFolderNoDrvVehSplit = true,
            DownloadSize = 5, MyServer = "127.0.0.1:8443", UseUILogger = true
        });
        // The settings reach the file through this explicit call; UseUILogger from the message
        // comes back as WebServiceLogger after restart.
        sqlite.UpdateServiceConfiguration(config.DownloadDir, config.DownloadFolderNoDrvVehSplit, config.DownloadSize,
            config.AutoAssign, config.MyServer, config.WebServiceLogger);

        var restarted = Restarted();
        Assert.Equal("/tmp/dtco", restarted.DownloadDir);
        Assert.False(restarted.AutoAssign);
        Assert.True(restarted.DownloadFolderNoDrvVehSplit);
        Assert.Equal(5, restarted.DownloadSize);
        Assert.Equal("127.0.0.1:8443", restarted.MyServer);
        Assert.True(restarted.WebServiceLogger);
        Cleanup(sqlite);
    }

    [Fact]
    public void ImportRestoresWhatExportWroteOnlyWithItsPassword()
    {
        var (config, sqlite) = FreshDatabase();
        config.AddUserFromAccountForm(Form("fleet", "alpha"));
        var id = config.Accounts.Keys.Single();
        config.FromNewConfig(new ConfigResponse { DownloadDir = "/tmp/dtco", MyServer = "127.0.0.1", DownloadSize = 7 });
        // The export is text protected by the given password; the account's password does not
        // appear in it.
        var export = config.Export("pw");
        Assert.DoesNotContain("secret-fleet", export);

        config.DeleteUserFromUserId(id);
        config.FromNewConfig(new ConfigResponse { DownloadDir = "/tmp/other", MyServer = "localhost", DownloadSize = 1 });
        var salt = config.Salt;

        // A wrong password and a base64 string that is not an export both fail, and the next
        // checks show neither changed accounts or settings.
        Assert.False(config.Import("wrong", export));
        Assert.False(config.Import("pw", "bm90IGEgY29uZmln"));
        Assert.Empty(config.Accounts);
        Assert.Equal("/tmp/other", config.DownloadDir);

        Assert.True(config.Import("pw", export));
        Assert.Equal(salt, config.Salt);
        foreach (var c in new[] { config, Restarted() })
        {
            Assert.Equal("secret-fleet", c.Accounts[id].Password);
            Assert.Equal(["alpha"], c.Accounts[id].Databases.Keys);
            Assert.Equal("/tmp/dtco", c.DownloadDir);
            Assert.Equal("127.0.0.1", c.MyServer);
            Assert.Equal(7, c.DownloadSize);
        }
        Cleanup(sqlite);
    }

    [Fact]
    public void ASettingsStoreCollectedUnusedOpensNoDatabase()
    {
        // Drop is not inlined, so the new SqLiteDatabase is unreachable once it returns and the
        // collection below finalizes it; the file must still not exist, since no connection was
        // opened.
        Drop();
        File.Delete(ConfigDb);
        GC.Collect();
        GC.WaitForPendingFinalizers();
        Assert.False(File.Exists(ConfigDb));

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Drop() => _ = new SqLiteDatabase();
    }

    [Fact]
    public void AWrongKeyDoesNotDecrypt()
    {
        // Encrypting the same text twice gives different ciphertexts, yet each decrypts with its
        // key; another key makes decryption throw a CryptographicException or subclass.
        var cipher = AesOperation.EncryptString("key-1", "{\"a\":1}");
        Assert.NotEqual(cipher, AesOperation.EncryptString("key-1", "{\"a\":1}"));
        Assert.Equal("{\"a\":1}", AesOperation.DecryptString("key-1", cipher));
        Assert.ThrowsAny<CryptographicException>(() => AesOperation.DecryptString("key-2", cipher));
        Assert.Equal("", AesOperation.DecryptString("key-1", ""));
    }
}
