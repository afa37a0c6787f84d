/*
 * Wraps one named PC/SC reader. Each instance establishes its own System-scope context, reads the
 * reader's serial number at construction, and keeps at most one card connection whose protocol
 * selects the PCI used to send APDUs. A PC/SC monitor turns insertion and removal into the
 * OnCardInserted and OnCardRemoved events, waiting 2 seconds before reporting an insertion.
 * Connect or Reconnect must succeed before Transmit. Most failures are logged and returned as
 * false, null or an empty array, while raw Transmit and some Disconnect failures are rethrown.
 */
using Zalrodex.Interfaces;
using PCSC;
using PCSC.Exceptions;
using PCSC.Monitoring;
using System;
using System.Text;
using System.Threading;

namespace Zalrodex.Readers.PCSC;

/// <summary>
///  This class interacts with PCSC Readers
/// </summary>

internal class PCSCReader : ISmartCard
{
    public event CardInsertedEventHandler OnCardInserted;

    public event CardRemovedEventHandler OnCardRemoved;

    // Product serial number
    private readonly string _readerSerialNo;

    // Product name
    private readonly string _readerName;

    // Handle of the card connection
    private IntPtr _cardHandle = IntPtr.Zero;

    /// <summary>
    /// Null until Connect succeeds and again after Disconnect; raw Transmit and Reconnect use it
    /// directly.
    /// </summary>
    private ICardReader? _cardConnection;

    private ISCardMonitor _monitor;

    /// <summary>
    /// Updated from the connection by Connect and Reconnect; raw Transmit picks its PCI from this
    /// value.
    /// </summary>
    private PROTOCOL _currentProtocol = PROTOCOL.T0;
    
    /// <summary>
    /// The wait applied before reading the serial number and before raising insertion events.
    /// </summary>
    private const int WAIT_TIME = 2000; // In ms

    private readonly string _logName;

    // Context to ensure that these readers object has its own context, to fix problems when reconnecting
    public readonly ISCardContext _readersContext;

    public PCSCReader(string r)
    {
        _readersContext = ContextFactory.Instance.Establish(SCardScope.System);
        _readerName = r;
        // Acquire electric serial number
        _readerSerialNo = ReadSerialNumber();        
        // _logName is assigned only after ReadSerialNumber returns, so messages logged during that
        // call lack the prefix.
        _logName = "[PCSCReader][" + _readerSerialNo + "]";
    }

    ~PCSCReader()
    {
        // The finalizer cuts card power, stops monitoring and then disposes the context.
        Disconnect(DISCONNECT.Unpower);
        StopCardEvents();
        _readersContext?.Dispose();
    }

    private string ReadSerialNumber()
    { 
        try
        {
            // Connects in direct mode, which reaches the reader without needing a card, and reads
            // the vendor serial attribute, then leaves the card as it was. If Connect fails,
            // GetAttribute returns an empty array and the serial becomes an empty string.
            Thread.Sleep(WAIT_TIME);
            Connect(SHARE.Direct, PROTOCOL.Undefined);
            var sn = GetAttribute(PCSC.SCardAttrValue.VENDOR_IFD_SERIAL_NO);
            Disconnect(DISCONNECT.Leave);
            return Encoding.Default.GetString(sn);
        }
        catch (Exception e)
        {
            Console.WriteLine($"{_logName} GetSerialNumber exception {e.Message}{e.StackTrace}");
            return "";
        }
    }


    /// <summary>
    /// Retrieve the product serial number
    /// </summary>
    /// <returns></returns>
    public string GetSerialNumber()
    {
        return _readerSerialNo;
    }

