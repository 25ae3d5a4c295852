/*
 * Reads and writes PCM WAV data held as two separate 16-bit channel arrays plus a header struct.
 * ReadFrom walks the file's chunks, takes the format from "fmt " and de-interleaves "data" into
 * BodyLeft and BodyRight, copying mono into both. WriteTo interleaves the two arrays back into
 * stereo 16-bit data behind a 44-byte header. It computes both size fields from the bodies and
 * writes the format fields from Header as they stand. InitHeaderByBody sets those format fields
 * for 16-bit stereo, so a new body must be paired with a call to it before writing.
 */
using System.IO;
using System.Text;

namespace Mabocchi
{
    internal class Wave
    {
        /// <summary>
        /// Header is a struct field, so InitHeaderByBody and ReadFrom assign its fields in place.
        /// </summary>
        public FileHeader Header;
        /// <summary>
        /// Each array holds one value per frame for one channel; mono input is copied into both.
        /// </summary>
        public short[] BodyLeft { get; set; } = new short[0];
        public short[] BodyRight { get; set; } = new short[0];

        /// <summary>
        /// Starts with empty bodies and a 16-bit stereo 44100 Hz header, which ReadFrom then
        /// overwrites field by field.
        /// </summary>
        public Wave()
        {
            InitHeaderByBody(44100);
        }

        /// <summary>
        /// Fills a 16-bit two-channel PCM header for the current bodies. At 44100 Hz, BytePerSec is
        /// 44100 × 4 = 176400 and BlockSize is 4, two channels of two bytes each. DataChunkSize is
        /// twice the total sample count of both arrays, so 1000 frames per channel give 4000 bytes.
        /// PlayTimeMsec is left at zero here.
        /// </summary>
        public void InitHeaderByBody(int samplingRate)
        {
            Header.RiffHeader = "RIFF";
            Header.FileSize = BodyLeft.Length + BodyRight.Length + 36;
            Header.WaveHeader = "WAVE";
            Header.FormatChunk = "fmt ";
            Header.FormatChunkSize = 16;
            Header.FormatID = 1;
            Header.Channel = 2;
            Header.SamplingRate = samplingRate;
            Header.BytePerSec = samplingRate * 4;
            Header.BlockSize = 4;
            Header.BitPerSample = 16;
            Header.DataChunk = "data";
            Header.DataChunkSize = (BodyLeft.Length + BodyRight.Length) * 2;
            Header.PlayTimeMsec = 0;
        }

