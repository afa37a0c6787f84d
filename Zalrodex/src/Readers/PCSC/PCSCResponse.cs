namespace Zalrodex.Readers.PCSC;

/// <summary>
/// A card's answer to one APDU: the data, then the status words SW1 SW2. An answer shorter than
/// the two status words has no data and status 0.
/// </summary>
public class PCSCResponse
{
    private readonly byte[] _answer;

    public PCSCResponse(byte[] answer)
    {
        _answer = answer;
    }

    public byte[] Data => _answer.Length < 2 ? [] : _answer[..^2];

    public byte SW1 => _answer.Length < 2 ? (byte)0 : _answer[^2];

    /// <summary>SW1 SW2 as one number, e.g. 0x9000.</summary>
    public int Status => _answer.Length < 2 ? 0 : (_answer[^2] << 8) | _answer[^1];

    public override string ToString()
    {
        return $"SW={Status:X4} Data={Convert.ToHexString(Data)}";
    }
}
