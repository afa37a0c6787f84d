/*
 * Drives GeotabClient and DatabaseConnection over real HTTP against fleetserver.py, whose users,
 * databases, files and company cards come from State. xUnit makes a new instance per test, so each
 * test gets its own server process and, through Setup, a fresh config.db pointed at that server;
 * Dispose stops the connections before deleting the file and the server. Accounts are added as the
 * web front end does and authenticated through Connect, while lower-level tests build a
 * GeotabClient from a Config with no database. Tests that change server state or process-wide
 * values restore them in finally blocks.
 */
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalrodex.Database;
using Zalrodex.Http;
using Zalrodex.Models;
using Zalrodex.Util;
using static Zalrodex.OPERATION_STATUS;

namespace Zalrodex.Tests;

/// <summary>
/// GeotabClient and DatabaseConnection against the stand-in fleet and partner admin server.
/// </summary>
public sealed class FleetServerTests : IDisposable
{
    /// <summary>
    /// Each user is shaped to trigger one answer: a non-active state, missing files or cards
    /// rights, a call limit of 1, or a database whose tachograph module is off; the partner user
    /// has no databases field and lists databases per account instead.
    /// </summary>
    private static readonly JObject State = JObject.Parse("""
    {
      "users": {
        "fleet":  {"password": "secret", "databases": {"acme": ["files", "cards"]}},
        "viewer": {"password": "secret", "databases": {"acme": ["cards"]}},
        "filer":  {"password": "secret", "databases": {"acme": ["files"]}},
        "nobody": {"password": "secret", "databases": {"acme": []}},
        "old":    {"password": "secret", "state": "archived", "databases": {"acme": ["files", "cards"]}},
        "paused": {"password": "secret", "state": "suspended", "databases": {"acme": ["files", "cards"]}},
        "locked": {"password": "secret", "state": "lockedOut", "databases": {"acme": ["files", "cards"]}},
        "busy":   {"password": "secret", "callLimit": 1, "databases": {"acme": ["files", "cards"]}},
        "idle":   {"password": "secret", "databases": {"dormant": ["files", "cards"]}},
        "partner": {"password": "secret", "roles": ["Reseller"], "accounts": {"ACME01": ["PartnerDb1", "partnerdb2"], "STAF01": ["staffdb"]}}
      },
      "databases": {"acme": {"fileFormat": 1}, "dormant": {"tachographModule": false}},
      "files": {"acme": [
        {"name": "C_DOE", "kind": "driver", "date": "2024-01-05T08:00:00Z", "data": "AAIBAg=="},
        {"name": "M_AB123", "kind": "vehicle", "date": "2024-01-06T09:00:00Z", "data": "dgEBAg=="}
      ]},
      "companyCards": {"00112233445566ff": {"cardNumber": "DC01", "companyName": "ACME Transport", "cardAuthority": "DVLA",
                       "address": "1 High Street", "validity": "2024-01-01T00:00:00Z", "expiry": "2029-01-01T00:00:00Z"}}
    }
    """);

    private readonly FleetServer _server = new(State);
    private readonly List<DatabaseConnection> _connections = [];
    private SqLiteDatabase? _sqlite;

    public void Dispose()
    {
        _connections.ForEach(c => c.Stop());
        // _sqlite is set only by Setup, so tests that build a Config without a database skip the
        // file cleanup.
        if (_sqlite != null) ConfigTests.Cleanup(_sqlite);
        _server.Dispose();
    }

    private Config Setup()
    {
        (var config, _sqlite) = ConfigTests.FreshDatabase();
        config.MyServer = _server.Url;
        // The download folder lies inside the server's folder, so Dispose removes downloaded and
        // rejected files with it.
        config.DownloadDir = Path.Combine(_server.Dir, "files");
        // A small DownloadSize keeps the free-space check passing; EachServerErrorGivesItsStatus
        // raises it to int.MaxValue to make the check fail.
        config.DownloadSize = 1;
        return config;
    }

