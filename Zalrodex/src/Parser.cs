using System.Text;

namespace Zalrodex;

/// <summary>
/// Small conversions shared by the connections, readers and the update path.
/// </summary>
public static class Parser
{
    /// <summary>
    /// Current Unix time in seconds; every interval and back-off is compared against it.
    /// </summary>
    public static uint time()
    {
        return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    }

    /// <summary>
    /// Turns both kinds of separator into the platform's and collapses repeated ones; a folder
    /// path also loses its trailing separator, so the same folder always reads the same.
    /// </summary>
    public static string FilePathClean(string path, bool isFolder)
    {
        var sep = Path.DirectorySeparatorChar;
        var sb = new StringBuilder(path.Length);
        foreach (var c in path.Replace('\\', sep).Replace('/', sep))
        {
            // A leading double separator is kept for UNC paths.
            if (c == sep && sb.Length > 1 && sb[^1] == sep) continue;
            sb.Append(c);
        }

        var clean = sb.ToString();
        if (isFolder && clean.Length > 1)
            clean = clean.TrimEnd(sep);
        return clean.Length == 0 ? sep.ToString() : clean;
    }

    public static void ByteArrayToFile(string path, byte[] bytes)
    {
        File.WriteAllBytes(path, bytes);
    }

    public static string BytesToHex(byte[] bytes)
    {
        return BytesToHex(bytes, bytes.Length);
    }

    /// <summary>
    /// Hex of the first length bytes, two upper-case digits each, separated by spaces.
    /// </summary>
    public static string BytesToHex(byte[] bytes, int length)
    {
        return BitConverter.ToString(bytes, 0, Math.Min(length, bytes.Length)).Replace('-', ' ');
    }
}
