// Small replacement for the WatsonWebsocket library (not served by any registry here): a websocket
// server on System.Net.HttpListener with only the members WebUiListener calls.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace WatsonWebsocket;

public class WatsonWsServer(string hostname, int port, bool ssl)
{
    private sealed class Connection(ClientMetadata client, WebSocket ws, CancellationToken serverToken)
    {
        public readonly ClientMetadata Client = client;
        public readonly WebSocket Ws = ws;
        public readonly SemaphoreSlim SendLock = new(1, 1);
        public readonly CancellationTokenSource Cts = CancellationTokenSource.CreateLinkedTokenSource(serverToken);
    }

    private readonly ConcurrentDictionary<Guid, Connection> _clients = new();
    private readonly CancellationTokenSource _cts = new();
    private HttpListener? _listener;

    public event EventHandler<ConnectionEventArgs>? ClientConnected;
    public event EventHandler<DisconnectionEventArgs>? ClientDisconnected;
    public event EventHandler<MessageReceivedEventArgs>? MessageReceived;

    public void Start()
    {
        _listener = new HttpListener();
        _listener.Prefixes.Add((ssl ? "https://" : "http://") + hostname + ":" + port + "/");
        _listener.Start();
        _ = Task.Run(AcceptLoop);
    }

    public void Stop()
    {
        _cts.Cancel();
        try { _listener?.Stop(); } catch (ObjectDisposedException) { }
        foreach (var c in _clients.Values)
            c.Ws.Abort();
    }

    public IEnumerable<ClientMetadata> ListClients() => _clients.Values.Select(c => c.Client).ToArray();

    public async Task<bool> SendAsync(Guid guid, string data, CancellationToken token = default)
    {
        if (!_clients.TryGetValue(guid, out var c))
            return false;
        try
        {
            await c.SendLock.WaitAsync(token);
            try
            {
                await c.Ws.SendAsync(Encoding.UTF8.GetBytes(data), WebSocketMessageType.Text, true, token);
                return true;
            }
            finally
            {
                c.SendLock.Release();
            }
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void DisconnectClient(Guid guid)
    {
        if (!_clients.TryGetValue(guid, out var c))
            return;
        try
        {
            c.SendLock.Wait();
            try
            {
                c.Ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", CancellationToken.None).Wait(5000);
            }
            finally
            {
                c.SendLock.Release();
            }
        }
        catch (Exception) { }
        try { c.Cts.Cancel(); } catch (ObjectDisposedException) { }
    }

    private async Task AcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = await _listener!.GetContextAsync();
            }
            catch (Exception)
            {
                if (_cts.IsCancellationRequested)
                    return;
                continue;
            }

            _ = Task.Run(() => HandleClient(ctx));
        }
    }

    private async Task HandleClient(HttpListenerContext ctx)
    {
        if (!ctx.Request.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = 400;
            ctx.Response.Close();
            return;
        }

        WebSocket ws;
        try
        {
            ws = (await ctx.AcceptWebSocketAsync(null)).WebSocket;
        }
        catch (Exception)
        {
            return;
        }

        var c = new Connection(new ClientMetadata(), ws, _cts.Token);
        _clients[c.Client.Guid] = c;
        try
        {
            ClientConnected?.Invoke(this, new ConnectionEventArgs(c.Client, ctx.Request));

            var buffer = new byte[65536];
            using var ms = new MemoryStream();
            while (ws.State == WebSocketState.Open)
            {
                var r = await ws.ReceiveAsync(buffer, c.Cts.Token);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    if (ws.State == WebSocketState.CloseReceived)
                        await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", c.Cts.Token);
                    break;
                }

                ms.Write(buffer, 0, r.Count);
                if (!r.EndOfMessage)
                    continue;
                var message = ms.ToArray();
                ms.SetLength(0);
                MessageReceived?.Invoke(this, new MessageReceivedEventArgs(c.Client, new ArraySegment<byte>(message)));
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            _clients.TryRemove(c.Client.Guid, out _);
            ws.Abort();
            ws.Dispose();
            c.Cts.Dispose();
            ClientDisconnected?.Invoke(this, new DisconnectionEventArgs(c.Client));
        }
    }
}
