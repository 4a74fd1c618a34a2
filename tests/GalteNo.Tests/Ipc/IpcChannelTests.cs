/*
 * Feeds IpcChannel.ReadAsync hand-made frames from memory streams to pin down its end-of-stream
 * and malformed-frame behaviour.
 */
using GalteNo.TranslationIpc;

namespace GalteNo.Tests.Ipc;

public sealed class IpcChannelTests
{
    [Fact]
    public async Task Read_AtEndOfStream_ReturnsNull()
    {
        // An empty stream is a clean end rather than an error, so the reader returns null instead
        // of throwing.
        Assert.Null(await IpcChannel.ReadAsync(new MemoryStream(), CancellationToken.None));
    }

    [Theory]
    [InlineData("0200", typeof(EndOfStreamException))]               // header cut short
    [InlineData("0A0000007B", typeof(EndOfStreamException))]         // body cut short
    [InlineData("00000000", typeof(InvalidDataException))]           // zero length
    [InlineData("01000001", typeof(InvalidDataException))]           // one byte past MaxFrameBytes
    [InlineData("03000000616263", typeof(InvalidDataException))]     // "abc" is not JSON
    [InlineData("040000006E756C6C", typeof(InvalidDataException))]   // "null"
    public async Task Read_BadFrame_Throws(string frameHex, Type expected)
    {
        // Each hex string becomes the exact bytes of one frame, with nothing after it.
        var frame = new MemoryStream(Convert.FromHexString(frameHex));
        await Assert.ThrowsAsync(expected, () => IpcChannel.ReadAsync(frame, CancellationToken.None));
    }
}
