using System;
using System.IO;
using System.IO.Compression;
using Monitoring;
using Xunit;

namespace Monitoring.Tests
{
    public class StreamDecoderTests
    {
        [Fact]
        public void DecodeStreamInflatesThePayloadToItsEnd()
        {
            // Random bytes barely compress, so the inflater runs out of buffered input partway and
            // returns short reads before the end of the data.
            byte[] original = new byte[40000];
            new Random(7).NextBytes(original);
            var packed = new MemoryStream();
            // The first header byte, inverted, flags deflate (0x8); the other three are skipped.
            packed.Write(new byte[] { unchecked((byte)~0x08), 0, 0, 0 }, 0, 4);
            using (var deflater = new DeflateStream(packed, CompressionMode.Compress, true))
                deflater.Write(original, 0, original.Length);
            packed.Position = 0;

            Assert.Equal(original, StreamDecoder.DecodeStream(97L, packed));
        }
    }
}
