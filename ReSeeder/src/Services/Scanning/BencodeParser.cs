using System.Collections.Generic;
using System.Text;

namespace ReSeeder.Services.Scanning;

/// <summary>
/// 순수 C# Bencode 파서. .torrent 파일 읽기 전용(Read-only).
/// Bencode는 BitTorrent의 데이터 직렬화 포맷.
/// 
/// bencode 타입:
///   - Dictionary: d...e
///   - List: l...e
///   - Integer: i<number>e
///   - Byte string: <length>:<data>
/// </summary>
public static class BencodeParser
{
    /// <summary>
    /// Parses only the first element, and any bytes after it are ignored.
    /// </summary>
    public static object Parse(byte[] data)
    {
        int index = 0;
        return ParseElement(data, ref index);
    }

    private static object ParseElement(byte[] data, ref int index)
    {
        // Nested parsers call back through here, so truncated input surfaces as this exception.
        if (index >= data.Length)
            throw new FormatException("Unexpected end of bencode data.");

        byte token = data[index];

        // Dictionary
        if (token == 'd')
        {
            return ParseDictionary(data, ref index);
        }

        // List
        if (token == 'l')
        {
            return ParseList(data, ref index);
        }

        // Integer
        if (token == 'i')
        {
            return ParseInteger(data, ref index);
        }

        // Byte string (digit start)
        if (token >= '0' && token <= '9')
        {
            return ParseByteString(data, ref index);
        }

        throw new FormatException($"Unexpected bencode token '{(char)token}' at position {index}.");
    }

    /// <summary>
    /// Returns an empty dictionary for "de". A later duplicate key overwrites the earlier value.
    /// </summary>
    private static Dictionary<string, object> ParseDictionary(byte[] data, ref int index)
    {
        index++; // skip 'd'
        var dict = new Dictionary<string, object>();

        // Without a closing 'e', parsing stops at the end of the data and returns what was read.
        while (index < data.Length && data[index] != 'e')
        {
            // Key is always a byte string
            var keyBytes = ParseByteString(data, ref index);
            // Keys are decoded as UTF-8, and invalid bytes become replacement characters.
            var key = Encoding.UTF8.GetString(keyBytes);

            // Value can be any element
            var value = ParseElement(data, ref index);
            dict[key] = value;
        }

        // A missing terminator is tolerated here rather than rejected.
        if (index < data.Length)
            index++; // skip 'e'

        return dict;
    }

    private static List<object> ParseList(byte[] data, ref int index)
    {
        index++; // skip 'l'
        var list = new List<object>();

        while (index < data.Length && data[index] != 'e')
        {
            list.Add(ParseElement(data, ref index));
        }

        if (index < data.Length)
            index++; // skip 'e'

        return list;
    }

    private static long ParseInteger(byte[] data, ref int index)
    {
        index++; // skip 'i'
        int start = index;
        while (index < data.Length && data[index] != 'e')
            index++;

        var numberStr = Encoding.ASCII.GetString(data, start, index - start);
        index++; // skip 'e'

        // Example: "i-42e" gives -42. Non-numeric or out-of-range text throws from long.Parse.
        return long.Parse(numberStr);
    }

    /// <summary>
    /// Example: "4:spam" puts the colon at 1 and length at 4, returns four bytes, and leaves index
    /// at 6.
    /// </summary>
    private static byte[] ParseByteString(byte[] data, ref int index)
    {
        // Read length prefix (digits ending with ':')
        int colonPos = index;
        while (colonPos < data.Length && data[colonPos] != ':')
            colonPos++;

        var lengthStr = Encoding.ASCII.GetString(data, index, colonPos - index);
        // A prefix that is not a valid int throws here before any copy.
        int length = int.Parse(lengthStr);

        index = colonPos + 1; // move past ':'
        // Checked before allocating, so a huge declared length fails fast instead of overrunning
        // the copy.
        if (length > data.Length - index)
            throw new FormatException($"Byte string length {length} at position {index} exceeds the data.");

        var result = new byte[length];
        Array.Copy(data, index, result, 0, length);
        index += length;

        return result;
    }

    /// <summary>
    /// 딕셔너리에서 문자열 값을 추출합니다.
    /// </summary>
    public static string? GetString(Dictionary<string, object> dict, string key)
    {
        // Getters return null when the key is absent or holds another type. Integers are long, and
        // strings are byte[].
        if (dict.TryGetValue(key, out var val) && val is byte[] bytes)
            return Encoding.UTF8.GetString(bytes);
        return null;
    }

    /// <summary>
    /// 딕셔너리에서 정수 값을 추출합니다.
    /// </summary>
    public static long? GetLong(Dictionary<string, object> dict, string key)
    {
        if (dict.TryGetValue(key, out var val) && val is long l)
            return l;
        return null;
    }

    /// <summary>
    /// 딕셔너리에서 바이트 배열 값을 추출합니다.
    /// </summary>
    public static byte[]? GetBytes(Dictionary<string, object> dict, string key)
    {
        if (dict.TryGetValue(key, out var val) && val is byte[] b)
            return b;
        return null;
    }

    /// <summary>
    /// 딕셔너리에서 하위 딕셔너리를 추출합니다.
    /// </summary>
    public static Dictionary<string, object>? GetDict(Dictionary<string, object> dict, string key)
    {
        if (dict.TryGetValue(key, out var val) && val is Dictionary<string, object> d)
            return d;
        return null;
    }

    /// <summary>
    /// 딕셔너리에서 리스트를 추출합니다.
    /// </summary>
    public static List<object>? GetList(Dictionary<string, object> dict, string key)
    {
        if (dict.TryGetValue(key, out var val) && val is List<object> l)
            return l;
        return null;
    }
}
