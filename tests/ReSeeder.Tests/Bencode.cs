/*
 * Builds bencoded bytes from plain values so tests can write .torrent files and know their exact
 * info bytes. Encode runs the recursive Write into a memory stream, and WriteTorrent wraps the
 * info dictionary with an announce key, writes the file, then encodes the info dictionary again on
 * its own so callers can SHA-1 it.
 */
using System.Text;

namespace ReSeeder.Tests;

/// <summary>Writes bencoded data for the .torrent files the tests build.</summary>
internal static class Bencode
{
    public static byte[] Encode(object value)
    {
        var ms = new MemoryStream();
        Write(ms, value);
        return ms.ToArray();
    }

    private static void Write(MemoryStream ms, object value)
    {
        switch (value)
        {
            // Strings are written as their UTF-8 bytes, so the length prefix counts bytes, not
            // characters.
            case string s: Write(ms, Encoding.UTF8.GetBytes(s)); break;
            case byte[] b: Ascii(ms, $"{b.Length}:"); ms.Write(b); break;
            case int or long: Ascii(ms, $"i{value}e"); break;
            // Must come before the general IEnumerable case, which a dictionary also matches; keys
            // are sorted ordinally, so "length" is written before "name".
            case IEnumerable<KeyValuePair<string, object>> dict:
                Ascii(ms, "d");
                foreach (var (k, v) in dict.OrderBy(p => p.Key, StringComparer.Ordinal)) { Write(ms, k); Write(ms, v); }
                Ascii(ms, "e");
                break;
            case System.Collections.IEnumerable list:
                Ascii(ms, "l");
                foreach (var item in list) Write(ms, item);
                Ascii(ms, "e");
                break;
        }
    }

    private static void Ascii(MemoryStream ms, string s) => ms.Write(Encoding.ASCII.GetBytes(s));

    /// <summary>Writes a .torrent with this info dictionary and announce URL; returns the info dictionary's bytes.</summary>
    public static byte[] WriteTorrent(string path, Dictionary<string, object> info, string announce)
    {
        File.WriteAllBytes(path, Encode(new Dictionary<string, object> { ["announce"] = announce, ["info"] = info }));
        return Encode(info);
    }
}
