/*
 * Computes the reflected CRC-32 over byte spans with eight precomputed 256-entry tables. Append
 * consumes 8 bytes per step, then single bytes for the remainder.
 */
using System.Buffers.Binary;

namespace BelneDor.Services.Games;

internal static class ZipIeeeCrc32
{
    private static readonly uint[] Tables = BuildTables();

    /// <summary>
    /// Advances the register passed in with no initial or final inversion. In each 8-byte step the
    /// first byte uses table 7 and the last uses table 0, because table k accounts for k following
    /// bytes. An empty span returns current unchanged.
    /// </summary>
    internal static uint Append(uint current, ReadOnlySpan<byte> bytes)
    {
        var tables = Tables;
        while (bytes.Length >= 8)
        {
            var one = BinaryPrimitives.ReadUInt32LittleEndian(bytes) ^ current;
            var two = BinaryPrimitives.ReadUInt32LittleEndian(bytes[4..]);
            current = tables[(7 * 256) + (byte)one] ^
                      tables[(6 * 256) + (byte)(one >> 8)] ^
                      tables[(5 * 256) + (byte)(one >> 16)] ^
                      tables[(4 * 256) + (byte)(one >> 24)] ^
                      tables[(3 * 256) + (byte)two] ^
                      tables[(2 * 256) + (byte)(two >> 8)] ^
                      tables[(1 * 256) + (byte)(two >> 16)] ^
                      tables[(0 * 256) + (byte)(two >> 24)];
            bytes = bytes[8..];
        }

        foreach (var value in bytes)
        {
            current = tables[(byte)(current ^ value)] ^ (current >> 8);
        }

        return current;
    }

    /// <summary>
    /// Table 0 is the bytewise table built with the constant. Table k advances table k-1's entry by
    /// one zero byte, so tables[k*256+i] is byte i followed by k zero bytes.
    /// </summary>
    private static uint[] BuildTables()
    {
        var tables = new uint[8 * 256];
        for (var index = 0; index < 256; index++)
        {
            var value = (uint)index;
            for (var bit = 0; bit < 8; bit++)
            {
                value = (value & 1) is 0 ? value >> 1 : 0xEDB88320 ^ (value >> 1);
            }

            tables[index] = value;
        }

        for (var index = 0; index < 256; index++)
        {
            var value = tables[index];
            for (var table = 1; table < 8; table++)
            {
                value = tables[(byte)value] ^ (value >> 8);
                tables[table * 256 + index] = value;
            }
        }

        return tables;
    }
}
