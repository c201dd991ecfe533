using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FeralTic.DX11;
using FeralTic.DX11.Resources;
using SlimDX.DXGI;

namespace ZenviNex.LanbeNia
{
    /// <summary>
    /// One video file: its opening, state, events, playback clock, textures and sound. Open() starts
    /// the work off the caller's thread and Update() finishes it and moves the clock; every event
    /// is raised on the thread that calls Open(), Update(), Close() or a playback method.
    /// </summary>
    public class Media
    {
        // Set before Open()
        public bool preloadToMemory;
        public bool enableAudio;
        public bool playOnOpen;

        public event MediaEventHandler EventHandler;

        // The work of one Open(): the task gives the error, the fields what it found.
        class OpenJob
        {
            internal volatile bool preloaded;
            internal byte[] memory;
            internal NativeDll.MediaInfo info;
            internal float[] sound;
            internal Task<MediaError> task;
        }

        readonly object _locker = new object();
        OpenJob _openJob;
        string _path;
        NativeDll.MediaInfo _info;
        byte[] _memory;

        public SyncMode SyncMode { get; set; }
        public MediaState State { get; private set; }
        public bool IsOpened { get; private set; }

        public float DurationSeconds => _info?.DurationSeconds ?? 0;
        public int VideoNumFrames => _info?.VideoNumFrames ?? 0;
        public float VideoFramerate => _info?.VideoFramerate ?? 0;
        public int VideoWidth => _info?.VideoWidth ?? 0;
        public int VideoHeight => _info?.VideoHeight ?? 0;
        public bool HasAudio => _info?.HasAudio ?? false;
        public int SourceAudioSampleRate => _info?.AudioSampleRate ?? 0;
        public int SourceAudioChannels => _info?.AudioChannels ?? 0;

        #region playback
        // The clock in seconds of the video, the frame shown, and when the clock last moved
        double _time;
        int _shownFrame;
        long _clockTimestamp;
        bool _started;
        int _loopsSinceStart;
        int _earlyDrops;
        int _lateDrops;

        public bool IsPlaying => State == MediaState.Playing;
        public float CurrentTime => (float)_time;
        public int VideoCurrentFrame => _shownFrame;
        public int LoopsSinceStart => _loopsSinceStart;
        /// <summary>
        /// -1 loops for ever; n > 0 plays the range n times.
        /// </summary>
        public int Loops { get; set; } = -1;
        public float PlaybackSpeed { get; set; } = 1;
        public int StartFrame { get; set; }
        /// <summary>
        /// 0 means the last frame.
        /// </summary>
        public int EndFrame { get; set; }
        public bool FramedropEnabled { get; set; }

        int RangeStart => Math.Max(0, Math.Min(StartFrame, VideoNumFrames - 1));
        int RangeEnd => (EndFrame <= 0) ? VideoNumFrames - 1 : Math.Max(RangeStart, Math.Min(EndFrame, VideoNumFrames - 1));

        public void Play()
        {
            lock (_locker)
            {
                if (!IsOpened || State == MediaState.Playing)
                    return;

                // A stopped media plays its range again from the start
                if (State == MediaState.Stopped)
                {
                    _loopsSinceStart = 0;
                    ShowFrame(RangeStart);
                }
                bool resumed = _started && State == MediaState.Paused;
                _started = true;
                _audioRead = false;
                _audioAdvance = 0;
                _clockTimestamp = System.Diagnostics.Stopwatch.GetTimestamp();
                State = MediaState.Playing;
                Raise(resumed ? MediaEvent.Type.PlaybackResumed : MediaEvent.Type.PlaybackStarted);
            }
        }

        public void Pause()
        {
            lock (_locker)
            {
                if (State != MediaState.Playing)
                    return;
                State = MediaState.Paused;
                Raise(MediaEvent.Type.PlaybackSuspended);
            }
        }

        public void SeekToFrame(int frame)
        {
            lock (_locker)
            {
                if (IsOpened)
                    ShowFrame(Math.Max(RangeStart, Math.Min(frame, RangeEnd)));
            }
        }

        public void StepForward()
        {
            SeekToFrame(_shownFrame + 1);
        }

        public void StepBackward()
        {
            SeekToFrame(_shownFrame - 1);
        }

        public void GetFramedropCount(out int early, out int late)
        {
            early = _earlyDrops;
            late = _lateDrops;
        }

