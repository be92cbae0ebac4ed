namespace DalraTec.Infrastructure.Dbf.Encoding;

/// <summary>
/// TCVN3 (TCVN 5712:1993, VN3): one byte per character, ASCII unchanged, the Vietnamese letters in
/// 0xA1-0xFE. VN3 has the seven plain capitals Ă Â Ê Ô Ơ Ư Đ but no toned capitals; those are
/// written with the lower-case byte, as the host's fonts show them.
/// </summary>
public static class Tcvn3Encoding
{
    /// <summary>
    /// Bytes 0xA0-0xFF, sixteen a row. '-' marks a byte VN3 leaves unused; it reads as its
    /// Latin-1 character.
    /// </summary>
    private const string High =
        "-ĂÂÊÔƠƯĐăâêôơưđ-" +
        "-----àảãáạ-ằẳẵắ-" +
        "------ặầẩẫấậè-ẻẽ" +
        "éẹềểễếệìỉ---ĩíịò" +
        "-ỏõóọồổỗốộờởỡớợù" +
        "-ủũúụừửữứựỳỷỹýỵ-";

    private static readonly Dictionary<char, byte> Bytes = BuildBytes();

    public static string GetString(byte[] bytes)
    {
        var chars = new char[bytes.Length];
        for (var i = 0; i < bytes.Length; i++)
        {
            var b = bytes[i];
            chars[i] = b < 0xA0 || High[b - 0xA0] == '-' ? (char)b : High[b - 0xA0];
        }
        return new string(chars);
    }

    /// <summary>
    /// The text is composed (NFC) first, so decomposed input still takes one byte per letter.
    /// A character with no byte becomes '?'.
    /// </summary>
    public static byte[] GetBytes(string text)
    {
        var composed = text.Normalize(System.Text.NormalizationForm.FormC);
        var bytes = new byte[composed.Length];
        for (var i = 0; i < composed.Length; i++)
        {
            var c = composed[i];
            bytes[i] = Bytes.TryGetValue(c, out var b) ? b
                : c is >= '\u00A0' and <= '\u00FF' && High[c - 0xA0] == '-' ? (byte)c
                : (byte)'?';
        }
        return bytes;
    }

    private static Dictionary<char, byte> BuildBytes()
    {
        var map = new Dictionary<char, byte>();
        for (var b = 0; b < 0x80; b++)
        {
            map[(char)b] = (byte)b;
        }
        for (var i = 0; i < High.Length; i++)
        {
            if (High[i] != '-')
            {
                map[High[i]] = (byte)(0xA0 + i);
            }
        }
        // Toned capitals take the byte of their lower-case letter; the plain capitals VN3 has
        // keep their own.
        foreach (var (c, b) in map.ToList())
        {
            map.TryAdd(char.ToUpperInvariant(c), b);
        }
        return map;
    }
}
