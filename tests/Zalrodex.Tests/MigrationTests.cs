/*
 * Checks that DatabaseVersionChecker brings config.db to user version 3 from versions 0, 1 and 2,
 * and that rollbacks to earlier service versions step the schema down and back up. Each time, an
 * account must stay readable by a restarted Config. Older versions are built by running single
 * migrations by hand before the checker runs.
 */
using Microsoft.Data.Sqlite;
using Xunit;
using Zalrodex.Database;
using Zalrodex.Database.Extensions;
using Zalrodex.Database.Migrations;
using Zalrodex.Models;
using Zalrodex.Util;

namespace Zalrodex.Tests;

public class MigrationTests
{
    private static bool HasColumn(SqLiteDatabase sqlite, string column) =>
        sqlite.Connection.ColumnExists("ServiceConfiguration", column);

    private static void AssertAccountComesBack(string id)
    {
        var account = Assert.Single(ConfigTests.Restarted().Accounts);
        Assert.Equal(id, account.Key);
        Assert.Equal("secret", account.Value.Password);
        Assert.Equal("alpha", account.Value.Databases.Keys.Single());
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1)]
    [InlineData(2)]
    public void MigratesUpToVersion3KeepingTheAccounts(int from)
    {
        var sqlite = ConfigTests.EmptyDatabase();
        var config = new Config(sqlite);
        var id = "";
        // from = 1 runs Migration0 only and adds the account then; from = 2 also runs Migration1,
        // so the account is carried through one more migration.
        if (from > 0)
        {
            // A version 1 database holds accounts encrypted without a salt.
            new Migration0(config, sqlite).Run();
            config.AddUserFromAccountForm(new AccountForm { Username = "fleet", Password = "secret", Databases = ["alpha"] });
            id = config.Accounts.Keys.Single();
        }
        if (from > 1)
            new Migration1(config, sqlite).Run();
        Assert.Equal(from, sqlite.GetUserVersion());

        new DatabaseVersionChecker(config).CheckAndRunMigrations(config, sqlite);

        Assert.Equal(3, sqlite.GetUserVersion());
        Assert.True(HasColumn(sqlite, "UpdatesServerUrl"));
        // Exactly one ServiceConfiguration row must hold a non-empty Salt and UpdatesServerUrl
        // after migrating.
        Assert.Equal(1L, new SqliteCommand("SELECT COUNT(*) FROM ServiceConfiguration WHERE Salt <> '' AND UpdatesServerUrl <> ''", sqlite.Connection).ExecuteScalar());
        if (from == 0)
        {
            // An empty start ends with no accounts and the default folder and interval shown.
            var fresh = ConfigTests.Restarted();
            Assert.Empty(fresh.Accounts);
            Assert.Equal("/usr/share/tachograph-rcs/DTCO_Files", fresh.DownloadDir);
            Assert.Equal(300, fresh.IntervalCheckCredentials);
        }
        else
            AssertAccountComesBack(id);
        ConfigTests.Cleanup(sqlite);
    }

    [Fact]
    public void RollsBackMigration2ThenMigration1AndMigratesUpAgain()
    {
        var (config, sqlite) = ConfigTests.FreshDatabase();
        config.AddUserFromAccountForm(new AccountForm { Username = "fleet", Password = "secret", Databases = ["alpha"] });
        var id = config.Accounts.Keys.Single();
        var checker = new DatabaseVersionChecker(config);

        // Rolling back to service version 6.2.0 leaves user version 2 without UpdatesServerUrl;
        // 6.1.10 then leaves version 1 without Salt but with UpdatesServerUrl again.
        checker.PerformRollback(new Version("6.2.0"), sqlite);
        Assert.Equal(2, sqlite.GetUserVersion());
        Assert.False(HasColumn(sqlite, "UpdatesServerUrl"));
        AssertAccountComesBack(id);

        checker.PerformRollback(new Version("6.1.10"), sqlite);
        Assert.Equal(1, sqlite.GetUserVersion());
        Assert.False(HasColumn(sqlite, "Salt"));
        Assert.True(HasColumn(sqlite, "UpdatesServerUrl"));
        AssertAccountComesBack(id);

        // The same checker migrates the rolled-back file straight up to 3 again.
        checker.CheckAndRunMigrations(config, sqlite);
        Assert.Equal(3, sqlite.GetUserVersion());
        AssertAccountComesBack(id);
        ConfigTests.Cleanup(sqlite);
    }
}
