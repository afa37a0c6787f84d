// Small replacement for the WatsonWebsocket library (not served by any registry here):
// the client record and the event arguments that WebUiListener reads, with only the members it uses.
using System.Net;

namespace WatsonWebsocket;

public class ClientMetadata
{
    public Guid Guid { get; } = Guid.NewGuid();
}

public class ConnectionEventArgs(ClientMetadata client, HttpListenerRequest httpRequest) : EventArgs
{
    public ClientMetadata Client { get; } = client;
    public HttpListenerRequest HttpRequest { get; } = httpRequest;
}

public class DisconnectionEventArgs(ClientMetadata client) : EventArgs
{
    public ClientMetadata Client { get; } = client;
}

public class MessageReceivedEventArgs(ClientMetadata client, ArraySegment<byte> data) : EventArgs
{
    public ClientMetadata Client { get; } = client;
    public ArraySegment<byte> Data { get; } = data;
}
