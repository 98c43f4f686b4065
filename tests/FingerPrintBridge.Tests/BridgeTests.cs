/*
 * Each test runs the built bridge as its own process through BridgeRunner, passing the reader list
 * and a finger image path as environment settings, so tests share nothing but the static stroke
 * tables. Capture draws strokes into a binary PGM in a temp file, runs --capture and requires
 * success. The capture test decodes the returned PNG with DecodePng and compares it with the
 * drawing placed top-left on a white sensor-sized image. The match tests feed features from such
 * captures back in as probe and candidates.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Xunit;
using static FingerPrintBridge.Tests.BridgeRunner;

namespace FingerPrintBridge.Tests;

public class BridgeTests
{
    /// <summary>
    /// Each entry is name=serial; the listing test shows the name used as both id and name, with
    /// the number as serial.
    /// </summary>
    const string Readers = "Reader A=1001;Reader B=1002";
    /// <summary>
    /// The sensor is 57 columns and 72 rows larger than the finger image, so the returned image has
    /// a white margin on the right and bottom.
    /// </summary>
    const int SensorWidth = 357, SensorHeight = 392, FingerWidth = 300, FingerHeight = 320;
    // Dark strokes (x, y, width, height) on white, a different set for each finger.
    static readonly int[][] FingerOne = { new[] { 40, 60, 160, 6 }, new[] { 100, 100, 6, 150 }, new[] { 150, 150, 110, 6 } };
    /// <summary>
    /// Every stroke must fit inside the 300 by 320 finger image; for example, the first stroke here
    /// spans columns 30 to 279.
    /// </summary>
    static readonly int[][] FingerTwo = { new[] { 30, 200, 250, 6 }, new[] { 220, 30, 6, 150 } };

    /// <summary>
    /// Bounds are not checked: a stroke past the right edge spills into the next row, and one past
    /// the bottom throws.
    /// </summary>
    static byte[] Draw(int[][] strokes, int width, int height)
    {
        var pixels = Enumerable.Repeat((byte)255, width * height).ToArray();
        foreach (var s in strokes)
            for (int y = s[1]; y < s[1] + s[3]; y++)
                for (int x = s[0]; x < s[0] + s[2]; x++) pixels[y * width + x] = 20;
        return pixels;
    }

    static JsonElement Capture(int[][] strokes, params string[] args)
    {
        // The temp file already exists but is empty; the finally block removes it even when an
        // assertion fails.
        string path = Path.GetTempFileName();
        try
        {
            // Binary PGM header with a comment line, then one byte per pixel in row order.
            File.WriteAllBytes(path, Encoding.ASCII.GetBytes($"P5\n# finger\n{FingerWidth} {FingerHeight}\n255\n")
                .Concat(Draw(strokes, FingerWidth, FingerHeight)).ToArray());
            // Extra arguments such as --device follow --capture.
            var (exitCode, json) = RunJson(Readers, path, new[] { "--capture" }.Concat(args).ToArray());
            Assert.Equal(0, exitCode);
            Assert.True(json.GetProperty("success").GetBoolean());
            return json;
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>The palette indices of an 8-bit PNG, row by row.</summary>
    static (int Width, int Height, byte[] Pixels) DecodePng(byte[] png)
    {
        int width = 0, height = 0;
        var idat = new MemoryStream();
        // Chunks start after the 8-byte signature; each is a 4-byte length, 4-byte type, data and
        // 4-byte CRC, hence the step of 12 plus the length.
        for (int i = 8; i < png.Length; i += 12 + BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(i)))
        {
            string type = Encoding.ASCII.GetString(png, i + 4, 4);
            if (type == "IHDR") (width, height) = (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(i + 8)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(i + 12)));
            // The zlib stream may be split over several IDAT chunks, so their data is joined
            // before decompressing.
            if (type == "IDAT") idat.Write(png, i + 8, BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(i)));
        }
        idat.Position = 0;
        var raw = new MemoryStream();
        using (var zlib = new ZLibStream(idat, CompressionMode.Decompress)) zlib.CopyTo(raw);
        // One byte per pixel is assumed, and every row is prefixed by a filter byte, giving a
        // stride of width + 1.
        byte[] rows = raw.ToArray(), pixels = new byte[width * height];
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                // Left, above and upper-left neighbours count as 0 outside the image.
                int a = x > 0 ? pixels[y * width + x - 1] : 0, b = y > 0 ? pixels[(y - 1) * width + x] : 0;
                int c = x > 0 && y > 0 ? pixels[(y - 1) * width + x - 1] : 0, p = a + b - c;
                int paeth = Math.Abs(p - a) <= Math.Abs(p - b) && Math.Abs(p - a) <= Math.Abs(p - c) ? a : Math.Abs(p - b) <= Math.Abs(p - c) ? b : c;
                // Filter types 1 to 4 are Sub, Up, Average and Paeth; anything else adds nothing.
                int predictor = rows[y * (width + 1)] switch { 1 => a, 2 => b, 3 => (a + b) / 2, 4 => paeth, _ => 0 };
                // The sum wraps modulo 256: with Sub, a left pixel of 200 and a stored byte of 100
                // give 300, stored as 44.
                pixels[y * width + x] = (byte)(rows[y * (width + 1) + 1 + x] + predictor);
            }
        }
        return (width, height, pixels);
    }

    [Fact]
    public void Help_PrintsUsageAndExitsZero()
    {
        var (exitCode, stdout) = Run(null, null, "--help");
        Assert.Equal(0, exitCode);
        // The spacing must match the usage text exactly.
        Assert.Contains("--list-devices            List available fingerprint devices", stdout);
        Assert.Contains("--candidate <id> <features>  Candidate features for comparison (can be multiple)", stdout);
    }

    [Fact]
    public void NoCommandAndUnknownCommand_ExitOne()
    {
        Assert.Equal(1, Run(null, null).ExitCode);
        Assert.Equal(1, Run(null, null, "--bogus").ExitCode);
    }

    [Fact]
    public void Match_WithoutProbeOrCandidate_FailsWithMessage()
    {
        var (exitCode, json) = RunJson(null, null, "--match", "--candidate", "a", "AAAA");
        Assert.Equal(1, exitCode);
        Assert.False(json.GetProperty("success").GetBoolean());
        Assert.StartsWith("No probe features provided", json.GetProperty("error").GetString());

        (exitCode, json) = RunJson(null, null, "--match", "--probe", "AAAA");
        Assert.Equal(1, exitCode);
        Assert.False(json.GetProperty("success").GetBoolean());
        Assert.StartsWith("No candidate features provided", json.GetProperty("error").GetString());
    }

    [Fact]
    public void Match_SkipsCandidatesThatFailToDecodeOrCompare()
    {
        // "!!!" is not valid Base64 and 40 zero bytes decode but are no template; both candidates
        // are skipped, leaving no match and a score of 0.
        var (exitCode, json) = RunJson(null, null, "--match", "--probe", "AAAA",
            "--candidate", "notBase64", "!!!", "--candidate", "notTemplate", Convert.ToBase64String(new byte[40]));
        Assert.Equal(0, exitCode);
        Assert.True(json.GetProperty("success").GetBoolean());
        Assert.Equal(JsonValueKind.Null, json.GetProperty("matchedCandidateId").ValueKind);
        Assert.Equal(0, json.GetProperty("score").GetInt32());
    }

    [Fact]
    public void ListDevices_ListsEveryReaderInOrder()
    {
        var (exitCode, json) = RunJson(Readers, null, "--list-devices");
        Assert.Equal(0, exitCode);
        Assert.True(json.GetProperty("success").GetBoolean());
        var devices = json.GetProperty("devices").EnumerateArray()
            .Select(d => (d.GetProperty("id").GetString()!, d.GetProperty("name").GetString()!, d.GetProperty("serial").GetString()!));
        Assert.Equal(new[] { ("Reader A", "Reader A", "1001"), ("Reader B", "Reader B", "1002") }, devices);
    }

    [Fact]
    public void ListDevices_WithNoReader_ListsNone()
    {
        var (exitCode, json) = RunJson(null, null, "--list-devices");
        Assert.Equal(0, exitCode);
        Assert.True(json.GetProperty("success").GetBoolean());
        Assert.Equal(0, json.GetProperty("devices").GetArrayLength());
    }

    [Fact]
    public void Capture_WithoutFinger_TimesOut()
    {
        // The finger path names a file that does not exist, so nothing is ever laid on the reader.
        var (exitCode, json) = RunJson(Readers, Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".pgm"), "--capture", "--timeout", "300");
        Assert.Equal(1, exitCode);
        Assert.StartsWith("Capture timed out", json.GetProperty("error").GetString());
    }

    [Fact]
    public void Capture_UnknownDevice_FailsToOpen()
    {
        // Reader C is not among the configured readers.
        var (exitCode, json) = RunJson(Readers, null, "--capture", "--device", "Reader C");
        Assert.Equal(1, exitCode);
        Assert.StartsWith("Failed to open device", json.GetProperty("error").GetString());
    }

    [Fact]
    public void Capture_ReturnsTheImageAsLaidAndItsTemplate()
    {
        var json = Capture(FingerOne, "--device", "Reader B");
        string image = json.GetProperty("image").GetString()!;
        Assert.StartsWith("data:image/png;base64,", image);
        var (width, height, pixels) = DecodePng(Convert.FromBase64String(image.Substring("data:image/png;base64,".Length)));
        Assert.Equal((SensorWidth, SensorHeight), (width, height));
        var finger = Draw(FingerOne, FingerWidth, FingerHeight);
        // Index i is column i % 357 and row i / 357; for example, column 310 is beyond the
        // finger's 300 columns, so 255 is expected.
        var expected = Enumerable.Range(0, SensorWidth * SensorHeight).Select(i =>
            i % SensorWidth < FingerWidth && i / SensorWidth < FingerHeight ? finger[i / SensorWidth * FingerWidth + i % SensorWidth] : (byte)255);
        Assert.Equal(expected, pixels);

        byte[] features = Convert.FromBase64String(json.GetProperty("features").GetString()!);
        // The features must start with the finger minutiae record marker.
        Assert.Equal("FMR\0", Encoding.ASCII.GetString(features, 0, 4));
        // Byte 29 must be nonzero; the message reads it as the minutiae count.
        Assert.True(features[29] > 0, "no minutiae");
        Assert.Equal(JsonValueKind.Number, json.GetProperty("quality").ValueKind);
    }

    [Fact]
    public void Match_PicksTheSameFinger()
    {
        // Two separate captures of the same drawing, plus one of a different drawing.
        string probe = Capture(FingerOne).GetProperty("features").GetString()!;
        string same = Capture(FingerOne).GetProperty("features").GetString()!;
        string other = Capture(FingerTwo).GetProperty("features").GetString()!;

        // The wrong finger is listed first, so choosing "same" shows the best candidate wins
        // rather than the first.
        var (exitCode, json) = RunJson(null, null, "--match", "--probe", probe, "--candidate", "other", other, "--candidate", "same", same);
        Assert.Equal(0, exitCode);
        Assert.Equal("same", json.GetProperty("matchedCandidateId").GetString());
        Assert.True(json.GetProperty("isMatch").GetBoolean());
        Assert.True(json.GetProperty("score").GetInt32() < 21474);

        (exitCode, json) = RunJson(null, null, "--match", "--probe", probe, "--candidate", "other", other);
        Assert.Equal(0, exitCode);
        Assert.False(json.GetProperty("isMatch").GetBoolean());
    }
}
