// Small replacement for the PCSC library (not served by any registry here), handing on to pcsclite:
// the enums the service uses, with pcsclite's values.
namespace PCSC;

public enum SCardScope
{
    System = 0x0002,
}

/// <summary>pcsclite result codes (SCARD_E_*, SCARD_W_*).</summary>
public enum SCardError : uint
{
    UnknownReader = 0x80100009,
    Timeout = 0x8010000A,
    InvalidValue = 0x80100011,
    ReaderUnavailable = 0x80100017,
    WriteTooMany = 0x80100028,
    NoReadersAvailable = 0x8010002E,
    UnresponsiveCard = 0x80100066,
    UnpoweredCard = 0x80100067,
}

/// <summary>Reader/card state flags of SCardGetStatusChange (SCARD_STATE_*).</summary>
[Flags]
public enum SCRState
{
    Unaware = 0x0000,
    Ignore = 0x0001,
    Changed = 0x0002,
    Unknown = 0x0004,
    Unavailable = 0x0008,
    Empty = 0x0010,
    Present = 0x0020,
    AtrMatch = 0x0040,
    Exclusive = 0x0080,
    InUse = 0x0100,
    Mute = 0x0200,
    Unpowered = 0x0400,
}

/// <summary>Reader attribute ids for SCardGetAttrib; the service passes its own ids through it.</summary>
public enum SCardAttribute
{
}
