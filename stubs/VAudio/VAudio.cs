// Stand-in for VAudio, vvvv's audio engine, and its ASIO output device: the engine's settings, the
// signal and source node types that HapAudio derives from, and silence.
using System;
using System.Collections.Generic;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;

namespace VVVV.Audio
{
    public static class AudioService
    {
        public static AudioEngine Engine { get; } = new AudioEngine();
    }

    public class AudioEngine
    {
        public AudioEngineSettings Settings { get; } = new AudioEngineSettings();
        public AsioOut AsioOut { get; } = new AsioOut();
    }

    public class AudioEngineSettings
    {
        private int _sampleRate = 44100;
        private int _bufferSize = 512;

        public event EventHandler SampleRateChanged;
        public event EventHandler BufferSizeChanged;

        public int SampleRate
        {
            get { return _sampleRate; }
            set
            {
                if (_sampleRate == value)
                    return;
                _sampleRate = value;
                SampleRateChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int BufferSize
        {
            get { return _bufferSize; }
            set
            {
                if (_bufferSize == value)
                    return;
                _bufferSize = value;
                BufferSizeChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class AsioOut
    {
        public int NumberOfOutputChannels { get; } = 2;

        // Samples due but less than a block
        double _due;

        /// <summary>
        /// As the device's callback does for the time that passed: pulls every signal block by
        /// block (the engine's buffer size) and gives each block as the device's channels, the
        /// signals' channels added up.
        /// </summary>
        public List<float[][]> Pull(IEnumerable<MultiChannelSignal> signals, double seconds)
        {
            var settings = AudioService.Engine.Settings;
            int size = settings.BufferSize;
            var blocks = new List<float[][]>();
            for (_due += seconds * settings.SampleRate; _due >= size; _due -= size)
            {
                var block = Buffers(NumberOfOutputChannels, size);
                foreach (var signal in signals)
                {
                    var buffers = Buffers(signal.OutputCount, size);
                    signal.Read(buffers, 0, size);
                    for (int c = 0; c < Math.Min(signal.OutputCount, NumberOfOutputChannels); c++)
                        for (int i = 0; i < size; i++)
                            block[c][i] += buffers[c][i];
                }
                blocks.Add(block);
            }
            return blocks;
        }

        static float[][] Buffers(int channels, int size)
        {
            var buffers = new float[channels][];
            for (int c = 0; c < channels; c++)
                buffers[c] = new float[size];
            return buffers;
        }
    }

    public abstract class MultiChannelSignal
    {
        public int OutputCount { get; private set; }

        protected void SetOutputCount(int count)
        {
            OutputCount = count;
        }

        protected abstract void FillBuffers(float[][] buffer, int offset, int sampleCount);

        internal void Read(float[][] buffer, int offset, int sampleCount)
        {
            FillBuffers(buffer, offset, sampleCount);
        }
    }

    /// <summary>
    /// A node with one signal a slice: the slices are evaluated in order, and the signals are put on
    /// the output Audio Out.
    /// </summary>
    public abstract class GenericMultiAudioSourceNode<TSignal> : IPluginEvaluate where TSignal : MultiChannelSignal
    {
        [Output("Audio Out")]
        public ISpread<TSignal> FOutputSignals;

        protected abstract TSignal GetInstance(int i);
        protected abstract void SetParameters(int i, TSignal instance);
        protected abstract void SetOutputSliceCount(int sliceCount);
        protected abstract void SetOutputs(int i, TSignal instance);

        public virtual void Evaluate(int SpreadMax)
        {
            int oldCount = FOutputSignals.SliceCount;
            FOutputSignals.SliceCount = SpreadMax;
            SetOutputSliceCount(SpreadMax);
            for (int i = 0; i < SpreadMax; i++)
            {
                // Slices past the old count, and the one default slice a new pin holds, get a signal.
                if (i >= oldCount || FOutputSignals[i] == null)
                    FOutputSignals[i] = GetInstance(i);
                SetParameters(i, FOutputSignals[i]);
                SetOutputs(i, FOutputSignals[i]);
            }
        }
    }

    public static class AudioUtils
    {
        public static void ReadSilence(float[] buffer, int offset, int count)
        {
            Array.Clear(buffer, offset, count);
        }
    }
}
