using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using FeralTic.DX11;
using FeralTic.DX11.Resources;

namespace ZenviNex.LanbeNia
{
    /// <summary>
    /// One video file: its opening, state, events, playback clock, textures and sound. Open() starts
    /// the work off the caller's thread and Update() finishes it, so every event but OpeningStarted
    /// is raised from Update() or Close() on the caller's thread.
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
            internal Task<MediaError> task;
        }

        readonly object _locker = new object();
        OpenJob _openJob;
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
        public bool IsPlaying => false;
        public float CurrentTime => 0;
        public int VideoCurrentFrame => 0;
        public int LoopsSinceStart => 0;
        public int Loops { get; set; } = -1;
        public float PlaybackSpeed { get; set; } = 1;
        public int StartFrame { get; set; }
        public int EndFrame { get; set; }
        public bool FramedropEnabled { get; set; }

        public void Play() { }
        public void Pause() { }
        public void SeekToFrame(int frame) { }
        public void StepForward() { }
        public void StepBackward() { }

        public void GetFramedropCount(out int early, out int late)
        {
            early = late = 0;
        }
        #endregion playback

        #region textures
        public PixelFormat VideoPixelFormat => PixelFormat.None;
        public List<DX11Texture2D> NativeTextures { get; } = new List<DX11Texture2D>();
        public bool FirstVideoFrameUploaded => false;

        public bool CreateTextures(DX11RenderContext context)
        {
            return false;
        }
        #endregion textures

        #region audio
        public static void SetAudioParams(SampleFormat format, int sampleRate, int bufferSize, int channels)
        {
        }

        public void FillAudioBuffer(float[] buffer, int offset, int sampleCount, int channels)
        {
            Array.Clear(buffer, offset, sampleCount * channels);
        }
        #endregion audio

        public void Open(string path)
        {
            lock (_locker)
            {
                var job = new OpenJob();
                bool preload = preloadToMemory;
                // FFmpeg is waited for on a thread of its own, not on one of the pool's
                job.task = Task.Factory.StartNew(() => OpenWork(job, path, preload), TaskCreationOptions.LongRunning);
                _openJob = job;
                State = preload ? MediaState.PreloadingToMemory : MediaState.Opening;
                Raise(MediaEvent.Type.OpeningStarted);
            }
        }

        /// <summary>
        /// Runs off the caller's thread; it only fills the job, and Update() takes the result.
        /// </summary>
        static MediaError OpenWork(OpenJob job, string path, bool preload)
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
            return MediaError.NoError;
        }

        public void Update()
        {
            lock (_locker)
            {
                var job = _openJob;
                if (job == null)
                    return;

                if (State == MediaState.PreloadingToMemory && job.preloaded)
                {
                    State = MediaState.Opening;
                    Raise(MediaEvent.Type.Loaded);
                }
                if (job.task.IsCompleted)
                {
                    _openJob = null;
                    FinishOpening(job);
                }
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
            IsOpened = true;
            State = MediaState.Paused;
            Raise(MediaEvent.Type.Opened);
            Raise(_info.VideoCodec == "hap" ? MediaEvent.Type.Loaded_Hap : MediaEvent.Type.Loaded_FFmpeg);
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
                _info = null;
                _memory = null;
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
