/*
 * Builds a 26-character ULID string from the current UTC millisecond time and 80 random bits.
 * NewUlid packs a 48-bit big-endian timestamp and the random bytes into a 16-byte stack buffer.
 * EncodeBase32 then emits those 128 bits as 26 five-bit characters from Alphabet. Because the
 * timestamp comes first, IDs from later milliseconds sort after earlier ones. IDs made in the same
 * millisecond are ordered only by their random bits.
 */
using System.Security.Cryptography;

namespace CharitySync.Helpers;

/// <summary>
/// Generates a 26-char Crockford-base32 ULID from <see cref="DateTimeOffset.UtcNow"/>
/// plus 80 random bits.
/// </summary>
public static class UlidGenerator
{
    /// <summary>
    /// Digits come before letters and the letters are in ascending order, so ordinal string order
    /// follows the numeric order of the encoded value.
    /// </summary>
    private const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";

    public static string NewUlid()
    {
        // Bytes 0–5 hold the timestamp and bytes 6–15 hold the random part.
        Span<byte> bytes = stackalloc byte[16];

        // 48-bit big-endian millisecond timestamp in the first 6 bytes.
        long ms = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The byte casts keep only the low 48 bits of ms, so any higher bits are dropped.
        bytes[0] = (byte)(ms >> 40);
        bytes[1] = (byte)(ms >> 32);
        bytes[2] = (byte)(ms >> 24);
        bytes[3] = (byte)(ms >> 16);
        bytes[4] = (byte)(ms >> 8);
        bytes[5] = (byte)ms;

        // 80 bits of CSPRNG in the remaining 10 bytes.
        RandomNumberGenerator.Fill(bytes.Slice(6));

        return EncodeBase32(bytes);
    }

    private static string EncodeBase32(ReadOnlySpan<byte> data)
    {
        Span<char> result = stackalloc char[26];
        // Reassembles the 48-bit timestamp. Ten characters cover 50 bits, so the first character
        // holds only 3 data bits and is at most '7'.
        long high = ((long)data[0] << 40) |
                    ((long)data[1] << 32) |
                    ((long)data[2] << 24) |
                    ((long)data[3] << 16) |
                    ((long)data[4] << 8) |
                    (long)data[5];

        // Goes from the top bits down to keep the big-endian order. For example, ms = 1 encodes as
        // "0000000001".
        result[0] = Alphabet[(int)((high >> 45) & 0x1F)];
        result[1] = Alphabet[(int)((high >> 40) & 0x1F)];
        result[2] = Alphabet[(int)((high >> 35) & 0x1F)];
        result[3] = Alphabet[(int)((high >> 30) & 0x1F)];
        result[4] = Alphabet[(int)((high >> 25) & 0x1F)];
        result[5] = Alphabet[(int)((high >> 20) & 0x1F)];
        result[6] = Alphabet[(int)((high >> 15) & 0x1F)];
        result[7] = Alphabet[(int)((high >> 10) & 0x1F)];
        result[8] = Alphabet[(int)((high >> 5) & 0x1F)];
        result[9] = Alphabet[(int)(high & 0x1F)];

        // Bytes 6–13 form the first 64 random bits. The twelve characters below take bits 63 down
        // to 4.
        long low = ((long)data[6] << 56) |
                   ((long)data[7] << 48) |
                   ((long)data[8] << 40) |
                   ((long)data[9] << 32) |
                   ((long)data[10] << 24) |
                   ((long)data[11] << 16) |
                   ((long)data[12] << 8) |
                   (long)data[13];

        result[10] = Alphabet[(int)((low >> 59) & 0x1F)];
        result[11] = Alphabet[(int)((low >> 54) & 0x1F)];
        result[12] = Alphabet[(int)((low >> 49) & 0x1F)];
        result[13] = Alphabet[(int)((low >> 44) & 0x1F)];
        result[14] = Alphabet[(int)((low >> 39) & 0x1F)];
        result[15] = Alphabet[(int)((low >> 34) & 0x1F)];
        result[16] = Alphabet[(int)((low >> 29) & 0x1F)];
        result[17] = Alphabet[(int)((low >> 24) & 0x1F)];
        result[18] = Alphabet[(int)((low >> 19) & 0x1F)];
        result[19] = Alphabet[(int)((low >> 14) & 0x1F)];
        result[20] = Alphabet[(int)((low >> 9) & 0x1F)];
        result[21] = Alphabet[(int)((low >> 4) & 0x1F)];

        // Joins the 4 bits of low that were not yet encoded with bytes 14 and 15, giving 20 bits
        // for the last four characters (10 + 12 + 4 = 26).
        long lowTail = ((low & 0x0F) << 16) | ((long)data[14] << 8) | data[15];
        result[22] = Alphabet[(int)((lowTail >> 15) & 0x1F)];
        result[23] = Alphabet[(int)((lowTail >> 10) & 0x1F)];
        result[24] = Alphabet[(int)((lowTail >> 5) & 0x1F)];
        result[25] = Alphabet[(int)(lowTail & 0x1F)];

        return new string(result);
    }
}
