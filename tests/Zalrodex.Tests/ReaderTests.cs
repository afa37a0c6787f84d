/*
 * Runs Reader over a real PC/SC stack. Start launches start-pcscd.sh with card options, keeps the
 * card process so it can be killed, and wraps a PCSCReader on the virtual reader in a Reader tied
 * to a Config and DatabaseConnectionManager built without a database. AddDatabase registers one
 * connected database in both; Reader's messages then appear in Config.OutgoingMessageDic and its
 * downloads under the temporary folder. Tests poll the reader's state, send company card commands
 * as jobs through Relay, and parse download files with Records.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Xunit;
using Zalrodex.Database;
using Zalrodex.Interfaces;
using Zalrodex.Models;
using Zalrodex.Readers;
using Zalrodex.Readers.PCSC;

namespace Zalrodex.Tests;

/// <summary>
/// Reader and PCSCReader against the stand-in card (stubs/tachocard) in vpcd's "Virtual PCD 00 00",
/// pcscd started by stubs/start-pcscd.sh.
/// </summary>
public sealed class ReaderTests : IDisposable
{
    private const string VirtualReader = "Virtual PCD 00 00";
    private readonly string _dir = Directory.CreateTempSubdirectory("readertests").FullName;
    private readonly Config _config;
    private readonly DatabaseConnectionManager _dcm;
    private Process? _card;
    private Reader? _reader;

    public ReaderTests()
    {
        // One Config per test; its DownloadDir is the temporary folder Dispose deletes.
        _config = new Config(null!) { DownloadDir = _dir };
        _dcm = new DatabaseConnectionManager(_config, null!, null!);
    }

    public void Dispose()
    {
        _reader?.Remove();
        // A test may already have killed the card, so only a running one is killed.
        if (_card is { HasExited: false })
        {
            _card.Kill();
            _card.WaitForExit();
        }
        Thread.Sleep(1000);
        Directory.Delete(_dir, true);
    }

    [Fact]
    public void DriverCardIsReadWaitsUnassignedAndIsDownloadedToTheAssignedDatabase()
    {
        // A machine whose time zone is not UTC.
        Environment.SetEnvironmentVariable("TZ", "Europe/Berlin");
        // TZ is read when the local zone is first needed, so the cache is cleared after setting it
        // and again after restoring it.
        TimeZoneInfo.ClearCachedData();
        try
        {
            DownloadsADriverCard();
        }
        finally
        {
            Environment.SetEnvironmentVariable("TZ", null);
            TimeZoneInfo.ClearCachedData();
        }
    }

    private void DownloadsADriverCard()
    {
        // The eight counts size the card's EFs, traced in the record checks below.
        var reader = Start(null, "--type", "driver", "--gen", "2", "--number", "DF00000123456001", "--holder", "Muster",
            "--first-names", "Anna", "--nation", "26", "--expiry", "2029-01-01", "--counts", "12,24,13776,84,112,252,56,84");
        var db = AddDatabase("db1");
        WaitFor(() => reader.Status == (int)CardState.CARD_PROCESSING_JOBS);
        Assert.Equal(Reader.CardType.CARD_TACHO_DRIVER, reader.Card);
        Assert.Equal(Reader.CardGen.G2, reader.Gen);
        Assert.Equal("3B8A8131FE45544143484F2D47322D44E1", reader.Atr);
        Assert.Equal("Anna, Muster", reader.CardHolder);
        Assert.Equal("DF00000123456001", reader.CardNumber);
        Assert.Equal("NL", reader.CardNation);
        // 1861920000 is 2029-01-01 00:00 UTC in Unix seconds, the --expiry given, so the Berlin
        // zone must not shift it.
        Assert.Equal(1861920000u, reader.CardExpiration);
        Assert.Equal(0u, reader.LastDownload);

        // Unassigned, the card is read but not downloaded, so no .TGD file may appear while it
        // waits.
        Thread.Sleep(3000);
        Assert.Empty(Directory.GetFiles(_dir, "*.TGD", SearchOption.AllDirectories));

        reader.ChangeAssignations([db.CurrentDatabase.Name]);
        Assert.Equal("db1", reader.AssignedDatabases);
        // Completion counts up to 100; a full driver card download can take long, hence 120
        // seconds.
        WaitFor(() => reader.Completion == 100, 120);
        var file = Assert.Single(Directory.GetFiles(Path.Combine(_dir, "db1")));
        // The name is C_, the card number, NL, then eight and four digits, ending in .TGD.
        Assert.Matches(@"^C_DF00000123456001_NL__\d{8}_\d{4}\.TGD$", Path.GetFileName(file));

        // EF lengths from EF 0501's counts: first generation section (type 0), second (type 2).
        var records = Records(file).ToDictionary(r => r.Key, r => r.Value.Length);
        // For example, the first count 12 gives 144 × 12 bytes for EF 0502 in the first-generation
        // section and 264 × 12 in the second.
        Assert.Equal(144 * 12, records[(0x0502, 0)]);
        Assert.Equal(48 * 24, records[(0x0503, 0)]);
        Assert.Equal(4 + 13776, records[(0x0504, 0)]);
        Assert.Equal(2 + 31 * 84, records[(0x0505, 0)]);
        Assert.Equal(1 + 10 * 112, records[(0x0506, 0)]);
        Assert.Equal(0x118, records[(0x0522, 0)]);
        Assert.Equal(128, records[(0x0502, 1)]);
        Assert.Equal(264 * 12, records[(0x0502, 2)]);
        Assert.Equal(48 * 24, records[(0x0503, 2)]);
        Assert.Equal(4 + 13776, records[(0x0504, 2)]);
        Assert.Equal(2 + 48 * 84, records[(0x0505, 2)]);
        Assert.Equal(2 + 21 * 112, records[(0x0506, 2)]);
        Assert.Equal(2 + 5 * 56, records[(0x0522, 2)]);
        Assert.Equal(2 + 10 * 84, records[(0x0523, 2)]);
        Assert.Equal(2 + 18 * 252, records[(0x0524, 2)]);
        Assert.Equal(205, records[(0xC101, 2)]);
        Assert.Equal(204, records[(0xC109, 2)]);
        Assert.Equal(64, records[(0x0502, 3)]);

        // ReadDriverCard: the card is downloaded again.
        WaitFor(() => !reader.Download);
        // Clearing Status and Completion and raising Download again starts a second download of
        // the same card.
        reader.Status = 0;
        reader.Completion = 0;
        reader.Download = true;
        WaitFor(() => reader.Completion == 100 || reader.Status == (int)CardState.CARD_ERROR, 120);
        Assert.Equal(100, reader.Completion);
        Assert.NotEqual((int)CardState.CARD_ERROR, reader.Status);
        // The first download wrote its time (seconds since 1970 UTC) to EF 050E, which this one read.
        var latest = new DirectoryInfo(Path.Combine(_dir, "db1")).GetFiles().MaxBy(f => f.LastWriteTimeUtc)!;
        // The newest file is the second download; its EF 050E record is read as a 32-bit value at
        // offset 0 and must lie within 300 seconds before now.
        var written = Reader.tacoGetInt32(Records(latest.FullName)[(0x050E, 0)], 0);
        Assert.InRange(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - written, 0, 300);
    }

    [Fact]
    public void CompanyCardJobsAreAnsweredAndTheEndOfAuthenticationFreesTheCard()
    {
        var reader = Start(null, "--type", "company", "--gen", "2", "--number", "D1234567890 0001", "--holder",
            "Muster Logistik", "--nation", "0D", "--valid-from", "2024-01-01", "--expiry", "2035-01-01");
        var db = AddDatabase("db1");
        // A company card moves to waiting for assignation instead of processing jobs.
        WaitFor(() => reader.Status == (int)CardState.CARD_WAITING_FOR_ASSIGNATION);
        Assert.Equal(Reader.CardType.CARD_TACHO_COMPANY, reader.Card);
        Assert.Equal("D1234567890 0001", reader.CardNumber);
        Assert.Equal("Muster Logistik", reader.CardHolder);
        reader.ChangeAssignations([db.CurrentDatabase.Name]);
        // Assigning the card queues exactly one CONNECT card message carrying its number.
        Assert.Equal("D1234567890 0001", Assert.Single(CardMessages("CONNECT")).cardNumber);

        // A plain command: GET CHALLENGE.
        var challenge = Relay(reader, db, "0084000008");
        // Le 08 asks for 8 bytes, so the answer is 8 bytes plus the status 90 00.
        Assert.Equal(10, challenge.Length);
        Assert.EndsWith("9000", Convert.ToHexString(challenge));
        Assert.True(reader.CompanyCardInUse);

        // A T=0 coordinator's INTERNAL AUTHENTICATE reaches the T=1 card with Le; its answer waits for GET RESPONSE.
        Assert.Equal("61 80", Hex(Relay(reader, db, "0088000010" + new string('1', 32))));
        // 61 80 announced 0x80 = 128 bytes; fetching them gives 128 + 2 status bytes.
        var signature = Relay(reader, db, "00C0000080");
        Assert.Equal(130, signature.Length);
        Assert.EndsWith("9000", Convert.ToHexString(signature));
        Relay(reader, db, "0084000008");
        // After a new challenge, the 0082 command with four data bytes is answered 90 00 and the
        // card stays in use.
        Assert.Equal("90 00", Hex(Relay(reader, db, "0082000004AABBCCDD")));
        Assert.True(reader.CompanyCardInUse);

        // Secure messaging read of the identification (139 bytes): 150 bytes starting with 81 end the authentication.
        Relay(reader, db, "00A4020C020520");
        // 61 94 announces 0x94 = 148 bytes, so the GET RESPONSE below returns 148 + 2 = 150.
        Assert.Equal("61 94", Hex(Relay(reader, db, "0CB00000099701" + "8B8E0401020304")));
        var last = Relay(reader, db, "00C0000094");
        Assert.Equal(150, last.Length);
        Assert.Equal(0x81, last[0]);
        Assert.False(reader.CompanyCardInUse);

        // Removing the card sends DISCONNECT.
        _card!.Kill();
        WaitFor(() => CardMessages("DISCONNECT").Any());
    }

    [Fact]
    public void JobsForAnExpiredCompanyCardAreIgnored()
    {
        var reader = Start(null, "--type", "company", "--gen", "2", "--number", "D1234567890 0002", "--valid-from",
            "2015-01-01", "--expiry", "2020-01-01");
        var db = AddDatabase("db1");
        WaitFor(() => reader.Status == (int)CardState.CARD_WAITING_FOR_ASSIGNATION);
        // The job is accepted but, for a card whose validity ended in 2020, nothing is queued for
        // db1 and the card is not marked in use.
        Assert.True(reader.ProcessJob(new Job { Id = "j1", Data = Convert.ToBase64String(Convert.FromHexString("00000084000008")) }, db));
        Assert.False(_config.OutgoingMessageDic.ContainsKey("db1"));
        Assert.False(reader.CompanyCardInUse);
    }

    [Fact]
    public void CardSendCmdBridgesAT1CoordinatorToAT0Card()
    {
        // The card is started in T=0 mode and wrapped so Reader also sees T0 as the protocol.
        var reader = Start(card => new T0Card(card), "--type", "driver", "--gen", "1", "--t0");
        WaitFor(() => reader.Status == (int)CardState.CARD_PROCESSING_JOBS);
        Assert.Equal(Reader.CardGen.G1, reader.Gen);

        // T=1 form (trailing Le): the Le is dropped for the T=0 card and its 61 80 is fetched with GET RESPONSE.
        var answer = new byte[1024];
        uint len = (uint)answer.Length;
        var command = Convert.FromHexString("0088000010" + new string('2', 32) + "80");
        // len goes in as the buffer size and comes back as the answer length: 128 data bytes
        // fetched with GET RESPONSE plus 90 00.
        Assert.True(reader.CardSendCmd("test", command, (uint)command.Length, answer, ref len));
        Assert.Equal(130u, len);
        Assert.Equal("90 00", Hex(answer[128..130]));
    }

    [Fact]
    public void ThePcscReaderKeepsTheNegotiatedProtocolAndIsCollectedWithoutCardEvents()
    {
        var reader = Start(null, "--type", "other");
        WaitFor(() => reader.Card == Reader.CardType.CARD_UNKNOWN);
        // Both protocols allowed: the one the card negotiated is kept for Transmit.
        Assert.True(reader.SmartCard.Reconnect(SHARE.Exclusive, PROTOCOL.T0orT1, DISCONNECT.Leave));
        Assert.Equal(PROTOCOL.T1, reader.SmartCard.GetProtocol());

        // A reader whose card events never started is collected without ending the process.
        Drop();
        // Drop is not inlined, so its PCSCReader is already unreachable and its finalizer runs
        // during WaitForPendingFinalizers.
        GC.Collect();
        GC.WaitForPendingFinalizers();

        [MethodImpl(MethodImplOptions.NoInlining)]
        static void Drop() => _ = new PCSCReader(VirtualReader);
    }

    [Fact]
    public void ANonTachographCardIsUnknown()
    {
        var reader = Start(null, "--type", "other");
        WaitFor(() => reader.Card == Reader.CardType.CARD_UNKNOWN);
        // A card that is not a tachograph card still has its 16-byte ICC parsed but no number, and
        // the reader stays at CARD_NONE.
        Assert.Equal(16, reader.ParsedICC.Length);
        Assert.Equal("", reader.CardNumber);
        Assert.Equal((int)CardState.CARD_NONE, reader.Status);
    }

    /// <summary>Sends one job (tag 0) to the card and returns the card's answer from the REPLY_TO_JOB message.</summary>
    private byte[] Relay(Reader reader, DatabaseConnection db, string apdu)
    {
        // A fresh GUID per job lets the reply be found by id among everything queued for db1.
        var id = Guid.NewGuid().ToString();
        // The job data is the two tag bytes 00 00 followed by the APDU, base64-encoded.
        Assert.True(reader.ProcessJob(new Job { Id = id, Data = Convert.ToBase64String(Convert.FromHexString("0000" + apdu)) }, db));
        // Messages are queued as (type, object, key-value) tuples; the reply is the one whose key
        // is this job's id.
        var reply = _config.OutgoingMessageDic["db1"].OfType<(string, object, KeyValuePair<string, string>)>().Single(m => m.Item3.Key == id);
        Assert.Equal("REPLY_TO_JOB", reply.Item1);
        var data = Convert.FromBase64String(reply.Item3.Value);
        // Every reply starts with 00 92 before the card's answer; those two bytes are checked and
        // cut off.
        Assert.Equal("00 92", Hex(data[..2]));
        return data[2..];
    }

    private IEnumerable<CompanyCard> CardMessages(string kind) =>
        _config.OutgoingMessageDic.GetValueOrDefault("db1")?.OfType<(string, object, KeyValuePair<string, CompanyCard>)>()
            .Where(m => m.Item1 == "SEND_CARDS_INFO" && m.Item3.Key == kind).Select(m => m.Item3.Value) ?? [];

    private Reader Start(Func<ISmartCard, ISmartCard>? wrap, params string[] cardArgs)
    {
        var dir = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir)!;
        var start = new ProcessStartInfo(Path.Combine(dir, "stubs", "start-pcscd.sh")) { RedirectStandardOutput = true };
        foreach (var arg in cardArgs) start.ArgumentList.Add(arg);
        using (var p = Process.Start(start)!)
        {
            // The script prints the card process's id and exits; the id is kept so tests and
            // Dispose can kill the card.
            _card = Process.GetProcessById(int.Parse(p.StandardOutput.ReadToEnd().Trim()));
            p.WaitForExit();
        }
        ISmartCard card = new PCSCReader(VirtualReader);
        return _reader = new Reader(_config, wrap?.Invoke(card) ?? card, _dcm, null!);
    }

    private DatabaseConnection AddDatabase(string name)
    {
        // Marked connected with the manage-cards role, with no login against a server.
        var database = new Models.Database { Name = name, Status = DATABASE_STATUS.connected, IsManageCardsRolePresent = true };
        var account = new Account { Username = "user", Password = "pw", Databases = new() };
        account.Databases[name] = database;
        _config.Accounts["account"] = account;
        // The connection is stored under its own Key in the manager handed to Reader, and its
        // account under "account" in Config.
        var connection = new DatabaseConnection(_config, account, database, _dcm.DatabaseConnectionId(account, database), "account", null!);
        _dcm.DatabasesConnections[connection.Key] = connection;
        return connection;
    }

    /// <summary>The download file's records: (EF, type) to data; each record is EF (2), type (1), length (2), data.</summary>
    private static Dictionary<(int, int), byte[]> Records(string file)
    {
        var bytes = File.ReadAllBytes(file);
        var records = new Dictionary<(int, int), byte[]>();
        // Example: bytes 05 02 00 06 C0 start a record for EF 0502, type 0, with 0x06C0 = 1728
        // data bytes, and the next record begins 5 + 1728 bytes later; a repeated (EF, type) keeps
        // the last one.
        for (var i = 0; i < bytes.Length;)
        {
            var length = (bytes[i + 3] << 8) | bytes[i + 4];
            records[((bytes[i] << 8) | bytes[i + 1], bytes[i + 2])] = bytes[(i + 5)..(i + 5 + length)];
            i += 5 + length;
        }
        return records;
    }

    /// <summary>
    /// BitConverter joins bytes with dashes, which become spaces, e.g. 61-80 becomes "61 80".
    /// </summary>
    private static string Hex(byte[] bytes) => BitConverter.ToString(bytes).Replace('-', ' ');

    /// <summary>
    /// Polls every 200 ms and fails the test once the deadline passes; the default of 40 seconds is
    /// raised to 120 for full downloads.
    /// </summary>
    private static void WaitFor(Func<bool> condition, int seconds = 40)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(200);
        }
    }

    /// <summary>The PCSCReader as a reader whose card speaks T=0.</summary>
    private sealed class T0Card(ISmartCard card) : ISmartCard
    {
        public event CardInsertedEventHandler OnCardInserted { add => card.OnCardInserted += value; remove => card.OnCardInserted -= value; }
        public event CardRemovedEventHandler OnCardRemoved { add => card.OnCardRemoved += value; remove => card.OnCardRemoved -= value; }
        public void StartCardEvents() => card.StartCardEvents();
        public void StopCardEvents() => card.StopCardEvents();
        public bool Connect(SHARE share, PROTOCOL protocol) => card.Connect(share, protocol);
        public bool Reconnect(SHARE share, PROTOCOL protocol, DISCONNECT disposition) => card.Reconnect(share, protocol, disposition);
        public void Disconnect(DISCONNECT disposition) => card.Disconnect(disposition);
        public bool Transmit(byte[] send, uint length, byte[] receive, ref uint receiveLength) => card.Transmit(send, length, receive, ref receiveLength);
        public PCSCResponse Transmit(byte cla, byte ins, byte p1, byte p2, int le, byte[]? data = null) => card.Transmit(cla, ins, p1, p2, le, data);
        public byte[] GetAttribute(uint id) => card.GetAttribute(id);
        /// <summary>
        /// Every member forwards to the wrapped card except this one, which reports T0 whatever was
        /// negotiated.
        /// </summary>
        public PROTOCOL GetProtocol() => PROTOCOL.T0;
        public string? GetName() => card.GetName();
        public string? GetSerialNumber() => card.GetSerialNumber();
    }
}
