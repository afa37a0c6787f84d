/*
 * Runs fleetserver.py as a child process and lets tests steer it: the constructor picks a free
 * loopback port, writes the state file, starts python3 and blocks until the control endpoint
 * answers. Tests then swap state, queue jobs and read sent messages over the shared HttpClient;
 * Dispose kills the process and deletes its folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Zalrodex.Tests;

/// <summary>
/// Runs stubs/fleetserver/fleetserver.py on a free 127.0.0.1 port with the given state, in a
/// temporary folder that also holds its uploads.
/// </summary>
public sealed class FleetServer : IDisposable
{
    private static readonly HttpClient Http = new();
    private readonly Process _process;

    public string Dir { get; } = Directory.CreateTempSubdirectory("fleetserver").FullName;
    public string Url { get; }
    private string StateFile => Path.Combine(Dir, "state.json");
    public string Uploads => Path.Combine(Dir, "uploads");

    public FleetServer(JObject state)
    {
        // Binding to port 0 lets the OS choose a free port; the listener is stopped at once so the
        // server can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = "http://127.0.0.1:" + port;
        // Written before the process starts, so the script finds a state file on its first read.
        SetState(state);

        var root = AppContext.BaseDirectory;
        // Walks up from the build output until the folder holding the script is found.
        while (!File.Exists(Path.Combine(root, "stubs/fleetserver/fleetserver.py")))
            root = Path.GetDirectoryName(root)!;
        _process = Process.Start(new ProcessStartInfo("python3",
            [Path.Combine(root, "stubs/fleetserver/fleetserver.py"), "--port", port.ToString(), "--state", StateFile, "--uploads", Uploads])
        {
            RedirectStandardOutput = true, UseShellExecute = false
        })!;
        // Standard output is read and discarded so the child never blocks on a full pipe.
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        Wait.For(() =>
        {
            try { return Http.GetAsync(Url + "/control/messages").Result.IsSuccessStatusCode; }
            catch { return false; }
        });
    }

    /// <summary>Queues {"job": ...} or {"cmdJob": ...} for database; READ_JOB hands it out once.</summary>
    public string AddJob(string database, JObject job)
    {
        job["database"] = database;
        var answer = Http.PostAsync(Url + "/control/job", new StringContent(job.ToString())).Result;
        return (string)JObject.Parse(answer.Content.ReadAsStringAsync().Result)["id"]!;
    }

    /// <summary>Replaces the state file at once; the server reads it again on its next call.</summary>
    public void SetState(JObject state)
    {
        // Writing a side file and renaming it over the old one means the server never reads
        // half-written state.
        File.WriteAllText(StateFile + ".new", state.ToString());
        File.Move(StateFile + ".new", StateFile, true);
    }

    public JArray Messages() => JArray.Parse(Http.GetStringAsync(Url + "/control/messages").Result);

    public void Dispose()
    {
        _process.Kill();
        _process.WaitForExit();
        Directory.Delete(Dir, true);
    }
}

public static class Wait
{
    public static void For(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            // A condition already true returns at once; otherwise it is retried every 200 ms and
            // fails the test after the given seconds.
            Assert.True(DateTime.UtcNow < end, "timed out waiting");
            Thread.Sleep(200);
        }
    }
}
