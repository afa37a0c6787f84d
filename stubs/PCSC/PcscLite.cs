// Small replacement for the PCSC library (not served by any registry here), handing on to pcsclite:
// the calls into Debian's libpcsclite (libpcsclite.so.1). pcsclite's DWORD and LONG are C longs on
// Linux (64-bit on 64-bit Linux), so they are nuint and nint here; handles are LONGs too.
using System.Runtime.InteropServices;

namespace PCSC;

internal static class PcscLite
{
    private const string Lib = "libpcsclite.so.1";

    internal static readonly nuint AutoAllocate = nuint.MaxValue;

    [StructLayout(LayoutKind.Sequential)]
    internal struct SCARD_READERSTATE
    {
        public IntPtr szReader;
        public IntPtr pvUserData;
        public nuint dwCurrentState;
        public nuint dwEventState;
        public nuint cbAtr;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 33)]
        public byte[] rgbAtr;
    }

    [DllImport(Lib)] internal static extern nint SCardEstablishContext(nuint dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out nint phContext);
    [DllImport(Lib)] internal static extern nint SCardReleaseContext(nint hContext);
    [DllImport(Lib)] internal static extern nint SCardListReaders(nint hContext, IntPtr mszGroups, out IntPtr mszReaders, ref nuint pcchReaders);
    [DllImport(Lib)] internal static extern nint SCardFreeMemory(nint hContext, IntPtr pvMem);
    [DllImport(Lib)] internal static extern nint SCardConnect(nint hContext, [MarshalAs(UnmanagedType.LPUTF8Str)] string szReader, nuint dwShareMode, nuint dwPreferredProtocols, out nint phCard, out nuint pdwActiveProtocol);
    [DllImport(Lib)] internal static extern nint SCardReconnect(nint hCard, nuint dwShareMode, nuint dwPreferredProtocols, nuint dwInitialization, out nuint pdwActiveProtocol);
    [DllImport(Lib)] internal static extern nint SCardDisconnect(nint hCard, nuint dwDisposition);
    [DllImport(Lib)] internal static extern nint SCardTransmit(nint hCard, IntPtr pioSendPci, byte[] pbSendBuffer, nuint cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref nuint pcbRecvLength);
    [DllImport(Lib)] internal static extern nint SCardGetAttrib(nint hCard, nuint dwAttrId, byte[] pbAttr, ref nuint pcbAttrLen);
    [DllImport(Lib)] internal static extern nint SCardGetStatusChange(nint hContext, nuint dwTimeout, ref SCARD_READERSTATE rgReaderStates, nuint cReaders);
    [DllImport(Lib)] internal static extern nint SCardCancel(nint hContext);
    [DllImport(Lib)] internal static extern IntPtr pcsc_stringify_error(nint pcscError);

    /// <summary>pcsclite's LONG result as an SCardError (the codes are 0x801000xx).</summary>
    internal static SCardError ToError(nint rc) => (SCardError)(uint)rc;

    /// <summary>Throws the exception standing for a failed pcsclite call.</summary>
    internal static void Check(nint rc)
    {
        if (rc != 0)
        {
            throw Exceptions.PCSCException.For(ToError(rc));
        }
    }
}
