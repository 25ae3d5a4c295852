// Stand-in for the MediaToolkit library, which NuGet does not serve: only the members that
// MainWindow's export calls. Convert hands the work to FFMpegCore, which runs the ffmpeg program
// found on PATH; ffmpeg picks the formats by the file names' extensions (.wav is 16-bit PCM).
using System;
using FFMpegCore;
using MediaToolkit.Model;
using MediaToolkit.Options;

namespace MediaToolkit
{
    public class Engine : IDisposable
    {
        /// <summary>Overwrites the output, and throws when ffmpeg fails.</summary>
        public void Convert(MediaFile input, MediaFile output, ConversionOptions options)
        {
            FFMpegArguments.FromFileInput(input.Filename)
                .OutputToFile(output.Filename, true, o =>
                {
                    if (options.AudioBitRate.HasValue)
                        o.WithAudioBitrate(options.AudioBitRate.Value / 1000);
                    if (options.AudioSampleRate.HasValue)
                        o.WithAudioSamplingRate((int)options.AudioSampleRate.Value);
                })
                .ProcessSynchronously();
        }

        public void Dispose()
        {
        }
    }
}

namespace MediaToolkit.Model
{
    public class MediaFile
    {
        public string Filename { get; set; }
    }
}

namespace MediaToolkit.Options
{
    public class ConversionOptions
    {
        /// <summary>Bits per second.</summary>
        public int? AudioBitRate { get; set; }
        public AudioSampleRate? AudioSampleRate { get; set; }
    }

    public enum AudioSampleRate
    {
        Hz44100 = 44100,
    }
}
