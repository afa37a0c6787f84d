/*
 * Holds one rack frame, made of a channel, a command byte and a payload, and turns it into the
 * byte layout that LisleMux's receive state machine parses.
 */
using Zalrodex.Readers.PCSC;

namespace Zalrodex.Readers.Lisle;

public class LislePacket
{
    /// <summary>
    /// Both properties read the same command byte, split into two bit fields by InstructionMask and
    /// StatusMask.
    /// </summary>
    public InstructionCode InstructionCode
    {
        get
        {
            return (InstructionCode)(command & LisleConst.InstructionMask);
        }
    }

    public StatusResponseCode StatusResponseCode
    {
        get
        {

            return (StatusResponseCode)(command & LisleConst.StatusMask);
        }
    }

    public byte channel;
    public byte command;
    public byte[] data;

    public LislePacket(byte channel, byte command, byte[] data)
    {
        this.channel = channel;
        this.command = command;
        this.data = data;
    }

    public LislePacket(byte channel, byte command)
    {
        this.channel = channel;
        this.command = command;
        this.data = new byte[0];
    }

    static byte calculateChecksum(byte[] bytes)
    {
        int value = 0;
        foreach (byte b in bytes)
        {
            value += b;
        }
        // Chosen so that all frame bytes sum to 0 modulo 256; a sum that is already 0 modulo 256
        // gives (byte)256, which is 0.
        return (byte)(256 - (value % 256));
    }

    public byte[] serialize()
    {
        // The layout is sync, channel, length, command, payload, then checksum; the length
        // occupies a single byte.
        var res = new byte[1 + 1 + 1 + 1 + data.Length + 1];
        // The start byte the receive state machine waits for.
        res[0] = LisleConst.SyncByte;
        res[1] = channel;
        res[2] = (byte)data.Length;
        res[3] = command;
        Array.Copy(data, 0, res, 4, data.Length);
        // The last byte of res is still 0 here, so the checksum covers sync through payload only.
        res[4 + data.Length] = calculateChecksum(res);
        return res;
    }

    public override String ToString()
    {
        string res = "Chan:" + channel + " CMD: " + this.InstructionCode + " Status: " + this.StatusResponseCode;
        if (data.Length > 0) { res += " Data: " + Parser.BytesToHex(data); }
        return res;
    }
}
