// Small replacement for the PCSC library (not served by any registry here), handing on to pcsclite:
// a monitor watching one reader with SCardGetStatusChange on its own thread and context, raising
// Initialized with the first state, then CardInserted and CardRemoved when a card comes or goes.
using System.Runtime.InteropServices;

namespace PCSC.Monitoring;

public class MonitorFactory
{
    public static MonitorFactory Instance { get; } = new();

    public ISCardMonitor Create(SCardScope scope) => new SCardMonitor(scope);
}

public class CardStatusEventArgs(SCRState state) : EventArgs
{
    public SCRState State { get; } = state;
}

public interface ISCardMonitor : IDisposable
{
    event EventHandler<CardStatusEventArgs> CardInserted;
    event EventHandler<CardStatusEventArgs> CardRemoved;
    event EventHandler<CardStatusEventArgs> Initialized;
    void Start(string readerName);
    void Cancel();
}

internal class SCardMonitor : ISCardMonitor
{
    // The wait is cut into slices so that a Cancel arriving between two waits is still seen.
    private const int WaitSliceMs = 1000;

    private readonly nint _context;
    private bool _established;
    private Thread? _thread;
    private volatile bool _cancelled;

    public event EventHandler<CardStatusEventArgs>? CardInserted;
    public event EventHandler<CardStatusEventArgs>? CardRemoved;
    public event EventHandler<CardStatusEventArgs>? Initialized;

    public SCardMonitor(SCardScope scope)
    {
        PcscLite.Check(PcscLite.SCardEstablishContext((nuint)(int)scope, IntPtr.Zero, IntPtr.Zero, out _context));
        _established = true;
    }

    public void Start(string readerName)
    {
        _cancelled = false;
        _thread = new Thread(Watch) { IsBackground = true };
        _thread.Start(readerName);
    }

    /// <summary>
    /// Runs until Cancel or until pcsclite fails (reader unknown, service stopped). The event
    /// counter pcsclite keeps in the upper half of the state is handed back on each wait.
    /// </summary>
    private void Watch(object? readerName)
    {
        var reader = Marshal.StringToCoTaskMemUTF8((string)readerName!);
        try
        {
            var state = new PcscLite.SCARD_READERSTATE { szReader = reader, rgbAtr = new byte[33] };
            var initialized = false;
            var present = false;
            while (!_cancelled)
            {
                var rc = PcscLite.SCardGetStatusChange(_context, WaitSliceMs, ref state, 1);
                if (PcscLite.ToError(rc) == SCardError.Timeout)
                {
                    continue;
                }
                if (rc != 0 || _cancelled)
                {
                    return;
                }
                state.dwCurrentState = state.dwEventState;
                var flags = (SCRState)(int)(state.dwEventState & 0xFFFF) & ~SCRState.Changed;
                var now = flags.HasFlag(SCRState.Present);
                if (!initialized)
                {
                    initialized = true;
                    Initialized?.Invoke(this, new CardStatusEventArgs(flags));
                }
                else if (now && !present)
                {
                    CardInserted?.Invoke(this, new CardStatusEventArgs(flags));
                }
                else if (!now && present)
                {
                    CardRemoved?.Invoke(this, new CardStatusEventArgs(flags));
                }
                present = now;
            }
        }
        finally
        {
            Marshal.FreeCoTaskMem(reader);
        }
    }

    /// <summary>Stops the watching thread (at once through SCardCancel, else within a wait slice).</summary>
    public void Cancel()
    {
        _cancelled = true;
        if (_established)
        {
            PcscLite.SCardCancel(_context);
        }
        if (_thread != null && _thread != Thread.CurrentThread)
        {
            _thread.Join();
        }
        _thread = null;
    }

    public void Dispose()
    {
        Cancel();
        if (_established)
        {
            _established = false;
            PcscLite.SCardReleaseContext(_context);
        }
    }
}