        /// <summary>
        /// Parses a WAV file chunk by chunk until both "fmt " and "data" have been read, skipping
        /// other chunks by their size, and returns a Wave whose two bodies have the same length.
        /// </summary>
        public static Wave ReadFrom(string filePath)
        {
            Wave wave = new Wave();
            using (FileStream fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                BinaryReader d_in = new BinaryReader(fs);                                                       // Read in bytes in little endian order.
                wave.Header.RiffHeader = Encoding.ASCII.GetString(d_in.ReadBytes(4));                           // Contains letters "RIFF" in ASCII form
                wave.Header.FileSize = System.BitConverter.ToInt32(d_in.ReadBytes(4), 0);			            // This is the size of the entire file in bytes minus 8 bytes
                wave.Header.WaveHeader = Encoding.ASCII.GetString(d_in.ReadBytes(4));                           // Contains letters "WAVE"
                bool fmtReaded = false;
                bool dataReaded = false;
                // The loop accepts the chunks in either order, but "data" is decoded with the
                // Channel and BitPerSample already in Header, so "data" before "fmt " would use
                // the constructor's 16-bit stereo defaults.
                while (!fmtReaded || !dataReaded)
                {
                    string maybeFormatChunk = Encoding.ASCII.GetString(d_in.ReadBytes(4));	// Either "fmt " or "data"
                    // Chunk IDs are compared after lowercasing, so their case does not matter.
                    if (maybeFormatChunk.ToLower() == "fmt ")                                                 // "fmt " chunk
                    {
                        wave.Header.FormatChunk = maybeFormatChunk;		                                    // Letters "fmt "
                        wave.Header.FormatChunkSize = System.BitConverter.ToInt32(d_in.ReadBytes(4), 0);	    // 16 for PCM.  This is the size of the rest of the Subchunk which follows this number;
                        wave.Header.FormatID = System.BitConverter.ToInt16(d_in.ReadBytes(2), 0);		            // PCM = 1 (i.e. Linear quantization). Values other than 1 indicate some form of compression.
                        wave.Header.Channel = System.BitConverter.ToInt16(d_in.ReadBytes(2), 0);		        // Mono = 1, Stereo = 2, etc.
                        wave.Header.SamplingRate = System.BitConverter.ToInt32(d_in.ReadBytes(4), 0);			// 8000, 44100, etc.
                        wave.Header.BytePerSec = System.BitConverter.ToInt32(d_in.ReadBytes(4), 0);			    // = SampleRate * NumChannels * BitsPerSample/8
                        wave.Header.BlockSize = System.BitConverter.ToInt16(d_in.ReadBytes(2), 0);			    // = NumChannels * BitsPerSample/8 The number of bytes for one sample including all channels.
                        wave.Header.BitPerSample = System.BitConverter.ToInt16(d_in.ReadBytes(2), 0);		        // 8 bits = 8, 16 bits = 16, etc

                        // Skips any format bytes beyond the 16 just read; an 18-byte chunk causes
                        // 2 extra bytes to be skipped.
                        for (int i = 16; i < wave.Header.FormatChunkSize; i++)
                        {
                            d_in.ReadBytes(1);
                        }

                        fmtReaded = true;
                        continue;
                    }
                    else if (maybeFormatChunk.ToLower() == "data")                              // "data" chunk
                    {
                        wave.Header.DataChunk = maybeFormatChunk;		                            // Letters "data"
                        // The frame count is the byte count divided by the bytes per frame: 176400
                        // bytes of 16-bit stereo give 176400 / (2 × 2) = 44100 frames per channel.
                        wave.Header.DataChunkSize = System.BitConverter.ToInt32(d_in.ReadBytes(4), 0);	// DataChunkSize = NumSamples * NumChannels * BitsPerSample/8, This is the number of bytes in the data.
                                                                                                        // You can also think of this as the size of the read of the subchunk following this number.

                        // Store PCM data.
                        wave.BodyLeft = new short[wave.Header.DataChunkSize / (wave.Header.BitPerSample / 8 * wave.Header.Channel)];
                        wave.BodyRight = new short[wave.Header.DataChunkSize / (wave.Header.BitPerSample / 8 * wave.Header.Channel)];

                        // Only 16-bit and 8-bit samples are decoded; other widths leave both
                        // arrays zero-filled.
                        if (wave.Header.BitPerSample == 16)
                        {
                            var bytes = d_in.ReadBytes(wave.Header.DataChunkSize);
                            if (wave.Header.Channel == 1)
                            {
                                // Mono: each 16-bit sample goes into both channels, so the result
                                // always has two channels.
                                for (int i = 0, j = 0; i < bytes.Length; i += 2, j++)
                                    wave.BodyLeft[j] = wave.BodyRight[j] = System.BitConverter.ToInt16(bytes, i);
                            }
                            else if (wave.Header.Channel == 2)
                            {
                                // Stereo frames are interleaved left then right: left samples
                                // start at byte 0 and right samples at byte 2, each stepping 4
                                // bytes per frame.
                                for (int i = 0, j = 0; i < bytes.Length; i += 4, j++)
                                    wave.BodyLeft[j] = System.BitConverter.ToInt16(bytes, i);
                                for (int i = 2, j = 0; i < bytes.Length; i += 4, j++)
                                    wave.BodyRight[j] = System.BitConverter.ToInt16(bytes, i);
                            }
                        }
                        else if (wave.Header.BitPerSample == 8)
                        {
                            var bytes = d_in.ReadBytes(wave.Header.DataChunkSize);
                            if (wave.Header.Channel == 1)
                            {
                                // Each 8-bit byte's value 0..255 is stored as it is in a short.
                                for (int i = 0, j = 0; i < bytes.Length; i++, j++)
                                    wave.BodyLeft[j] = wave.BodyRight[j] = bytes[i];
                            }
                            else if (wave.Header.Channel == 2)
                            {
                                for (int i = 0, j = 0; i < bytes.Length; i += 2, j++)
                                    wave.BodyLeft[j] = bytes[i];
                                for (int i = 1, j = 0; i < bytes.Length; i += 2, j++)
                                    wave.BodyRight[j] = bytes[i];
                            }
                        }
                        // Duration in whole milliseconds, truncated; 44100 frames at 44100 Hz give
                        // 1000.
                        wave.Header.PlayTimeMsec = (int)((double)wave.BodyLeft.Length / wave.Header.SamplingRate * 1000);
                        dataReaded = true;
                        continue;
                    }
                    else // ヘッダチャンクのみで構成されるチャンクは読み飛ばす。(チャンクサイズ情報のみ格納)
                    {
                        // Reads the 4-byte size of an unrecognised chunk and skips that many
                        // bytes; a short read or a size that is not positive skips nothing more.
                        byte[] chunk = d_in.ReadBytes(4);									// チャンクのサイズを読む
                        if (chunk.Length == 4)
                        {
                            int iChunk = System.BitConverter.ToInt32(chunk, 0);           // チャンクサイズ
                            if (0 < iChunk)
                            {
                                d_in.ReadBytes(iChunk);									// 不要であるため読み飛ばす
                            }
                        }
                    }
                }
            }
            return wave;
        }