    /// <summary>Adds the account as the web front end does, builds its connection and authenticates it.</summary>
    private DatabaseConnection Connect(Config config, string user, string password, string? session = null)
    {
        // The same username may be added several times in one test, so the new key is found as the
        // one missing from the keys taken before.
        var before = config.Accounts.Keys.ToHashSet();
        Assert.True(config.AddUserFromAccountForm(new AccountForm { Username = user, Password = password, Databases = ["acme"] }));
        var key = config.Accounts.Keys.Single(k => !before.Contains(k));
        var database = config.Accounts[key].Databases["acme"];
        // Overriding the session before authenticating simulates one stored from an earlier run.
        if (session != null) database.SessionId = session;
        return Connect(config, key, database);
    }

    private DatabaseConnection Connect(Config config, string key, Models.Database database)
    {
        // The connection is named <username>_<database> and kept in _connections so Dispose can
        // stop it.
        var conn = new DatabaseConnection(config, config.Accounts[key], database, config.Accounts[key].Username + "_" + database.Name, key, (_, _) => { });
        _connections.Add(conn);
        conn.Authenticate();
        return conn;
    }

    private static GeotabClient Client(Config config, string user, string password = "secret", string database = "acme", string session = "") =>
        new(config, "test", new Account { Username = user, Password = password }, new Models.Database { Name = database, SessionId = session });

    [Fact]
    public void ConnectionStatusFollowsTheServersAnswer()
    {
        var config = Setup();
        var ok = Connect(config, "fleet", "secret");
        Assert.Equal(DATABASE_STATUS.connected, ok.CurrentDatabase.Status);
        Assert.False(string.IsNullOrEmpty(ok.CurrentDatabase.SessionId));

        var wrong = Connect(config, "fleet", "nope");
        Assert.Equal((DATABASE_STATUS.error, "errors.auth_error"), (wrong.CurrentDatabase.Status, wrong.CurrentDatabase.Error));

        var viewer = Connect(config, "viewer", "secret");
        // A user with cards but not files rights still connects, with a warning instead of an
        // error.
        Assert.Equal((DATABASE_STATUS.connectedWithWarnings, "warnings.missing_files_role"), (viewer.CurrentDatabase.Status, viewer.CurrentDatabase.Error));

        // A stored session the server no longer knows is replaced by a new login.
        var stale = Connect(config, "fleet", "secret", session: "stale");
        Assert.Equal(DATABASE_STATUS.connected, stale.CurrentDatabase.Status);
        Assert.NotEqual("stale", stale.CurrentDatabase.SessionId);
    }

    [Fact]
    public void UploadSendsTachographFilesAndMovesRejectedOnesToTheInvalidFolder()
    {
        var config = Setup();
        var conn = Connect(config, "fleet", "secret");
        var dir = Path.Combine(config.DownloadDir, "acme");
        // Both files start with 0x76; only the second byte differs, and the test expects the
        // server to accept the first and reject the second.
        byte[] good = [0x76, 0x01, 0x10, 0x20], rejected = [0x76, 0xFF, 0x10, 0x20];
        File.WriteAllBytes(Path.Combine(dir, "good.TGD"), good);
        File.WriteAllBytes(Path.Combine(dir, "rejected.TGD"), rejected);
        conn.Start();

        // Success means the database's top folder is empty: one file was uploaded, the other moved
        // under invalid/<database>.
        Wait.For(() => Directory.GetFiles(dir).Length == 0);
        Assert.Equal(good, File.ReadAllBytes(Path.Combine(_server.Uploads, "acme", "good.TGD")));
        Assert.False(File.Exists(Path.Combine(_server.Uploads, "acme", "rejected.TGD")));
        Assert.Equal(rejected, File.ReadAllBytes(Path.Combine(config.DownloadDir, "invalid", "acme", "rejected.TGD")));
    }

