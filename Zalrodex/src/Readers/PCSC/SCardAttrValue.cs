namespace Zalrodex.Readers.PCSC;

/// <summary>
/// PC/SC reader attribute ids (class &lt;&lt; 16 | tag) read with ISmartCard.GetAttribute.
/// </summary>
public static class SCardAttrValue
{
    public const uint VENDOR_NAME = 0x00010100;
    public const uint VENDOR_IFD_VERSION = 0x00010102;
    public const uint VENDOR_IFD_SERIAL_NO = 0x00010103;
    public const uint ATR_STRING = 0x00090303;
}