        void ShowFrame(int frame)
        {
            _shownFrame = frame;
            _time = frame / (double)VideoFramerate;
            _audioAdvance = 0;
        }

        /// <summary>
        /// Moves the clock by the sound read or by the real time that passed times the speed, and
        /// the shown frame after it. The frame after the shown one is always prepared ahead; when the clock is more than
        /// one frame on, framedrop shows the frame at the clock (the prepared one is a late drop,
        /// the ones beyond it early drops), and no framedrop shows the next frame and holds the
        /// clock to it.
        /// </summary>
        void UpdatePlayback()
        {
            int start = RangeStart, end = RangeEnd;
            if (_shownFrame < start || _shownFrame > end)
                ShowFrame(start);
            if (State != MediaState.Playing)
                return;

            // Once the sound is being read the clock follows it, so the picture follows the sound;
            // else it runs on real time
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (SyncMode == SyncMode.SyncAudioMaster && _audioRead)
                _time += _audioAdvance;
            else
                _time += (now - _clockTimestamp) / (double)System.Diagnostics.Stopwatch.Frequency * PlaybackSpeed;
            _clockTimestamp = now;
            _audioAdvance = 0;

            int frame = (int)Math.Floor(_time * VideoFramerate);
            int advance = frame - _shownFrame;
            if (advance > 1)
            {
                if (FramedropEnabled)
                {
                    _lateDrops += 1;
                    _earlyDrops += advance - 2;
                }
                else
                {
                    frame = _shownFrame + 1;
                    _time = frame / (double)VideoFramerate;
                }
            }

            // Past the range's end: back to its start, or stop on its last frame after the last pass
            int length = end - start + 1;
            while (frame > end)
            {
                if (Loops > 0 && _loopsSinceStart + 1 >= Loops)
                {
                    ShowFrame(end);
                    State = MediaState.Stopped;
                    Raise(MediaEvent.Type.PlaybackStopped);
                    return;
                }
                _loopsSinceStart++;
                frame -= length;
                _time -= length / (double)VideoFramerate;
            }
            _shownFrame = Math.Max(frame, start);
        }
        #endregion playback

        #region textures
        static readonly Dictionary<string, PixelFormat> _hapFormats = new Dictionary<string, PixelFormat>
        {
            { "Hap1", PixelFormat.RGB },
            { "Hap5", PixelFormat.RGBA },
            { "HapY", PixelFormat.YCoCg },
            { "HapM", PixelFormat.YCoCgAndAlphaP },
            { "HapA", PixelFormat.Alpha },
        };

        NativeDll.VideoTarget _videoTarget;

        public PixelFormat VideoPixelFormat { get; private set; }
        /// <summary>
        /// One texture a plane; lock it while reading it.
        /// </summary>
        public List<DX11Texture2D> NativeTextures { get; } = new List<DX11Texture2D>();
        public bool FirstVideoFrameUploaded => _videoTarget != null && _videoTarget.UploadedFrame >= 0;

        /// <summary>
        /// Hap by its codec tag; any other codec by FFmpeg's pixel format, each member by its own
        /// name (rgb24 is RGB).
        /// </summary>
        static PixelFormat ToPixelFormat(NativeDll.MediaInfo info)
        {
            PixelFormat format;
            if (info.VideoCodec == "hap")
                return _hapFormats.TryGetValue(info.VideoCodecTag, out format) ? format : PixelFormat.None;
            if (info.VideoPixelFormat == "rgb24")
                return PixelFormat.RGB;
            return Enum.TryParse(info.VideoPixelFormat, true, out format) ? format : PixelFormat.None;
        }

        void AddTexture(int width, int height, Format format)
        {
            NativeTextures.Add(new DX11Texture2D(width, height, format));
        }

