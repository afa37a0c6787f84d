/*
 * Runs the built service as a separate dotnet process twice over a deleted config database. Each
 * run waits for the WebSocket to push a first Status message and checks that the database holds
 * schema version 3 and one ServiceConfiguration row. It then sends SIGINT and expects the process
 * to exit with code 0. Finally, today's log file must record that both the reader listener and the
 * database connection manager started.
 */
using System.Diagnostics;
using System.Net.WebSockets;
using System.Text;
using Microsoft.Data.Sqlite;
using Xunit;

namespace Zalrodex.Tests;

public class ServiceStartTests
{
    private const string ConfigDb = "/etc/tachograph-rcs/config.db";

    [Fact]
    public async Task StartsOnAFreshDatabaseAnswersAndStopsOnSigint()
    {
        // Removing the database makes the first run create and migrate it from nothing.
        File.Delete(ConfigDb);
        // The second pass starts on the database the first pass left behind, so startup must also
        // succeed when migrations have already run.
        for (var run = 0; run < 2; run++)
        {
            var service = Process.Start(new ProcessStartInfo("dotnet", Path.Combine(AppContext.BaseDirectory, "Zalrodex.dll"))
            {
                RedirectStandardOutput = true,
                UseShellExecute = false,
            })!;
            // The empty handler with BeginOutputReadLine keeps draining redirected stdout, so the
            // child never blocks on a full pipe.
            service.OutputDataReceived += (_, _) => { };
            service.BeginOutputReadLine();
            try
            {
                // FirstMessage keeps retrying the connection, so this line also waits out the
                // service's startup.
                Assert.Contains("\"name\":\"Status\"", await FirstMessage());
                using (var db = new SqliteConnection("Data Source=" + ConfigDb))
                {
                    db.Open();
                    Assert.Equal(3L, new SqliteCommand("PRAGMA user_version", db).ExecuteScalar());
                    Assert.Equal(1L, new SqliteCommand("SELECT COUNT(*) FROM ServiceConfiguration", db).ExecuteScalar());
                }

                // kill -INT is used because Process can only hard-kill, and that would skip the
                // graceful shutdown under test.
                Process.Start("kill", ["-INT", service.Id.ToString()]).WaitForExit();
                Assert.True(service.WaitForExit(30000));
                Assert.Equal(0, service.ExitCode);
            }
            finally
            {
                // If an assertion fails, the service is killed so it does not keep holding the
                // socket port for the next run or test.
                if (!service.HasExited) service.Kill();
            }
        }

        var log = File.ReadAllText($"/var/log/tachograph-rcs/{DateTime.UtcNow:yyyy-MM-dd}.txt");
        Assert.Contains("[READERLISTENER] Start", log);
        Assert.Contains("[DATABASE_CONNECTION_MANAGER] Start", log);
    }

    private static async Task<string> FirstMessage()
    {
        // Connection attempts repeat every 500 ms; once 60 seconds pass, the filter stops matching
        // and the WebSocketException reaches the test.
        var deadline = DateTime.UtcNow.AddSeconds(60);
        while (true)
        {
            using var ws = new ClientWebSocket();
            ws.Options.SetRequestHeader("Origin", "https://tools.cardtools.example");
            try
            {
                await ws.ConnectAsync(new Uri("ws://127.0.0.1:60368"), CancellationToken.None);
                // A single receive into 64 KiB is enough, because the caller only checks the first
                // frame for a substring.
                var buffer = new byte[1 << 16];
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
                var received = await ws.ReceiveAsync(buffer, cts.Token);
                return Encoding.UTF8.GetString(buffer, 0, received.Count);
            }
            catch (WebSocketException) when (DateTime.UtcNow < deadline)
            {
                await Task.Delay(500);
            }
        }
    }
}
