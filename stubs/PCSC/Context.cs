// Small replacement for the PCSC library (not served by any registry here), handing on to pcsclite:
// the context (SCardEstablishContext) and the card connection (SCardConnect) with the calls the
// service makes on them. Share modes, protocols and dispositions are the service's own enums, whose
// values are pcsclite's.
using System.Runtime.InteropServices;
using System.Text;
using Zalrodex;

namespace PCSC;

public class ContextFactory
{
    public static ContextFactory Instance { get; } = new();

    public ISCardContext Establish(SCardScope scope) => new SCardContext(scope);
}

public interface ISCardContext : IDisposable
{
    string[] GetReaders();
    ICardReader ConnectReader(string readerName, SHARE mode, PROTOCOL preferredProtocol);
    void Release();
}

public interface ICardReader : IDisposable
{
    PROTOCOL Protocol { get; }
    CardHandle CardHandle { get; }
    int Transmit(IntPtr sendPci, byte[] sendBuffer, int sendBufferLength, IntPtr receivePci, byte[] receiveBuffer, int receiveBufferLength);
    byte[] GetAttrib(SCardAttribute attributeId);
    void Reconnect(SHARE mode, PROTOCOL preferredProtocol, DISCONNECT initialExecution);
    void Disconnect(DISCONNECT disconnectExecution);
}

/// <summary>The pcsclite card handle (SCARDHANDLE) of a connection.</summary>
public class CardHandle(IntPtr handle)
{
    public IntPtr Handle { get; } = handle;
}

/// <summary>pcsclite's own protocol control blocks (g_rgSCardT0Pci, g_rgSCardT1Pci).</summary>
public static class SCardPCI
{
    private static readonly IntPtr Lib = NativeLibrary.Load("libpcsclite.so.1");

    public static IntPtr GetPci(PROTOCOL protocol) => protocol switch
    {
        PROTOCOL.T0 => NativeLibrary.GetExport(Lib, "g_rgSCardT0Pci"),
        PROTOCOL.T1 => NativeLibrary.GetExport(Lib, "g_rgSCardT1Pci"),
        _ => throw new ArgumentException("No PCI for protocol " + protocol, nameof(protocol)),
    };
}

internal class SCardContext : ISCardContext
{
    private readonly nint _context;
    private bool _established;

    public SCardContext(SCardScope scope)
    {
        PcscLite.Check(PcscLite.SCardEstablishContext((nuint)(int)scope, IntPtr.Zero, IntPtr.Zero, out _context));
        _established = true;
    }

    /// <summary>The reader names; none when pcsclite has no reader.</summary>
    public string[] GetReaders()
    {
        var length = PcscLite.AutoAllocate;
        var rc = PcscLite.SCardListReaders(_context, IntPtr.Zero, out var readers, ref length);
        if (PcscLite.ToError(rc) == SCardError.NoReadersAvailable)
        {
            return [];
        }
        PcscLite.Check(rc);
        var names = new byte[length];
        Marshal.Copy(readers, names, 0, names.Length);
        PcscLite.SCardFreeMemory(_context, readers);
        // A multi-string: names each ended by a NUL, the list by another NUL.
        return Encoding.UTF8.GetString(names).Split('\0', StringSplitOptions.RemoveEmptyEntries);
    }

    public ICardReader ConnectReader(string readerName, SHARE mode, PROTOCOL preferredProtocol)
    {
        PcscLite.Check(PcscLite.SCardConnect(_context, readerName, (nuint)(int)mode, (nuint)(uint)preferredProtocol, out var card, out var active));
        return new CardReader(card, (PROTOCOL)(int)active);
    }

    public void Release()
    {
        if (_established)
        {
            _established = false;
            PcscLite.Check(PcscLite.SCardReleaseContext(_context));
        }
    }

    public void Dispose()
    {
        if (_established)
        {
            _established = false;
            PcscLite.SCardReleaseContext(_context);
        }
    }
}

internal class CardReader(nint card, PROTOCOL protocol) : ICardReader
{
    private bool _connected = true;

    public PROTOCOL Protocol { get; private set; } = protocol;

    public CardHandle CardHandle { get; } = new(card);

    /// <summary>Sends sendBufferLength bytes; returns the number of bytes received.</summary>
    public int Transmit(IntPtr sendPci, byte[] sendBuffer, int sendBufferLength, IntPtr receivePci, byte[] receiveBuffer, int receiveBufferLength)
    {
        var received = (nuint)receiveBufferLength;
        PcscLite.Check(PcscLite.SCardTransmit(card, sendPci, sendBuffer, (nuint)sendBufferLength, receivePci, receiveBuffer, ref received));
        return (int)received;
    }

    /// <summary>pcsclite hands over at most MAX_BUFFER_SIZE (264) bytes of an attribute.</summary>
    public byte[] GetAttrib(SCardAttribute attributeId)
    {
        var value = new byte[264];
        var length = (nuint)value.Length;
        var rc = PcscLite.SCardGetAttrib(card, (nuint)(uint)attributeId, value, ref length);
        // Some drivers (vpcd) give the ATR only under the IFD handler tag TAG_IFD_ATR (0x0303).
        if (rc != 0 && (uint)attributeId == 0x00090303)
        {
            length = (nuint)value.Length;
            rc = PcscLite.SCardGetAttrib(card, 0x0303, value, ref length);
        }
        PcscLite.Check(rc);
        return value[..(int)length];
    }

    public void Reconnect(SHARE mode, PROTOCOL preferredProtocol, DISCONNECT initialExecution)
    {
        PcscLite.Check(PcscLite.SCardReconnect(card, (nuint)(int)mode, (nuint)(uint)preferredProtocol, (nuint)(int)initialExecution, out var active));
        Protocol = (PROTOCOL)(int)active;
    }

    public void Disconnect(DISCONNECT disconnectExecution)
    {
        PcscLite.Check(PcscLite.SCardDisconnect(card, (nuint)(int)disconnectExecution));
        _connected = false;
    }

    /// <summary>A connection still open is closed with a reset of the card.</summary>
    public void Dispose()
    {
        if (_connected)
        {
            _connected = false;
            PcscLite.SCardDisconnect(card, (nuint)(int)DISCONNECT.Reset);
        }
    }
}
