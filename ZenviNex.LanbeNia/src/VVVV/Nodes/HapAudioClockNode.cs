/*
 * A vvvv node that passes a spread of Media clips through, switches each clip to audio-master
 * sync, and pushes per-slice play, speed, loop, seek, step, frame-range and framedrop settings
 * onto it. Evaluate re-applies an input only when that input changed or the media spread itself
 * changed; the seek, next and prev bangs are checked every frame. A dictionary maps each clip to
 * its current slice, so the clip's event handler can apply that slice's settings when the clip
 * opens. Inputs are read at index modulo their slice count, so shorter spreads repeat.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;

using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;

using FeralTic.DX11;
using FeralTic.DX11.Resources;

using VVVV.Core.Logging;
using ZenviNex.LanbeNia;

namespace VVVV.Nodes
{
	[PluginInfo(Name = "HapAudioClock", Category = "LanbeNia (Deprecated)", Help = "Audio clock for Hap", Tags = "", Author = "jdoe", AutoEvaluate = true)]
	public class HapAudioClockNode : IPluginEvaluate
	{
		[Input("Hap Media")]
		public IDiffSpread<Media> FHapMedia;

		[Input("Play", DefaultBoolean = false, IsToggle = true)]
		public IDiffSpread<bool> FPlay;

		[Input("Speed", DefaultValue = 1.0, MinValue = 0.5)]
		public IDiffSpread<float> FSpeed;

		[Input("Seek frame", MinValue = 0)]
		public IDiffSpread<int> FSeekFrame;

		[Input("Do Seek", IsBang = true, DefaultBoolean = false)]
		public IDiffSpread<bool> FDoSeek;

		[Input("Loop", IsToggle = true, DefaultBoolean = false)]
		public IDiffSpread<bool> FLoop;

		[Input("Start Frame", MinValue = 0)]
		public IDiffSpread<int> FStartFrame;

		[Input("End Frame", MinValue = 0)]
		public IDiffSpread<int> FEndFrame;

		[Input("Next Frame", IsBang = true)]
		public IDiffSpread<bool> FNextFrame;

		[Input("Prev Frame", IsBang = true)]
		public IDiffSpread<bool> FPrevFrame;

		[Input("Enable Framedrop", IsToggle = true, DefaultBoolean = true)]
		public IDiffSpread<bool> FEnableFramedrop;

		[Output("Hap Media")]
		public ISpread<Media> FHapMediaOut;

		[Output("Loops Since Start")]
        public ISpread<int> FNumberOfLoopsSinceStart;

        /// <summary>
        /// Maps each clip to the slice it last appeared in. Its key set also records which clips
        /// already have an event handler, and entries are never removed.
        /// </summary>
        private ConcurrentDictionary<Media, int> _mediaToSpreadIdx = new ConcurrentDictionary<Media, int>();

        private void HandleHapMedia()
        {
            // An empty media spread leaves both outputs at their previous slice counts and
            // contents.
            if (FHapMedia.SliceCount == 0)
            {
                return;
            }

            FHapMediaOut.SliceCount = FHapMedia.SliceCount;

            FNumberOfLoopsSinceStart.SliceCount = FHapMedia.SliceCount;

            for (var idx = 0; idx < FHapMedia.SliceCount; idx++)
            {
                var hap = FHapMedia[idx % FHapMedia.SliceCount];

                // For a null slice, FHapMediaOut[idx] is not written, so that output slice keeps
                // its previous value.
                if (hap == null)
                {
                    continue;
                }

                FHapMediaOut[idx] = hap;
                // This check has to come before the assignment below, because that assignment adds
                // the key for a clip seen for the first time.
                var subscribed = _mediaToSpreadIdx.ContainsKey(hap);
                _mediaToSpreadIdx[hap] = idx;
                // playOnOpen is taken from the Play slice and falls back to false when Play is
                // empty.
                hap.playOnOpen = FPlay.SliceCount > 0 ? FPlay[idx % FPlay.SliceCount] : false;

                if (hap.SyncMode != ZenviNex.LanbeNia.SyncMode.SyncAudioMaster)
                {
                    hap.SyncMode = ZenviNex.LanbeNia.SyncMode.SyncAudioMaster;
                }

                // The handler reads the index from the map at event time, not the loop variable,
                // so a clip that moves to another slice gets its settings from the new slice. A
                // clip gets one handler, when it is first seen.
                if (!subscribed)
                {
                    hap.EventHandler += (sender, type, error) => { OnMediaEvent(sender, type, error, _mediaToSpreadIdx[hap]); };
                }
            }
        }

        /// <summary>
        /// Plays the clip when its Play slice is true. Otherwise it pauses, unless onlyPlay is set,
        /// in which case a false Play leaves the clip as it is. Seek and loop changes pass
        /// onlyPlay, so they can start playback but never pause it.
        /// </summary>
        private void HandlePlay(int idx, bool onlyPlay = false)
        {
            var hap = FHapMedia[idx % FHapMedia.SliceCount];

            if (FPlay.SliceCount > 0 && FPlay[idx % FPlay.SliceCount])
            {
                hap.Play();
            }

            else if (!onlyPlay)
            {
                hap.Pause();
            }
        }

        private void HandleSpeed(int idx)
        {
            var  hap = FHapMedia[idx % FHapMedia.SliceCount];
            // Falls back to 1.0 when the Speed spread is empty.
            var speed = FSpeed.SliceCount > 0 ? FSpeed[idx % FSpeed.SliceCount] : 1.0f;

            hap.PlaybackSpeed = speed;
        }

        private void HandleDoSeek(int idx)
        {
            var hap = FHapMedia[idx % FHapMedia.SliceCount];

            // Do Seek is a bang, so a seek happens only in a frame where this slice's value is
            // true.
            if (FDoSeek.SliceCount <= 0 || !FDoSeek[idx % FDoSeek.SliceCount])
            {
                return;
            }

            var numberOfFrames = hap.VideoNumFrames + 1; // +1 to make the check inclusive
            var currentFrame   = hap.VideoCurrentFrame;
            var seekToFrame    = FSeekFrame[idx % FSeekFrame.SliceCount];
            var endFrame       = hap.EndFrame;

            // A seek is skipped when the clip is already on the target frame. For example, with
            // 100 frames the bound is 101, so an EndFrame of up to 100 lets the seek go ahead.
            if (currentFrame != seekToFrame && endFrame < numberOfFrames)
            {
                hap.SeekToFrame(seekToFrame);
                HandlePlay(idx, true);
            }
        }

        private void HandleLoop(int idx)
        {            
            // Loop true writes -1 and false writes 1, the same mapping OnMediaEvent uses when a
            // clip opens.
            FHapMedia[idx % FHapMedia.SliceCount].Loops = FLoop[idx % FLoop.SliceCount] ? -1 : 1;
            HandlePlay(idx, true);
        }

		public void Evaluate(int SpreadMax)
		{
            // hapInit makes every setting be pushed to all clips in the frame the media spread
            // changed, even for inputs that did not change.
            var hapInit = false;

            if (FHapMedia.IsChanged)
            {
                HandleHapMedia();
                hapInit = true;
            }

            for (var idx = 0; idx < SpreadMax; idx++)
            {
                // The loop stops at the length of the media spread, so no output slice beyond it
                // is written.
                if (idx >= FHapMedia.SliceCount)
                {
                    break;
                }

                var hap = FHapMedia[idx % FHapMedia.SliceCount];

                // Clips that are not opened yet are skipped here. Their settings reach them
                // through OnMediaEvent while they open.
                if (hap == null || !hap.IsOpened)
                {
                    continue;
                }

                if (FPlay.IsChanged || hapInit)
                {
                    HandlePlay(idx);
                }

                if (FSpeed.IsChanged || hapInit)
                {
                    HandleSpeed(idx);
                }

                if (FLoop.IsChanged || hapInit)
                {
                    HandleLoop(idx);
                }

                // Called every frame; HandleDoSeek returns early unless this slice's Do Seek bang
                // is set.
                HandleDoSeek(idx);

                // Steps only in a frame where the pin changed and this slice is true, so a held
                // value does not keep stepping.
                if (FNextFrame.IsChanged && FNextFrame[idx % FNextFrame.SliceCount])
                {
                    hap.StepForward();
                }

                if (FPrevFrame.IsChanged && FPrevFrame[idx % FPrevFrame.SliceCount])
                {
                    hap.StepBackward();
                }

                if (FStartFrame.IsChanged || hapInit)
                {
                    hap.StartFrame = FStartFrame[idx % FStartFrame.SliceCount];
                }

                if (FEndFrame.IsChanged || hapInit)
                {
                    hap.EndFrame = FEndFrame[idx % FEndFrame.SliceCount];
                }

                if (FEnableFramedrop.IsChanged || hapInit)
                {
                    hap.FramedropEnabled = FEnableFramedrop[idx % FEnableFramedrop.SliceCount];
                }
                
                // Written every frame for open clips. Slices whose clip is null or not opened keep
                // their previous value.
                FNumberOfLoopsSinceStart[idx] = hap.LoopsSinceStart;
            }
        }

        /// <summary>
        /// idx is looked up in _mediaToSpreadIdx when the event fires. Both OpeningStarted and
        /// Opened apply the current slice's settings, which covers clips that Evaluate skipped
        /// because they were not opened yet.
        /// </summary>
        private void OnMediaEvent(object sender, MediaEvent.Type type, MediaError error, int idx)
        {
            if (type == MediaEvent.Type.OpeningStarted || type == MediaEvent.Type.Opened)
            {
                var hap = (Media)sender;

                hap.playOnOpen = FPlay.SliceCount > 0 ? FPlay[idx % FPlay.SliceCount] : false;
                hap.PlaybackSpeed = FSpeed.SliceCount > 0 ? FSpeed[idx % FSpeed.SliceCount] : 1.0f;
                hap.StartFrame = FStartFrame.SliceCount > 0 ? FStartFrame[idx % FStartFrame.SliceCount] : 0;
                hap.EndFrame = FEndFrame.SliceCount > 0 ? FEndFrame[idx % FEndFrame.SliceCount] : 0;
                // Nested conditional: with an empty Loop spread the clip gets -1; otherwise true
                // gives -1 and false gives 1.
                hap.Loops = FLoop.SliceCount > 0 ? FLoop[idx % FLoop.SliceCount] ? -1 : 1 : -1;
                // An empty framedrop spread gives false here, although the pin's default value is
                // true.
                hap.FramedropEnabled = FEnableFramedrop.SliceCount > 0 ? FEnableFramedrop[idx % FEnableFramedrop.SliceCount] : false;
            }
        }
	}
}
