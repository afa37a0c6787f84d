/*
 * Builds the service's dependency container inside the test process, migrates a fresh config
 * database and starts the web UI listener. A WebSocket client then checks each behaviour in turn.
 * Only the known origin gets messages, and unknown or unparsable commands get no reply. The client
 * also checks GetFoldersTree and GetStatus answers, a status push on a reader change, and that an
 * edit leaving no databases deletes the user. Connect retries until the listener accepts, and
 * Receive reassembles one message from its frames.
 */
using System.Net.WebSockets;
using System.Reflection;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;
using Zalrodex.Interfaces;
using Zalrodex.Models;

namespace Zalrodex.Tests;

public class WebUiListenerTests
{
    private static readonly Uri Address = new("ws://127.0.0.1:60368");

    private static async Task<ClientWebSocket> Connect(string? origin)
    {
        // A fresh socket is made on each try because a ClientWebSocket cannot reconnect after a
        // failure. Attempts 0 to 49 retry after 100 ms, and the exception from attempt 50 is
        // thrown.
        for (var i = 0; ; i++)
        {
            var ws = new ClientWebSocket();
            if (origin != null)
                ws.Options.SetRequestHeader("Origin", origin);
            try
            {
                await ws.ConnectAsync(Address, CancellationToken.None);
                return ws;
            }
            catch (WebSocketException) when (i < 50)
            {
                await Task.Delay(100);
            }
        }
    }

    // The next message, or null when the server closes the connection.
    private static async Task<JObject?> Receive(ClientWebSocket ws, int timeoutMs = 5000)
    {
        var buffer = new byte[1 << 20];
        var count = 0;
        // One token covers every fragment, so the whole message must arrive within timeoutMs or
        // ReceiveAsync throws.
        using var cts = new CancellationTokenSource(timeoutMs);
        while (true)
        {
            // Each fragment lands after the bytes already read, and the 1 MiB buffer caps the
            // message size.
            var r = await ws.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), cts.Token);
            // A rejected origin shows up here as a Close frame before any data.
            if (r.MessageType == WebSocketMessageType.Close)
                return null;
            count += r.Count;
            if (r.EndOfMessage)
                return JObject.Parse(Encoding.UTF8.GetString(buffer, 0, count));
        }
    }

    private static Task Send(ClientWebSocket ws, string text) =>
        ws.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    [Fact]
    public async Task AcceptsKnownOriginAnswersCommandsAndPushesStatus()
    {
        // Starting from no database leaves only the account this test adds, which Single() depends
        // on later.
        if (File.Exists("/etc/tachograph-rcs/config.db"))
            File.Delete("/etc/tachograph-rcs/config.db");
        var services = new ServiceCollection();
        new Startup().ConfigureServices(services);
        var provider = services.BuildServiceProvider();
        var config = provider.GetRequiredService<IConfig>();
        // Migrations run before InitConfigAccounts, the same order the running service needs.
        provider.GetRequiredService<IDatabaseVersionChecker>()
            .CheckAndRunMigrations(config, provider.GetRequiredService<ISqLiteDatabase>());
        config.InitConfigAccounts();
        var readerListener = provider.GetRequiredService<IReaderListener>();
        var web = provider.GetRequiredService<IWebUiListener>();
        web.Start(readerListener, provider.GetRequiredService<IDatabaseConnectionManager>());

        var dir = Directory.CreateTempSubdirectory();
        Directory.CreateDirectory(Path.Combine(dir.FullName, "alpha"));
        Directory.CreateDirectory(Path.Combine(dir.FullName, "beta"));
        try
        {
            using var client = await Connect("https://tools.cardtools.example");
            var status = await Receive(client);
            Assert.Equal("Status", (string?)status!["name"]);
            // The body is itself a JSON string, so it is parsed a second time.
            var body = JObject.Parse((string)status["body"]!);
            Assert.Equal("/var/log/tachograph-rcs", (string?)body["logsFolder"]);
            Assert.NotNull(body["config"]);

            // Other origin or none: closed without a message.
            foreach (var origin in new[] { "https://evil.example", null })
            {
                using var rejected = await Connect(origin);
                Assert.Null(await Receive(rejected));
            }

            // Unknown command and unparsable text answer nothing: the next answer is the folders.
            await Send(client, $$"""{"Name":"NoSuchCommand","Body":"{{new string('x', 200)}}"}""");
            await Send(client, "not json {");
            // The temp directory path is the body, and the answer lists its subdirectories.
            await Send(client, $$"""{"Name":"GetFoldersTree","Body":"{{dir.FullName}}"}""");
            var folders = await Receive(client);
            Assert.Equal("Folders", (string?)folders!["name"]);
            // Names are sorted because directory enumeration order is not fixed.
            var names = JArray.Parse((string)folders["body"]!).Select(f => (string)f["Name"]!).Order().ToArray();
            Assert.Equal(["alpha", "beta"], names);
            // A shorter message after a longer one is read on its own.
            await Send(client, """{"Name":"GetStatus","Body":""}""");
            Assert.Equal("Status", (string?)(await Receive(client))!["name"]);

            // A reader appearing pushes the status to the accepted client.
            readerListener.GetType().GetMethod("NotifyChange", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(readerListener, [CARD_EVENT.READER_CONNECTED]);
            // The reflection call above raises the change the way a connected reader would,
            // without hardware. The pushed Status must reach the client that is already open.
            Assert.Equal("Status", (string?)(await Receive(client))!["name"]);

            // Editing a user down to an empty database list deletes the user.
            config.AddUserFromAccountForm(new AccountForm { Username = "fleet", Password = "pw", Databases = ["alpha"] });
            // The Id comes from the one account just added, and the password is config.PASSSTR
            // rather than a new value.
            var edit = new AccountForm { Id = config.Accounts.Keys.Single(), Username = "fleet", Password = config.PASSSTR, Databases = [] };
            await Send(client, JsonConvert.SerializeObject(new { Name = "EditUser", Body = JsonConvert.SerializeObject(edit) }));
            // EditUser has no reply to await, so the test watches the account store until it
            // empties.
            Wait.For(() => config.Accounts.IsEmpty);
        }
        finally
        {
            // Stopping the listener frees the port for other tests that use the same address.
            web.Stop();
            dir.Delete(true);
        }
    }
}