    public void StartCardEvents()
    {
        _monitor = MonitorFactory.Instance.Create(SCardScope.System);
        _monitor.CardInserted += (sender, args) =>
        {
            // Insertion is reported 2 s after the monitor sees it, and the handler blocks for that
            // whole time.
            Thread.Sleep(WAIT_TIME);
            CardInserted();
        };

        _monitor.CardRemoved += (sender, args) =>
        {
            CardRemoved();
        };

        _monitor.Initialized += (sender, args) =>
        {
            Console.WriteLine($"{_logName} MonitorInitialized! with status {args.State}");
            switch (args.State)
            {
                // Only these exact flag combinations count as present; a state with any further
                // flag set goes to default and raises CardRemoved.
                case SCRState.Present | SCRState.Unpowered:
                case SCRState.Present | SCRState.Exclusive:
                case SCRState.Present | SCRState.InUse:
                case SCRState.Present | SCRState.Mute:
                case SCRState.Present:
                    {
                        // Duplicate CardInserted event to ensure that ReadersListener processes this reader
                        Thread.Sleep(WAIT_TIME);
                        CardInserted();
                        break;
                    }
                default:
                    CardRemoved();
                    break;
            }
        };

        // Monitoring covers only this reader's name.
        _monitor.Start(_readerName);
    }

    public void StopCardEvents()
    {
        // Nothing to stop when the card events were never started.
        _monitor?.Cancel();
        _monitor?.Dispose();
    }

    public bool Connect(SHARE shareMode, PROTOCOL preferredProtocols)
    {
        try
        {
            _cardConnection = _readersContext.ConnectReader(
                _readerName,
                shareMode,
                preferredProtocols);
            // The protocol and handle are stored only when ConnectReader returns; each exception
            // type is logged and turned into false.
            _currentProtocol = _cardConnection.Protocol;
            _cardHandle = _cardConnection.CardHandle.Handle;
        }
        catch (UnpoweredCardException)
        {
            Console.WriteLine($"{_logName} Trying connect with reader unpowered");
            return false;
        }
        catch (UnresponsiveCardException)
        {
            Console.WriteLine($"{_logName} The card is not responding to a reset");
            return false;
        }
        catch (ReaderUnavailableException)
        {
            Console.WriteLine($"{_logName} Reader is not Recognized");
            return false;
        }
        catch (UnknownReaderException)
        {
            Console.WriteLine($"{_logName} Reader not available");
            return false;
        }
        catch (PCSCException exception)
        {
            Console.WriteLine($"{_logName} Card exception: {exception.Message}{exception.SCardError}");
            return false;
        }
        catch (Exception e)
        {
            Console.WriteLine($"{_logName} Reader exception {e.Message}{e.StackTrace}");
            return false;
        }

        return true;
    }

    public bool Reconnect(SHARE shareMode, PROTOCOL preferredProtocols, DISCONNECT disposition)
    {
        try
        {
            _cardConnection.Reconnect(
                shareMode,
                preferredProtocols,
                disposition);
            // The negotiated protocol is stored, and Transmit picks its PCI from this value. If
            // there is no connection, the call fails and returns false.
            _currentProtocol = _cardConnection.Protocol;
            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine($"{_logName} Reconnect exception {e.Message}{e.StackTrace}");
            return false;
        }
    }

    /// <summary>
    /// This does nothing when not connected. After success, _cardConnection is null and _cardHandle is
    /// zero.
    /// </summary>
    public void Disconnect(DISCONNECT disposition)
    {
        try
        {
            if (_cardConnection == null)
            {
                return;
            }
            _cardConnection.Disconnect(disposition);
            _cardConnection.Dispose();
            _cardConnection = null;
            _cardHandle = IntPtr.Zero;
        }
        catch (InvalidValueException e)
        {
            // With Leave or Unpower, InvalidValueException is taken to mean the connection is
            // already gone, so the state is cleared and nothing is thrown; other dispositions
            // rethrow.
            if ((disposition == DISCONNECT.Leave) || (disposition == DISCONNECT.Unpower))
            {
                Console.WriteLine($"{_logName} has been disconnected");
                
                if (_cardConnection != null)
                {
                    _cardConnection.Dispose();
                    _cardConnection = null;
                }

                _cardHandle = IntPtr.Zero;
            }
            else
            {
                Console.WriteLine($"{_logName} Disconnect exception {e.Message}{e.StackTrace}");
                throw;
            }
        }
        catch (Exception e)
        {
            // Any other failure still clears the connection state before rethrowing, so a later
            // Connect starts from nothing.
            Console.WriteLine($"{_logName} Disconnect exception {e.Message}{e.StackTrace}");
            _cardConnection?.Dispose();
            _cardConnection = null;
            _cardHandle = IntPtr.Zero;
            throw;
        }
    }

