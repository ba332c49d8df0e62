/*
 * Round-trips the mastering-display and light-level PNG chunks through Write and Read over
 * fixed-size buffers, and checks that Read throws InvalidDataException for a buffer one byte off.
 */
using System.IO;
using CymeFen.Png;
using Xunit;

namespace Tordavan.Tests;

public class PngChunkTests
{
    [Fact]
    public void MasteringDisplayChunkRoundTripsAndRefusesWrongLength()
    {
        var chunk = new MdcvChunk(35400, 14600, 8500, 39850, 6550, 2300, 15635, 16450, 10000000, 50);
        // 24 and 8 bytes are the lengths Read accepts; the 25 and 7 below are each one byte off.
        var bytes = new byte[24];
        chunk.Write(bytes);
        Assert.Equal(chunk, MdcvChunk.Read(bytes));
        Assert.Throws<InvalidDataException>(() => MdcvChunk.Read(new byte[25]));
    }

    [Fact]
    public void LightLevelChunkRoundTripsAndRefusesWrongLength()
    {
        var chunk = new ClliChunk(10000000, 4000000);
        var bytes = new byte[8];
        chunk.Write(bytes);
        Assert.Equal(chunk, ClliChunk.Read(bytes));
        Assert.Throws<InvalidDataException>(() => ClliChunk.Read(new byte[7]));
    }
}
