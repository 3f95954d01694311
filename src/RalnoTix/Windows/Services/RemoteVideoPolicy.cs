/*
 * Picks encode sizes for remote viewing, resamples BGRA frames to them and turns remote pointer
 * coordinates into 0–1 fractions. EncodeSize chooses the target size, and RemoteFrameScaler.Scale
 * fills it. Scale reuses its output buffer and its column table between calls while the sizes stay
 * the same.
 */
namespace RalnoTix.Windows.Services;

internal static class RemoteVideoPolicy
{
    /// <summary>
    /// Null or zero means use the automatic value. Any other value is clamped to min..max, so 5000
    /// with a range of 1..4096 gives 4096.
    /// </summary>
    internal static int Limit(uint? value, int automatic, int min, int max) =>
        value is null or 0 ? automatic : (int)Math.Clamp(value.Value, (uint)min, (uint)max);

    /// <summary>
    /// Scales the frame so its longer side equals longEdge and rounds each side down to an even
    /// number of at least 16, so 1920x1080 at 1280 gives 1280x720. A longEdge of zero or less, or
    /// one not below the frame's longer side, keeps the source size made even.
    /// </summary>
    internal static (int Width, int Height) EncodeSize(int width, int height, int longEdge)
    {
        var edge = Math.Max(width, height);
        int Scale(int size) => Math.Max(16, (int)Math.Round(size * (double)longEdge / edge) & ~1);
        return longEdge <= 0 || longEdge >= edge ? (width & ~1, height & ~1) : (Scale(width), Scale(height));
    }

    /// <summary>
    /// A null or non-finite coordinate falls back to the centre, 0.5. A logical coordinate is
    /// divided by extent (400 of 800 gives 0.5); otherwise the value is already taken as a
    /// fraction.
    /// </summary>
    internal static float InputFraction(float? coordinate, float extent, bool logical) =>
        Math.Clamp(coordinate is { } value && float.IsFinite(value) ? logical && extent > 0 ? value / extent : value : 0.5f, 0, 1);
}

internal sealed class RemoteFrameScaler
{
    private byte[] _output = [];
    private int _sourceWidth;
    private int[] _columns = [];

    public byte[] Scale(byte[] bgra, int width, int height, int targetW, int targetH)
    {
        if (width == targetW && height - targetH <= 1) return bgra;
        var needed = checked(targetW * targetH * 4);
        if (_output.Length < needed) _output = new byte[needed];
        // A source exactly one column wider is cropped row by row instead of resampled.
        if (width - targetW == 1 && height - targetH <= 1)
        {
            for (var y = 0; y < targetH; y++)
                Buffer.BlockCopy(bgra, y * width * 4, _output, y * targetW * 4, targetW * 4);
            return _output;
        }
        if (_sourceWidth != width || _columns.Length != targetW)
        {
            _sourceWidth = width;
            _columns = new int[targetW];
            for (var x = 0; x < targetW; x++) _columns[x] = Position(x, width, targetW);
        }
        // Maps an output pixel centre to a source position in 8.8 fixed point, as ((pixel + 0.5) *
        // source / target - 0.5) * 256. Shrinking 4 pixels to 2 puts pixel 0 at 128, halfway
        // between source pixels 0 and 1.
        static int Position(int pixel, int source, int target) =>
            (int)((2L * pixel + 1) * source * 128L / target) - 128;

        var input = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(bgra);
        var output = System.Runtime.InteropServices.MemoryMarshal.Cast<byte, uint>(_output.AsSpan());
        for (var y = 0; y < targetH; y++)
        {
            var fy = Position(y, height, targetH);
            var row = (fy >> 8) * width;
            var nextRow = Math.Min(row + width, (height - 1) * width);
            for (var x = 0; x < targetW; x++)
            {
                var fx = _columns[x];
                var left = fx >> 8;
                var right = Math.Min(left + 1, width - 1);
                var top = Blend(input[row + left], input[row + right], (uint)(fx & 255));
                var bottom = Blend(input[nextRow + left], input[nextRow + right], (uint)(fx & 255));
                output[y * targetW + x] = Blend(top, bottom, (uint)(fy & 255));
            }
        }
        return _output;
    }

    /// <summary>
    /// Mixes two BGRA pixels, giving b a share of weight/256. Blue is handled with red and green
    /// with alpha, one multiply per pair, and the masks keep channels from spilling into each
    /// other.
    /// </summary>
    private static uint Blend(uint a, uint b, uint weight)
    {
        const uint mask = 0x00FF00FFu;
        var even = (a & mask) * (256 - weight) + (b & mask) * weight;
        var odd = ((a >> 8) & mask) * (256 - weight) + ((b >> 8) & mask) * weight;
        return ((even >> 8) & mask) | (odd & 0xFF00FF00u);
    }
}
