// Stand-in for the native media plugin that the library loads into vvvv: its entry points, and the
// decoding work it does for Media, handed on to FFmpeg through FFMpegCore (ffmpeg and ffprobe on
// PATH). The media's state, clock, events and textures are Media's own.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;
using FFMpegCore;
using FFMpegCore.Pipes;

namespace ZenviNex.LanbeNia
{
    public static class NativeDll
    {
        /// <summary>
        /// What a probe finds in a file; a file with no video stream has HasVideo false.
        /// </summary>
        public class MediaInfo
        {
            public bool HasVideo;
            public string VideoCodec;
            public string VideoCodecTag;
            public string VideoPixelFormat;
            public int VideoWidth;
            public int VideoHeight;
            public float VideoFramerate;
            public int VideoNumFrames;
            public float DurationSeconds;
            public bool HasAudio;
            public int AudioSampleRate;
            public int AudioChannels;
        }

        static IntPtr _device = IntPtr.Zero;

        public static void Initialize()
        {
            _device = IntPtr.Zero;
        }

        /// <summary>
        /// The renderer stand-in has one kind of device, so the type is taken as it comes.
        /// </summary>
        public static void VVVVPluginLoad(GraphicsInterfaceDeviceType deviceType, IntPtr device)
        {
            _device = device;
        }

        public static void VVVVPluginUnload()
        {
            _device = IntPtr.Zero;
        }

        /// <summary>
        /// A media's textures as the render event sees them: the frame to show, and the frame it
        /// uploaded last (-1 for none). The renderer stand-in holds no pixels, so an upload is
        /// recorded here and not drawn.
        /// </summary>
        public class VideoTarget
        {
            public volatile int Frame;
            public volatile int UploadedFrame = -1;
        }

        static readonly List<VideoTarget> _videoTargets = new List<VideoTarget>();

        public static void AddVideoTarget(VideoTarget target)
        {
            lock (_videoTargets)
                _videoTargets.Add(target);
        }

        public static void RemoveVideoTarget(VideoTarget target)
        {
            lock (_videoTargets)
                _videoTargets.Remove(target);
        }

        /// <summary>
        /// Uploads each media's frame into its textures; nothing before a device is loaded.
        /// </summary>
        public static void OnRenderEvent()
        {
            if (_device == IntPtr.Zero)
                return;
            lock (_videoTargets)
                foreach (var target in _videoTargets)
                    target.UploadedFrame = target.Frame;
        }

        /// <summary>
        /// Throws when FFmpeg can't read the file.
        /// </summary>
        public static MediaInfo Probe(string path)
        {
            return ToMediaInfo(FFProbe.Analyse(path));
        }

        public static MediaInfo Probe(byte[] data)
        {
            return FromMemory(data, url => ToMediaInfo(FFProbe.Analyse(url)));
        }

        /// <summary>
        /// The file's sound as interleaved float at that rate and channel count.
        /// </summary>
        public static float[] DecodeAudio(string path, int sampleRate, int channels)
        {
            return Decode(FFMpegArguments.FromFileInput(path), sampleRate, channels);
        }

        public static float[] DecodeAudio(byte[] data, int sampleRate, int channels)
        {
            return FromMemory(data, url => Decode(FFMpegArguments.FromUrlInput(url), sampleRate, channels));
        }

        static float[] Decode(FFMpegArguments input, int sampleRate, int channels)
        {
            using (var output = new MemoryStream())
            {
                input.OutputToPipe(new StreamPipeSink(output), options => options
                        .WithCustomArgument("-vn -ac " + channels)
                        .WithAudioSamplingRate(sampleRate)
                        .ForceFormat("f32le"))
                    .ProcessSynchronously();
                var samples = new float[output.Length / sizeof(float)];
                Buffer.BlockCopy(output.GetBuffer(), 0, samples, 0, samples.Length * sizeof(float));
                return samples;
            }
        }

        /// <summary>
        /// Hands the bytes to FFmpeg over a pipe that it reads through its cache protocol, which
        /// lets it seek in them as in a file (a file's index can come after its data).
        /// </summary>
        static T FromMemory<T>(byte[] data, Func<Uri, T> work)
        {
            string name = "LanbeNia_" + Guid.NewGuid().ToString("N");
            using (var pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
            {
                pipe.WaitForConnectionAsync().ContinueWith(connected =>
                {
                    // FFmpeg may stop reading before the end
                    try { pipe.Write(data, 0, data.Length); pipe.Disconnect(); } catch (Exception) { }
                }, TaskContinuationOptions.OnlyOnRanToCompletion | TaskContinuationOptions.LongRunning);
                // Where .NET puts a named pipe on Unix
                return work(new Uri("cache:unix:" + Path.Combine(Path.GetTempPath(), "CoreFxPipe_" + name)));
            }
        }

        static MediaInfo ToMediaInfo(IMediaAnalysis analysis)
        {
            var info = new MediaInfo { DurationSeconds = (float)analysis.Duration.TotalSeconds };
            var video = analysis.PrimaryVideoStream;
            if (video != null)
            {
                // A stream FFmpeg has no decoder for is named "unknown".
                info.HasVideo = true;
                info.VideoCodec = video.CodecName == "unknown" ? null : video.CodecName;
                info.VideoCodecTag = video.CodecTagString;
                info.VideoPixelFormat = video.PixelFormat;
                info.VideoWidth = video.Width;
                info.VideoHeight = video.Height;
                info.VideoFramerate = (float)video.FrameRate;
                double seconds = video.Duration > TimeSpan.Zero ? video.Duration.TotalSeconds : analysis.Duration.TotalSeconds;
                info.VideoNumFrames = (int)Math.Round(seconds * video.FrameRate);
            }
            var audio = analysis.PrimaryAudioStream;
            if (audio != null)
            {
                info.HasAudio = true;
                info.AudioSampleRate = audio.SampleRateHz;
                info.AudioChannels = audio.Channels;
            }
            return info;
        }
    }
}
