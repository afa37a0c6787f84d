// Small replacement for the PCSC library (not served by any registry here), handing on to pcsclite:
// the exceptions raised for failed pcsclite calls, one for each code that PCSCReader tells apart.
using System.Runtime.InteropServices;

namespace PCSC.Exceptions;

public class PCSCException : Exception
{
    public SCardError SCardError { get; }

    public PCSCException(SCardError error)
        : base(Marshal.PtrToStringUTF8(PcscLite.pcsc_stringify_error((nint)(uint)error)))
    {
        SCardError = error;
    }

    internal static PCSCException For(SCardError error) => error switch
    {
        SCardError.UnpoweredCard => new UnpoweredCardException(error),
        SCardError.UnresponsiveCard => new UnresponsiveCardException(error),
        SCardError.ReaderUnavailable => new ReaderUnavailableException(error),
        SCardError.UnknownReader => new UnknownReaderException(error),
        SCardError.InvalidValue => new InvalidValueException(error),
        _ => new PCSCException(error),
    };
}

public class UnpoweredCardException(SCardError error) : PCSCException(error);

public class UnresponsiveCardException(SCardError error) : PCSCException(error);

public class ReaderUnavailableException(SCardError error) : PCSCException(error);

public class UnknownReaderException(SCardError error) : PCSCException(error);

public class InvalidValueException(SCardError error) : PCSCException(error);