        /// <summary>
        /// False until the media is opened; then one texture a plane, made once.
        /// </summary>
        public bool CreateTextures(DX11RenderContext context)
        {
            lock (_locker)
            {
                if (!IsOpened)
                    return false;
                if (_videoTarget != null)
                    return true;

                int width = VideoWidth, height = VideoHeight;
                bool hap = _info.VideoCodec == "hap";
                string name = VideoPixelFormat.ToString();
                lock (NativeTextures)
                {
                    switch (VideoPixelFormat)
                    {
                        case PixelFormat.RGB:
                            AddTexture(width, height, hap ? Format.BC1_UNorm : Format.R8G8B8A8_UNorm);
                            break;
                        case PixelFormat.RGBA:
                            AddTexture(width, height, hap ? Format.BC3_UNorm : Format.R8G8B8A8_UNorm);
                            break;
                        case PixelFormat.YCoCg:
                            AddTexture(width, height, Format.BC3_UNorm);
                            break;
                        case PixelFormat.YCoCgAndAlphaP:
                            AddTexture(width, height, Format.BC3_UNorm);
                            AddTexture(width, height, Format.BC4_UNorm);
                            break;
                        case PixelFormat.Alpha:
                            AddTexture(width, height, Format.BC4_UNorm);
                            break;
                        case PixelFormat.None:
                            break;
                        default:
                            // Planar YUV: Y, U, V (and A), 16 bits a value above 8 bits
                            Format format = name.EndsWith("LE") ? Format.R16_UNorm : Format.R8_UNorm;
                            int chromaWidth = name.Contains("444") ? width : (width + 1) / 2;
                            int chromaHeight = name.Contains("420") ? (height + 1) / 2 : height;
                            AddTexture(width, height, format);
                            AddTexture(chromaWidth, chromaHeight, format);
                            AddTexture(chromaWidth, chromaHeight, format);
                            if (name.StartsWith("YUVA"))
                                AddTexture(width, height, format);
                            break;
                    }
                }
                _videoTarget = new NativeDll.VideoTarget { Frame = _shownFrame };
                NativeDll.AddVideoTarget(_videoTarget);
                return true;
            }
        }

        void ReleaseTextures()
        {
            if (_videoTarget != null)
                NativeDll.RemoveVideoTarget(_videoTarget);
            _videoTarget = null;
            lock (NativeTextures)
                NativeTextures.Clear();
        }
        #endregion textures

        #region audio
        // The output format of every media
        static int _outputSampleRate = 44100;
        static int _outputChannels = 2;

        // The sound, interleaved at the rate and channel count it was decoded at
        Task<float[]> _soundTask;
        int _soundSampleRate;
        int _soundChannels;
        // Media seconds of sound read since the clock last moved; whether the sound is being read
        double _audioAdvance;
        bool _audioRead;

        /// <summary>
        /// The sound is always handed out as float, in blocks of the caller's size.
        /// </summary>
        public static void SetAudioParams(SampleFormat format, int sampleRate, int bufferSize, int channels)
        {
            _outputSampleRate = sampleRate;
            _outputChannels = channels;
        }

        /// <summary>
        /// The sound in the output format, decoded again when that has changed since opening; null
        /// while it is decoded, and without audio.
        /// </summary>
        float[] Sound()
        {
            if (!enableAudio || !HasAudio)
                return null;
            if (_soundTask == null || _soundSampleRate != _outputSampleRate || _soundChannels != _outputChannels)
            {
                int sampleRate = _soundSampleRate = _outputSampleRate;
                int channels = _soundChannels = _outputChannels;
                string path = _path;
                byte[] memory = _memory;
                _soundTask = Task.Factory.StartNew(() => DecodeSound(path, memory, sampleRate, channels), TaskCreationOptions.LongRunning);
            }
            return (_soundTask.Status == TaskStatus.RanToCompletion) ? _soundTask.Result : null;
        }

        /// <summary>
        /// From memory when the file was preloaded.
        /// </summary>
        static float[] DecodeSound(string path, byte[] memory, int sampleRate, int channels)
        {
            return (memory != null) ? NativeDll.DecodeAudio(memory, sampleRate, channels) : NativeDll.DecodeAudio(path, sampleRate, channels);
        }

        /// <summary>
        /// While playing, copies sampleCount frames of sound from where the clock is (wrapped into
        /// the play range, at PlaybackSpeed) and moves on; else silence.
        /// </summary>
        public void FillAudioBuffer(float[] buffer, int offset, int sampleCount, int channels)
        {
            lock (_locker)
            {
                float[] sound = IsPlaying ? Sound() : null;
                if (sound == null || channels != _soundChannels)
                {
                    Array.Clear(buffer, offset, sampleCount * channels);
                    return;
                }

                double start = RangeStart / (double)VideoFramerate;
                double end = (RangeEnd + 1) / (double)VideoFramerate;
                bool lastPass = Loops > 0 && _loopsSinceStart + 1 >= Loops;
                double step = PlaybackSpeed / (double)_soundSampleRate;
                for (int i = 0; i < sampleCount; i++)
                {
                    double position = _time + _audioAdvance + i * step;
                    if (position >= end && !lastPass)
                        position = start + (position - end) % (end - start);
                    long frame = (long)(position * _soundSampleRate);
                    for (int c = 0; c < channels; c++)
                    {
                        long index = frame * channels + c;
                        buffer[offset + i * channels + c] = (position < end && index >= 0 && index < sound.Length) ? sound[index] : 0;
                    }
                }
                _audioAdvance += sampleCount * step;
                _audioRead = true;
            }
        }
        #endregion audio

