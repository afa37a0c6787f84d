/*
 * Contract for a smart card connection. It connects with a SHARE mode and PROTOCOL, and sends
 * commands either as raw byte buffers or as class, instruction, P1, P2 and Le with optional data.
 * It can also read attributes, the protocol, the name and the serial number, and raise insertion
 * and removal events.
 */
using Zalrodex.Readers.PCSC;
using System.Text.Json.Serialization;

namespace Zalrodex.Interfaces;

public delegate void CardInsertedEventHandler();
public delegate void CardRemovedEventHandler();

public interface ISmartCard
{
    event CardInsertedEventHandler OnCardInserted;
    event CardRemovedEventHandler OnCardRemoved;
    void StartCardEvents();
    void StopCardEvents();
    bool Connect(SHARE ShareMode, PROTOCOL PreferredProtocols);
    bool Reconnect(SHARE ShareMode, PROTOCOL PreferredProtocols, DISCONNECT Disposition);
    void Disconnect(DISCONNECT Disposition);
    bool Transmit(byte[] pbSendBuffer, uint cbSendLength, byte[] pbRecvBuffer, ref uint pcbRecvLength);
    PCSCResponse Transmit(byte cla, byte Ins, byte P1, byte P2, int Le, byte[]? Data = null);
    byte[] GetAttribute(uint AttribId);
    PROTOCOL GetProtocol();
    string? GetName();
    string? GetSerialNumber();
}
