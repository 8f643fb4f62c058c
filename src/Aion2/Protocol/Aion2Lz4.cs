/*
 * Decodes one LZ4 block into a buffer of the caller-stated size and returns false instead of
 * throwing on malformed or oversized input. Each loop pass reads a token, copies its literals,
 * then copies a back-reference match out of the output already written. The last sequence ends
 * right after its literals.
 */
namespace AionDPS.Aion2.Protocol;

/// <summary>
/// Minimal LZ4 block decompressor for Aion 2 packet payloads.
/// Malformed input is rejected instead of throwing.
/// </summary>
public static class Aion2Lz4
{
    /// <summary>
    /// The cap is 1 MiB (1,048,576 bytes); a non-positive or larger expectedSize fails before
    /// anything is allocated.
    /// </summary>
    public const int MaxOutput = 1024 * 1024;

    /// <summary>
    /// Attempts a bounded LZ4 block decompression.
    ///
    /// The caller supplies the known decompressed size; output of any other size fails.
    /// </summary>
    public static bool TryDecompress(ReadOnlySpan<byte> source, int expectedSize, out byte[] result)
    {
        result = [];
        if (expectedSize is <= 0 or > MaxOutput)
            return false;

        var output = new byte[expectedSize];
        int outputPosition = 0;
        int inputPosition = 0;

        while (inputPosition < source.Length)
        {
            int token = source[inputPosition++];
            int literalLength = token >> 4;

            // A high nibble of 15 means extra length bytes follow: each 0xFF adds 255 and
            // continues, so 15 + 255 + 3 gives 273.
            if (literalLength == 15)
            {
                while (true)
                {
                    if (inputPosition >= source.Length)
                        return false;

                    int part = source[inputPosition++];
                    literalLength += part;
                    if (part != 0xFF)
                        break;
                }
            }

            // Both input and output room are checked before copying, so an oversized length cannot
            // overrun either span.
            if (literalLength > source.Length - inputPosition ||
                literalLength > expectedSize - outputPosition)
                return false;

            source.Slice(inputPosition, literalLength)
                  .CopyTo(output.AsSpan(outputPosition));

            inputPosition += literalLength;
            outputPosition += literalLength;

            // A final LZ4 sequence has no match section.
            if (inputPosition >= source.Length)
                break;

            if (inputPosition + 2 > source.Length)
                return false;

            // The offset is a little-endian 16-bit distance back from the current output position.
            int offset = source[inputPosition] | (source[inputPosition + 1] << 8);
            inputPosition += 2;

            int matchLength = token & 0x0F;
            if (matchLength == 15)
            {
                while (true)
                {
                    if (inputPosition >= source.Length)
                        return false;

                    int part = source[inputPosition++];
                    matchLength += part;
                    if (part != 0xFF)
                        break;
                }
            }

            // The stored match length omits the 4-byte minimum, so nibble 0 means 4 bytes.
            matchLength += 4;

            // A zero offset, or one reaching before the start of the output, is rejected.
            if (offset == 0 || offset > outputPosition ||
                matchLength > expectedSize - outputPosition)
                return false;

            // Copying byte by byte lets overlapping matches repeat a pattern; for example, offset
            // 1 with length 5 writes the last byte five more times.
            for (int i = 0; i < matchLength; i++)
            {
                output[outputPosition] = output[outputPosition - offset];
                outputPosition++;
            }
        }

        // Output that stops short of expectedSize also fails.
        if (outputPosition != expectedSize)
            return false;

        result = output;
        return true;
    }
}
