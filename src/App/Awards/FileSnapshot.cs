/*
 * Holds a named file's bytes and window count, and renders the byte length as B or KiB text.
 */
namespace App.Awards;

internal sealed record FileSnapshot(string FileName, byte[] Bytes, int WindowCount)
{
    public string SizeText
    {
        get
        {
            if (Bytes.Length >= 1_024)
            {
                return $"{(Bytes.Length / 1_024.0):0.0} KiB";
            }

            return $"{Bytes.Length} B";
        }
    }
}