        /// <summary>
        /// Writes the RIFF and format fields and then the "data" header followed by interleaved
        /// 16-bit samples. The two size fields are computed from the bodies here and not taken from
        /// Header.
        /// </summary>
        public void WriteTo(Stream stream)
        {
            // Left sample i occupies bytes 4i and 4i+1 and right sample i bytes 4i+2 and 4i+3, so
            // for i = 1 that is bytes 4–5 and 6–7; the layout expects both bodies to have the same
            // length.
            var body = new byte[(BodyLeft.Length + BodyRight.Length) * 2];
            for (int i = 0; i < BodyLeft.Length; i++)
            {
                byte[] left_byte = System.BitConverter.GetBytes(BodyLeft[i]);

                for (int j = 0; j < left_byte.Length; j++)
                {
                    body[i * 2 * 2 + j] = left_byte[j];
                }
            }
            for (int i = 0; i < BodyRight.Length; i++)
            {
                byte[] right_byte = System.BitConverter.GetBytes(BodyRight[i]);
                for (int j = 0; j < right_byte.Length; j++)
                {
                    body[2 + i * 2 * 2 + j] = right_byte[j];
                }
            }

            WriteString(stream, Header.RiffHeader);
            // 36 covers everything between this size field and the sample bytes: "WAVE", the
            // 24-byte "fmt " chunk and the 8-byte "data" chunk header.
            WriteUint(stream, 4, (uint)(body.Length + 36));
            WriteString(stream, Header.WaveHeader);
            WriteString(stream, Header.FormatChunk);
            WriteUint(stream, 4, (uint)Header.FormatChunkSize);
            WriteUint(stream, 2, (uint)Header.FormatID);
            WriteUint(stream, 2, (uint)Header.Channel);
            WriteUint(stream, 4, (uint)Header.SamplingRate);
            WriteUint(stream, 4, (uint)Header.BytePerSec);
            WriteUint(stream, 2, (uint)Header.BlockSize);
            WriteUint(stream, 2, (uint)Header.BitPerSample);
            WriteString(stream, Header.DataChunk);
            WriteUint(stream, 4, (uint)body.Length);
            stream.Write(body, 0, body.Length);
        }

        /// <summary>
        /// Writes the string's ASCII bytes with no length or terminator, so chunk IDs must already
        /// be four characters.
        /// </summary>
        private static void WriteString(Stream stream, string s)
        {
            byte[] ba = Encoding.ASCII.GetBytes(s);
            stream.Write(ba, 0, ba.Length);
        }

        /// <summary>
        /// Writes only the first length bytes of the 4-byte value; on a little-endian machine these
        /// are the low-order bytes, so a length of 2 writes a 16-bit field such as Channel.
        /// </summary>
        private static void WriteUint(Stream stream, int length, uint value)
        {
            byte[] ba = System.BitConverter.GetBytes(value);
            stream.Write(ba, 0, length);
        }

        /// <summary>
        /// Mirrors the fields of a canonical PCM WAV header; PlayTimeMsec is computed on reading
        /// and FileSize is stored, but WriteTo writes neither.
        /// </summary>
        public struct FileHeader
        {
            public string RiffHeader;
            public int FileSize;
            public string WaveHeader;
            public string FormatChunk;
            public int FormatChunkSize;
            public short FormatID;
            public short Channel;
            public int SamplingRate;
            public int BytePerSec;
            public short BlockSize;
            public short BitPerSample;
            public string DataChunk;
            public int DataChunkSize;
            public int PlayTimeMsec;
        }
    }
}
