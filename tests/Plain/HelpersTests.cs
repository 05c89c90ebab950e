/*
 * The screenshot chunking, the PNG size read and the recording file name cleaning.
 */
using MeetingControl.Helpers;
using Xunit;

namespace MeetingControl.Tests;

/// <summary>
/// Stateless tests: no fixture is shared, and each case builds its own input.
/// </summary>
public class HelpersTests
{
    [Theory]
    [InlineData(2 * TransferChunks.ChunkSize, 2, TransferChunks.ChunkSize)]
    [InlineData(2 * TransferChunks.ChunkSize + 5, 3, 5)]
    public void Split_gives_Count_chunks_in_order_that_rebuild_the_data(int length, int count, int lastSize)
    {
        // The array is 7 bytes longer than length, so the last assertion shows Split stops at
        // length and not at the end of the array.
        var data = new byte[length + 7]; // bytes past length are not sent
        new Random(1).NextBytes(data);

        var chunks = TransferChunks.Split(data, length).ToList();

        // For example, 2 × ChunkSize + 5 bytes gives two full chunks and a 5-byte last chunk,
        // while an exact multiple gives no empty trailing chunk.
        Assert.Equal(count, TransferChunks.Count(length));
        Assert.Equal(count, chunks.Count);
        Assert.All(chunks.SkipLast(1), c => Assert.Equal(TransferChunks.ChunkSize, c.Length));
        Assert.Equal(lastSize, chunks[^1].Length);
        Assert.Equal(data[..length], chunks.SelectMany(c => c.ToByteArray()).ToArray());
    }

    [Fact]
    public void PngSize_reads_the_IHDR_size_and_refuses_other_data()
    {
        // The PNG signature, an IHDR chunk of length 13, then width and height as big-endian
        // 32-bit values, 0x0780 = 1920 and 0x0438 = 1080.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, .. "IHDR"u8,
                      0, 0, 0x07, 0x80, 0, 0, 0x04, 0x38, 8, 6, 0, 0, 0];
        Assert.True(PngSize.TryRead(png, out var w, out var h));
        Assert.Equal((1920, 1080), (w, h));

        byte[] jpeg = [0xFF, 0xD8, 0xFF, 0xE0, .. new byte[40]];
        Assert.False(PngSize.TryRead(jpeg, out w, out h));
        Assert.Equal((0, 0), (w, h));
        // Twenty bytes end inside the width field, so TryRead fails on too little data.
        Assert.False(PngSize.TryRead(png[..20], out _, out _));
    }

    [Fact]
    public void RecordingFileName_strips_paths_and_bad_characters_and_falls_back()
    {
        // Parent-path dots, slashes, the colon, the question mark and the newline are removed, and
        // the trailing space is trimmed.
        Assert.Equal("etcpasswd Team call", RecordingFileName.Sanitize("../etc/passwd Team: call?\n", "X"));
        Assert.Equal(RecordingFileName.MaxLength, RecordingFileName.Sanitize(new string('a', 500), "X").Length);
        // A name left empty after cleaning falls back to the default it is given.
        Assert.Equal("VideoRecording", RecordingFileName.Sanitize(" /.. ", RecordingFileName.DefaultFor(true)));
        Assert.Equal("AudioRecording", RecordingFileName.Sanitize(null, RecordingFileName.DefaultFor(false)));
    }
}