    [Fact]
    public void DownloadWritesTheOfferedFilesInTheCompanysFormatAndContinuesFromTheVersion()
    {
        var config = Setup();
        // Intervals of 1 make the download pass repeat quickly enough for the waits below.
        config.IntervalDownload = config.IntervalFastDBConnection = 1;
        var conn = Connect(config, "fleet", "secret");
        var db = conn.CurrentDatabase;
        db.DownloadFiles = true;
        // Both offered files are dated after this, so both are written on the first pass.
        db.DownloadFilesSince = new DateTime(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        conn.UpdateDatabase(db);
        conn.Start();

        var dir = Path.Combine(config.DownloadDir, "acme");
        string driver = Path.Combine(dir, "driver", "C_DOE.DDD"), vehicle = Path.Combine(dir, "vehicle", "M_AB123.DDD");
        // DownloadFilesSince advances to the date of the newest file received, the vehicle file at
        // 2024-01-06 09:00, and DownloadFilesFromVersion to 2.
        Wait.For(() => conn.CurrentDatabase.DownloadFilesSince == new DateTime(2024, 1, 6, 9, 0, 0));
        Assert.Equal(2, conn.CurrentDatabase.DownloadFilesFromVersion);
        Assert.Equal([0x00, 0x02, 0x01, 0x02], File.ReadAllBytes(driver));
        Assert.Equal([0x76, 0x01, 0x01, 0x02], File.ReadAllBytes(vehicle));
        // The company's file format comes from the server's fileFormat setting for acme.
        Assert.Equal(1, conn.CurrentDatabase.DtcoCompanySettings.TachographFileFormat);
        Assert.Empty(Directory.GetFiles(dir)); // the top level holds only files waiting for upload

        // The next passes ask after version 2: only a file the server adds later arrives.
        File.Delete(driver);
        File.Delete(vehicle);
        var state = (JObject)State.DeepClone();
        ((JArray)state["files"]!["acme"]!).Add(JObject.Parse("""{"name": "C_ROE", "kind": "driver", "date": "2023-01-01T00:00:00Z", "data": "AAIDBA=="}"""));
        _server.SetState(state);
        Wait.For(() => File.Exists(Path.Combine(dir, "driver", "C_ROE.DDD")));
        Assert.False(File.Exists(driver) || File.Exists(vehicle));
    }

    [Fact]
    public void CommandJobRepliesReachTheServerAndRebootAsksForARestart()
    {
        var config = Setup();
        config.IntervalCardIdle = config.IntervalCardInUse = 1;
        // As the service's start with UseLogger on: the log readers use the folder the first writer picks.
        Activator.CreateInstance(typeof(Config).Assembly.GetType("Zalrodex.Log.FileLogWriter")!, config);
        var conn = Connect(config, "fleet", "secret");
        var today = DateTime.UtcNow.ToString("yyyy-MM-dd");
        var logs = _server.AddJob("acme", new JObject { ["cmdJob"] = new JObject { ["type"] = "SEND_LOGS", ["params"] = new JObject { ["logsFrom"] = today, ["logsTo"] = today } } });
        var todayLogs = _server.AddJob("acme", JObject.Parse("""{"cmdJob": {"type": "SEND_TODAY_LOGS"}}"""));
        conn.Start();

        // Replies are keyed by job id from the payload's Key, with the payload's Value parsed as
        // the reply JSON.
        Dictionary<string, JObject> Replies() => _server.Messages().Where(m => (string)m["type"]! == "REPLY_TO_JOB")
            .ToDictionary(m => (string)m["payload"]!["Key"]!, m => JObject.Parse((string)m["payload"]!["Value"]!));
        Wait.For(() => Replies().ContainsKey(logs) && Replies().ContainsKey(todayLogs));
        Assert.All(new[] { logs, todayLogs }, job => Assert.NotEqual("", (string)Replies()[job]["data"]!));
        Assert.Equal(0, Program.ReturnValue);

        var reboot = _server.AddJob("acme", JObject.Parse("""{"cmdJob": {"type": "REBOOT"}}"""));
        try
        {
            // REBOOT sets Program.ReturnValue to 2 and replies OK; the finally block restores 0
            // because the value is static and seen by later tests.
            Wait.For(() => Program.ReturnValue == 2 && Replies().ContainsKey(reboot));
            Assert.Equal("OK", (string)Replies()[reboot]["data"]!);
        }
        finally
        {
            Program.ReturnValue = 0;
        }
    }

    [Fact]
    public void PartnerAccountTakesItsDatabasesFromTheAdminServer()
    {
        var config = Setup();
        // The partner lookup takes the admin server's address from this variable, so it is pointed
        // at the test server and cleared afterwards.
        Environment.SetEnvironmentVariable("MYADMIN_URL", _server.Url + "/v2/MyAdminApi.ashx");
        try
        {
            // A failed partner login adds no account, which is why Single below finds exactly one.
            Assert.False(config.AddUserFromAccountForm(new AccountForm { Username = "partner", Password = "nope", IsPartner = true }));
            Assert.True(config.AddUserFromAccountForm(new AccountForm { Username = "partner", Password = "secret", IsPartner = true }));
            var (key, account) = config.Accounts.Single();
            // Only ACME01's databases are taken, lower-cased: PartnerDb1 becomes partnerdb1, and
            // STAF01's staffdb is not listed.
            Assert.Equal(["partnerdb1", "partnerdb2"], account.Databases.Keys.Order());
            Assert.Equal(DATABASE_STATUS.connected, Connect(config, key, account.Databases["partnerdb1"]).CurrentDatabase.Status);

            var state = (JObject)State.DeepClone();
            state["users"]!["partner"]!["accounts"]!["ACME01"] = new JArray("partnerdb1", "partnerdb3");
            _server.SetState(state);
            // After the server's list changes, asking again returns partnerdb3 in place of
            // partnerdb2.
            Assert.True(AccountHelper.GetDatabasesFromPartner(account, out var databases));
            Assert.Equal(["partnerdb1", "partnerdb3"], databases.Keys.Order());
        }
        finally
        {
            Environment.SetEnvironmentVariable("MYADMIN_URL", null);
        }
    }

    [Fact]
    public void EachServerErrorGivesItsStatus()
    {
        // GeotabClient is used here on a Config built without a database.
        var config = new Config(null!) { MyServer = _server.Url, DownloadDir = Path.Combine(_server.Dir, "files") };
        OPERATION_STATUS Login(string user, string password = "secret", string database = "acme") =>
            Client(config, user, password, database).Login(true).Status;

        Assert.Equal(OK, Login("fleet"));
        Assert.Equal(WRONG_CREDENTIALS, Login("fleet", "nope"));
        Assert.Equal(USER_ARCHIVED, Login("old"));
        Assert.Equal(USER_SUSPENDED, Login("paused"));
        Assert.Equal(USER_LOCKOUT, Login("locked"));
        Assert.Equal(NO_FILES_CREDENTIAL, Login("viewer"));
        Assert.Equal(NO_CARDS_CREDENTIAL, Login("filer"));
        Assert.Equal(UNAUTHORIZED, Login("nobody"));
        Assert.Equal(API_OVERLIMIT, Login("busy"));
        // idle has full rights but only on dormant, whose tachograph module is off.
        Assert.Equal(TACHO_MODULE_INACTIVE, Login("idle", database: "dormant"));
        // An unknown session is reported by CheckCredentials as expired rather than as wrong
        // credentials.
        Assert.Equal(SESSION_EXPIRED, Client(config, "fleet", session: "stale").CheckCredentials().Status);

        var settings = new DtcoCompanySettings();
        config.DownloadSize = int.MaxValue;
        // A DownloadSize of int.MaxValue cannot be met by the disk, so the download answers
        // NOT_ENOUGH_DISK_SPACE.
        Assert.Equal(NOT_ENOUGH_DISK_SPACE, Client(config, "fleet").DownloadTachographFiles(null, DateTime.UtcNow, ref settings, default).Status);

        // Nobody answers: the file waits for the next pass.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // The listener's port is free again once stopped, so nothing answers there.
        config.MyServer = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var file = new FileInfo(Path.Combine(_server.Dir, "wait.TGD"));
        File.WriteAllBytes(file.FullName, [0x76, 0x01, 0x00]);
        var upload = Client(config, "fleet").UploadFile(file, _server.Dir);
        Assert.Equal((HTTP_ERROR, (object)UPLOAD_FILE_STATUS.Error), (upload.Status, upload.Response));
        Assert.True(File.Exists(file.FullName));
    }

    [Fact]
    public void GetCardAnswersTheServersRecordOrNull()
    {
        var client = Client(new Config(null!) { MyServer = _server.Url }, "fleet");
        var card = client.GetCard(Convert.FromHexString("00112233445566FF")).Result;
        // The card id is sent as bytes while the state's key is lowercase hex; the record is found
        // and its fields come back as written.
        Assert.Equal(("DC01", "ACME Transport", "1 High Street"), (card!.CardNumber, card.CompanyName, card.Address));
        Assert.Equal((new DateTime(2024, 1, 1), new DateTime(2029, 1, 1)), (card.Validity, card.Expiry));
        // An id the server does not know gives null instead of an exception.
        Assert.Null(client.GetCard(new byte[8]).Result);
    }
}
