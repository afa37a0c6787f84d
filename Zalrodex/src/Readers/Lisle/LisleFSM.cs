/*
 * Carries one serial frame's parse state between bytes: the state number, channel, command,
 * declared length, write position, running checksum and a 512-byte payload buffer.
 */
namespace Zalrodex.Readers.Lisle;

internal struct LisleFSM
{
    public int pos = 0;
    public byte[] data;
    public int dataLen = 0;
    public byte channel = 0;
    public byte command = 0;
    public byte status = 0;
    public byte crc = 0;


    public LisleFSM()
    {
        pos = 0;
        dataLen = 0;
        channel = 0;
        command = 0;
        data = new byte[512];
        status = 0;
        crc = 0;
    }
}
