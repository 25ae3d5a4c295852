/*
 * Tests Wave's reading and writing by turning byte arrays into real files. Each test either builds
 * RIFF bytes by hand or writes a Wave to memory. Read saves those bytes to this instance's temp
 * path and parses them with Wave.ReadFrom, and Dispose deletes the file after the test. Build lets
 * a test vary the channels, bit depth, fmt block size and an extra chunk before data.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Mabocchi.Tests
{
    public class WaveTests : IDisposable
    {
        /// <summary>
        /// The random file name gives each test instance its own file.
        /// </summary>
        private readonly string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".wav");

        public void Dispose()
        {
            File.Delete(path);
        }

        private Wave Read(byte[] bytes)
        {
            File.WriteAllBytes(path, bytes);
            return Wave.ReadFrom(path);
        }

        /// <summary>A RIFF file with a fmt block of fmtSize bytes, and a LIST chunk before data when asked.</summary>
        private static byte[] Build(short channels, short bits, byte[] data, int fmtSize = 16, bool list = false)
        {
            var stream = new MemoryStream();
            var w = new BinaryWriter(stream);
            w.Write(Encoding.ASCII.GetBytes("RIFF"));
            // The RIFF size is written as 0, and the data chunk carries its own length.
            w.Write(0);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            w.Write(fmtSize);
            w.Write((short)1);
            w.Write(channels);
            w.Write(8000);
            // Byte rate is rate × channels × bytes per sample, so stereo 16-bit gives 8000 × 2 ×
            // 16 / 8 = 32000.
            w.Write(8000 * channels * bits / 8);
            w.Write((short)(channels * bits / 8));
            w.Write(bits);
            // Pads the fmt block out to fmtSize; a fmtSize below 16 makes a negative array length
            // and throws.
            w.Write(new byte[fmtSize - 16]);
            if (list)
            {
                w.Write(Encoding.ASCII.GetBytes("LIST"));
                // The size 4 covers only the "INFO" tag, so skipping the chunk by its size lands
                // on "data".
                w.Write(4);
                w.Write(Encoding.ASCII.GetBytes("INFO"));
            }
            w.Write(Encoding.ASCII.GetBytes("data"));
            w.Write(data.Length);
            w.Write(data);
            return stream.ToArray();
        }

        [Fact]
        public void StereoBodyWrittenAfterInitHeaderReadsBack()
        {
            var wave = new Wave
            {
                BodyLeft = Enumerable.Range(0, 441).Select(i => (short)(i * 70 - 15000)).ToArray(),
                BodyRight = Enumerable.Range(0, 441).Select(i => (short)(15000 - i * 70)).ToArray(),
            };
            wave.InitHeaderByBody(44100);
            var stream = new MemoryStream();
            wave.WriteTo(stream);

            var read = Read(stream.ToArray());

            // A 44-byte header plus 441 frames of two 16-bit samples gives 44 + 1764 = 1808 bytes.
            Assert.Equal(44 + 441 * 4, stream.Length);
            Assert.Equal(wave.BodyLeft, read.BodyLeft);
            Assert.Equal(wave.BodyRight, read.BodyRight);
            Assert.Equal(2, read.Header.Channel);
            Assert.Equal(44100, read.Header.SamplingRate);
            Assert.Equal(16, read.Header.BitPerSample);
            Assert.Equal(441 * 4, read.Header.DataChunkSize);
            // 441 frames at 44100 Hz last 10 ms.
            Assert.Equal(10, read.Header.PlayTimeMsec);
        }

        [Fact]
        public void MonoAndEightBitSamplesFillBothChannels()
        {
            // The samples are little-endian: 01 00 is 1, FF FF is -1 and 00 80 is -32768.
            var mono = Read(Build(1, 16, new byte[] { 0x01, 0x00, 0xFF, 0xFF, 0x00, 0x80 }));
            Assert.Equal(new short[] { 1, -1, short.MinValue }, mono.BodyLeft);
            Assert.Equal(mono.BodyLeft, mono.BodyRight);

            var eightBitMono = Read(Build(1, 8, new byte[] { 0, 128, 255 }));
            // 8-bit samples are expected as their raw unsigned values 0–255, not shifted around
            // zero.
            Assert.Equal(new short[] { 0, 128, 255 }, eightBitMono.BodyLeft);
            Assert.Equal(eightBitMono.BodyLeft, eightBitMono.BodyRight);

            // Stereo frames interleave, so the bytes alternate left, right, left, right.
            var eightBitStereo = Read(Build(2, 8, new byte[] { 10, 200, 20, 210 }));
            Assert.Equal(new short[] { 10, 20 }, eightBitStereo.BodyLeft);
            Assert.Equal(new short[] { 200, 210 }, eightBitStereo.BodyRight);
        }

        [Fact]
        public void UnknownChunkAndLongerFormatBlockAreSkipped()
        {
            // fmtSize 18 adds two padding bytes to fmt, and list puts a LIST chunk before data;
            // the reader must skip both to reach the samples.
            var read = Read(Build(2, 16, new byte[] { 1, 0, 2, 0, 3, 0, 4, 0 }, fmtSize: 18, list: true));

            Assert.Equal(new short[] { 1, 3 }, read.BodyLeft);
            Assert.Equal(new short[] { 2, 4 }, read.BodyRight);
            Assert.Equal(8000, read.Header.SamplingRate);
        }
    }
}
