namespace Zalrodex;

/// <summary>
/// Bit flags; T0orT1 combines T0 and T1 so either can be negotiated.
/// </summary>
public enum PROTOCOL
{
    Undefined = 0x0000,
    T0 = 0x0001,
    T1 = 0x0002,
    Raw = 0x10000,  // not supported with lower drivers
    Default = unchecked((int)0x80000000),
    T0orT1 = T0 | T1,
}