        public void Open(string path)
        {
            lock (_locker)
            {
                var job = new OpenJob();
                bool preload = preloadToMemory, audio = enableAudio;
                int sampleRate = _soundSampleRate = _outputSampleRate, channels = _soundChannels = _outputChannels;
                // FFmpeg is waited for on a thread of its own, not on one of the pool's
                job.task = Task.Factory.StartNew(() => OpenWork(job, path, preload, audio, sampleRate, channels), TaskCreationOptions.LongRunning);
                _openJob = job;
                _path = path;
                State = preload ? MediaState.PreloadingToMemory : MediaState.Opening;
                Raise(MediaEvent.Type.OpeningStarted);
            }
        }

        /// <summary>
        /// Runs off the caller's thread; it only fills the job, and Update() takes the result.
        /// </summary>
        static MediaError OpenWork(OpenJob job, string path, bool preload, bool audio, int sampleRate, int channels)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
                return MediaError.OpenInputError;
            try
            {
                if (preload)
                {
                    job.memory = File.ReadAllBytes(path);
                    job.preloaded = true;
                    job.info = NativeDll.Probe(job.memory);
                }
                else
                    job.info = NativeDll.Probe(path);
            }
            catch (Exception e)
            {
                Debug.LogWarning("[LanbeNia] Media: can't read " + path + ": " + e.Message);
                return MediaError.OpenInputError;
            }

            if (!job.info.HasVideo)
                return MediaError.NoStreamsError;
            if (job.info.VideoCodec == null)
                return MediaError.FindCodecError;

            // The sound in the output format of the time; without it the media plays silent
            if (audio && job.info.HasAudio)
            {
                try
                {
                    job.sound = DecodeSound(path, job.memory, sampleRate, channels);
                }
                catch (Exception e)
                {
                    Debug.LogWarning("[LanbeNia] Media: can't decode the sound of " + path + ": " + e.Message);
                }
            }
            return MediaError.NoError;
        }

        public void Update()
        {
            lock (_locker)
            {
                var job = _openJob;
                if (job != null && State == MediaState.PreloadingToMemory && job.preloaded)
                {
                    State = MediaState.Opening;
                    Raise(MediaEvent.Type.Loaded);
                }
                if (job != null && job.task.IsCompleted)
                {
                    _openJob = null;
                    FinishOpening(job);
                }
                if (IsOpened)
                    UpdatePlayback();
                if (_videoTarget != null)
                    _videoTarget.Frame = _shownFrame;
            }
        }

        void FinishOpening(OpenJob job)
        {
            MediaError error = job.task.Result;
            if (error != MediaError.NoError)
            {
                State = MediaState.Error;
                Raise(MediaEvent.Type.OpenFailed, error);
                return;
            }

            _info = job.info;
            _memory = job.memory;
            VideoPixelFormat = ToPixelFormat(_info);
            IsOpened = true;
            State = MediaState.Paused;
            Raise(MediaEvent.Type.Opened);
            Raise(_info.VideoCodec == "hap" ? MediaEvent.Type.Loaded_Hap : MediaEvent.Type.Loaded_FFmpeg);
            if (job.sound != null)
                _soundTask = Task.FromResult(job.sound);
            if (playOnOpen)
                Play();
        }

        public void Close()
        {
            lock (_locker)
            {
                // Never opened, or closed already
                if (State == MediaState.Closed)
                    return;

                Raise(MediaEvent.Type.ClosingStarted);
                _openJob = null;
                ReleaseTextures();
                _info = null;
                _memory = null;
                _soundTask = null;
                IsOpened = false;
                State = MediaState.Closed;
                Raise(MediaEvent.Type.Closed);
            }
        }

        void Raise(MediaEvent.Type type, MediaError error = MediaError.NoError)
        {
            EventHandler?.Invoke(this, type, error);
        }
    }
}
