/*
 * Turns each slice of Hap media into a multichannel audio signal for the VAudio engine. The
 * engine's sample rate, buffer size and ASIO output channel count are cached and passed to Media
 * through the static SetAudioParams, both when the engine's sample rate or buffer size changes and
 * whenever a slice's media changes. For each slice, SetParameters attaches an event handler to
 * that slice's media and stores it in a concurrent dictionary keyed by media; the media's load and
 * close events then write the source sample rate and channel count outputs. SetOutputs fills in
 * any of those values still at zero. HapAudioSignal pulls interleaved floats from its Media and
 * splits them into one buffer per channel.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel.Composition;
using VVVV.Core.Logging;
using VVVV.PluginInterfaces.V2;
using VVVV.Nodes;
using VVVV.Audio;
using ZenviNex.LanbeNia;

namespace VVVV.Nodes
{
    [PluginInfo(Name = "HapAudio", Category = "LanbeNia", Help = "Generates a VAudio MultiChannelSignal for Hap video", Tags = "", Author = "jdoe")]
    public class HapAudioNode : GenericMultiAudioSourceNode<HapAudioSignal>
    {
        /// <summary>
        /// Engine values cached by SetAudioParams; they stay at their defaults until an ASIO output
        /// exists.
        /// </summary>
        private int _channels;
        private int _sampleRate;
        private SampleFormat _sampleFormat;
        private ConcurrentDictionary<Media, MediaEventHandler> _mediaToEventHandler = new ConcurrentDictionary<Media, MediaEventHandler>();
        
        [Import()]
        public ILogger FLogger;
        [Input("Hap Media")]
        public IDiffSpread<Media> FHapMedia;
        [Output("Source Sample Rate")]
        public ISpread<int> FSourceSampleRateOut;
        [Output("Source Channels")]
        public ISpread<int> FSourceChannelsOut;
        [Output("Sample Rate")]
        public ISpread<int> FSampleRateOut;
        [Output("Channels")]
        public ISpread<int> FChannelsOut;

        public HapAudioNode() : base()
        {
            // Both engine events share one handler, so either change re-sends the parameters to
            // Media and refreshes every slice's outputs.
            VVVV.Audio.AudioService.Engine.Settings.SampleRateChanged += Engine_ParamsChanged;
			VVVV.Audio.AudioService.Engine.Settings.BufferSizeChanged += Engine_ParamsChanged;
        }

        private void SetAudioParams()
        {
            // Without an ASIO output there is no channel count, so the cached values and Media's
            // parameters are left as they were.
            if (VVVV.Audio.AudioService.Engine.AsioOut == null)
                return;
            _sampleRate = VVVV.Audio.AudioService.Engine.Settings.SampleRate;
            _channels = VVVV.Audio.AudioService.Engine.AsioOut.NumberOfOutputChannels;
            var bufferSize = VVVV.Audio.AudioService.Engine.Settings.BufferSize;
            _sampleFormat = SampleFormat.Float;
            Media.SetAudioParams(_sampleFormat, _sampleRate, bufferSize, _channels);
        }

        protected virtual void Engine_ParamsChanged(object sender, EventArgs e)
        {
            SetAudioParams();
            // The source outputs are set to zero so that SetOutputs reads them again from the
            // media on a later evaluation.
            for (int i = 0; i < FHapMedia.SliceCount; i++)
                {
                    FChannelsOut[i] = _channels;
                    FSampleRateOut[i] = _sampleRate;
                    FSourceSampleRateOut[i] = FSourceChannelsOut[i] = 0;
                }
        }

        /// <summary>
        /// idx is the slice index captured when the handler was attached in SetParameters.
        /// </summary>
        private void OnMediaEvent(object sender, MediaEvent.Type type, MediaError error, int idx)
        {
            var media = (Media)sender;
            switch (type)
            {
                case MediaEvent.Type.Closed:
                case MediaEvent.Type.Disposing:
                    FSourceSampleRateOut[idx] = FSourceChannelsOut[idx] = 0;
                    // TryRemove means only the first of Closed or Disposing detaches the handler;
                    // a later event finds no entry and detaches nothing.
                    if(_mediaToEventHandler.TryRemove(media, out MediaEventHandler handler))
                        media.EventHandler -= handler;
                    break;
                case MediaEvent.Type.Loaded:
                case MediaEvent.Type.Loaded_Hap:
                case MediaEvent.Type.Loaded_FFmpeg:
                    // new media may have audio params different from runtime params, so reset outputs
                    FSourceSampleRateOut[idx] = media.SourceAudioSampleRate;
                    FSourceChannelsOut[idx] = media.SourceAudioChannels;
                    break;
            }
        }

        protected override void SetParameters(int idx, HapAudioSignal instance)
        {
            // This is a reference comparison, so the handler swap and parameter push run only when
            // the slice gets a different media object.
            if(instance.Media != FHapMedia[idx])
            {
                // The previous media's handler is detached, so it no longer writes this slice.
                if (instance.Media != null && _mediaToEventHandler.TryRemove(instance.Media, out MediaEventHandler oldHandler))
                    instance.Media.EventHandler -= oldHandler;
                SetAudioParams();
                instance.SampleFormat = _sampleFormat;
                instance.Media = FHapMedia[idx];
                // The lambda captures idx so that events from this media update the output slice
                // it was assigned to. The handler is kept in the dictionary so the same delegate
                // can be detached later. A slice without media gets none.
                if (instance.Media != null)
                {
                    MediaEventHandler handler = (sender, type, error) => OnMediaEvent(sender, type, error, idx);
                    _mediaToEventHandler[instance.Media] = handler;
                    instance.Media.EventHandler += handler;
                }
            }
            // Every signal follows the engine's channel count, which can change while it plays.
            instance.Channels = _channels;
                
            // The per-slice outputs report the engine's values, not the media's.
            FChannelsOut[idx] = _channels;
            FSampleRateOut[idx] = _sampleRate;
        }

        /// <summary>
        /// All four output spreads are resized together, so indexing them by idx in the other
        /// methods stays in range.
        /// </summary>
        protected override void SetOutputSliceCount(int sliceCount)
        {
            FSourceSampleRateOut.SliceCount = sliceCount;
            FSourceChannelsOut.SliceCount = sliceCount;
            FChannelsOut.SliceCount = sliceCount;
            FSampleRateOut.SliceCount = sliceCount;
        }

        /// <summary>
        /// Zero marks an unknown source value. For example, after Engine_ParamsChanged zeroes a
        /// slice, the next call here fills it in with SourceAudioSampleRate and
        /// SourceAudioChannels.
        /// </summary>
        protected override void SetOutputs(int idx, HapAudioSignal instance)
        {
            if (FHapMedia[idx] == null)
                return;

            if(FSourceSampleRateOut[idx] == 0)
                FSourceSampleRateOut[idx] = FHapMedia[idx].SourceAudioSampleRate;
            if(FSourceChannelsOut[idx] == 0)
                FSourceChannelsOut[idx] = FHapMedia[idx].SourceAudioChannels;
        }

        /// <summary>
        /// Each slice gets a new signal whose Media stays null until SetParameters assigns it.
        /// </summary>
        protected override HapAudioSignal GetInstance(int idx)
        {
            return new HapAudioSignal();
        }
    }
}

namespace ZenviNex.LanbeNia
{ 
    public class HapAudioSignal : VVVV.Audio.MultiChannelSignal
    {
        public Media Media;
        public SampleFormat SampleFormat;
        private int _channels;
        /// <summary>
        /// The setter calls SetOutputCount first, so the number of output buffers follows the
        /// channel count.
        /// </summary>
        public int Channels {
            get { return _channels; }
            set {
                SetOutputCount(value);
                _channels = value;
            }
        }
        public bool Enabled = true;
        /// <summary>
        /// Scratch buffer for interleaved samples; it starts with one element and is grown in
        /// FillBuffers.
        /// </summary>
        private float[] FFileBuffer = new float[1];

        protected override void FillBuffers(float[][] buffer, int offset, int sampleCount)
        {
            if (Enabled && Channels > 0 && Media != null)
            {
                // Samples arrive interleaved, so 256 samples on 2 channels need 512 floats.
                var bufferSize = sampleCount * Channels;
                // BufferHelpers.Ensure returns the same array when it is already long enough and a
                // larger one otherwise.
                FFileBuffer = NAudio.Utils.BufferHelpers.Ensure(FFileBuffer, bufferSize);
                Media?.FillAudioBuffer(FFileBuffer, 0, sampleCount, Channels);
                for (int i = 0; i < Channels; i++)
                {
                    for (int j = 0; j < sampleCount; j++)
                    {
                        // Sample j of channel i sits at i + j * Channels; with 2 channels, sample
                        // 3 of channel 1 is at index 7.
                        buffer[i][offset + j] = FFileBuffer[i + j * Channels];
                    }
                }
            }
            else
            {
                // When the signal is disabled, or has no channels or media, every output gets
                // silence instead of keeping stale samples.
                for (int i = 0; i < Channels; i++)
                {
                    VVVV.Audio.AudioUtils.ReadSilence(buffer[i], offset, sampleCount);
                }
            }
        }
    }

}