    public bool Transmit(byte[] pbSendBuffer, uint cbSendLength, byte[] pbRecvBuffer, ref uint pcbRecvLength)
    {
        try
        {
            // pcbRecvLength carries the buffer capacity in and the received byte count out.
            pcbRecvLength = (uint)_cardConnection.Transmit(
                SCardPCI.GetPci(_currentProtocol),
                pbSendBuffer,
                (int)cbSendLength,
                IntPtr.Zero,
                pbRecvBuffer,
                (int)pcbRecvLength);

            return true;
        }
        catch (Exception e)
        {
            Console.WriteLine($"{_logName} Transmit exception {e.Message}{e.StackTrace}");
            // Rethrown, unlike most methods here; the APDU overload below catches it.
            throw;
        }
    }

    public PCSCResponse Transmit(byte cla, byte ins, byte p1, byte p2, int le, byte[]? data = null)
    {
        try
        {
            byte[] sendBuffer;
            byte[] recvBuffer = new byte[512];
            uint recvBufferSize = (uint)recvBuffer.Length;

            // Without data, the command is the 4-byte header plus Le when le is nonzero: 00 B0 00
            // 00 with le 16 gives 00 B0 00 00 10, while le 0 sends only the header.
            if (data == null)
            {
                sendBuffer = new byte[4 + ((le != 0) ? 1 : 0)];
                if (0 != le) sendBuffer[4] = (byte)le;
            }
            else
            {
                // With data, the command is header, Lc, then the data, and le is ignored; 3 data
                // bytes give an 8-byte command whose byte 4 is 03.
                sendBuffer = new byte[5 + data.Length];
                for (var k = 0; k < data.Length; k++)
                {
                    sendBuffer[5 + k] = data[k];
                }
                sendBuffer[4] = (byte)data.Length;
            }

            sendBuffer[0] = cla;
            sendBuffer[1] = ins;
            sendBuffer[2] = p1;
            sendBuffer[3] = p2;
            
            Transmit(sendBuffer, (uint)sendBuffer.Length, recvBuffer, ref recvBufferSize);

            // The reply is trimmed to the byte count the card returned, which includes the
            // trailing status word.
            var response = new byte[recvBufferSize];

            for (var k = 0; k < recvBufferSize; k++)
            {
                response[k] = recvBuffer[k];
            }

            return new PCSCResponse(response);
        }
        catch (Exception e)
        {
            Console.WriteLine(_logName + " Transmit exception " + e.Message + e.StackTrace);
            // Callers get null on any failure, including when there is no connection.
            return null;
        }
    }

    public byte[] GetAttribute(uint attribId)
    {
        byte[] pbAttr;
        try
        {
            // Returns an empty array when not connected or when the read fails.
            pbAttr = _cardConnection != null ? _cardConnection.GetAttrib((SCardAttribute)attribId) : [];
        }
        catch (Exception e)
        {
            Console.WriteLine(_logName + " GetAttribute exception " + e.Message + e.StackTrace);

            pbAttr = [];
        }

        return pbAttr;
    }

    public PROTOCOL GetProtocol()
    {
        return _currentProtocol;
    }

    public string GetName()
    {
        return _readerName;
    }

    private void CardInserted()
    {
        OnCardInserted?.Invoke();
    }

    private void CardRemoved()
    {
        OnCardRemoved?.Invoke();
    }
}
