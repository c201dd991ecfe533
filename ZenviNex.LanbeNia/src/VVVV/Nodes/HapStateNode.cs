/*
 * Reports, for each slice of an incoming Media spread, the playback time, current frame, dropped
 * frame counts, opened and playing flags, and state and error text. Whenever the input changes,
 * HandleHapMedia attaches one event handler to each media, bound to its slice index, and first
 * detaches the handler of any slice the media moved from. Event callbacks only enqueue; Evaluate
 * drains the queue on its own thread, where OnMediaEventImpl derives the flags from each event
 * type and drops the handler of a closed media. Time and frame are polled on every Evaluate, while
 * the flags and strings change only through events.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using ZenviNex.LanbeNia;

namespace VVVV.Nodes
{
	#region PluginInfo
	[PluginInfo(Name = "HapState",
				Category = "LanbeNia (Deprecated)",
				Help = "Outputs the state of Hap Media instance",
				Tags = "",
				Author = "mediadev")]
	#endregion PluginInfo
	public class HapStateNode : IPluginEvaluate, IPartImportsSatisfiedNotification, IDisposable {
        #region fields & pins
       [Input("Hap Media")]
        public IDiffSpread<Media> FHapMedia;

        [Output("Current Time")]
        public ISpread<float> FOutputCurrentTime;

        [Output("Current Frame")]
        public ISpread<int> FOutputCurrentFrame;

        [Output("Dropped Frames Early")]
        public ISpread<int> FOutputDroppedFramesEarly;

        [Output("Dropped Frames Late")]
        public ISpread<int> FOutputDroppedFramesLate;

        [Output("Opened")]
        public ISpread<bool> FOutputOpened;

        [Output("Playing")]
        public ISpread<bool> FOutputPlaying;
	
        [Output("StateString")]
        public ISpread<string> FOutputStateString;

        [Output("ErrorString")]
        public ISpread<string> FOutputErrorString;

        /// <summary>
        /// Slice each media last got a handler for, used to tell whether a media is new or has
        /// moved to another slice.
        /// </summary>
        private Dictionary<Media, int> _mediaToSliceIdx = new Dictionary<Media, int>();
        private ConcurrentQueue<Tuple<object, MediaEvent.Type, MediaError, int>> _events = new ConcurrentQueue<Tuple<object, MediaEvent.Type, MediaError, int>>();
        /// <summary>
        /// Handler attached to each media, kept so that it can be detached on a move, on a Closed
        /// event, or in Dispose.
        /// </summary>
        private ConcurrentDictionary<Media, MediaEventHandler> _mediaToEventHandler = new ConcurrentDictionary<Media, MediaEventHandler>();
        #endregion fields & pins

        /// <summary>
        /// Each instance registers with the shared MediaManager, and Dispose makes the matching
        /// unregister call.
        /// </summary>
        public HapStateNode() {
            MediaManager.Instance.RegisterNode();
        }

        public void OnImportsSatisfied() {
        }

        /// <summary>
        /// An empty input leaves outputs and handlers as they were. Otherwise the outputs take the
        /// input's slice count, and each non-null media not yet bound to its current slice is
        /// rebound, with that slice reset to closed and no error.
        /// </summary>
        private void HandleHapMedia() {
            if (FHapMedia.SliceCount == 0) { return; }

            FOutputOpened.SliceCount = FHapMedia.SliceCount;
            FOutputPlaying.SliceCount = FHapMedia.SliceCount;
            FOutputStateString.SliceCount = FHapMedia.SliceCount;
            FOutputErrorString.SliceCount = FHapMedia.SliceCount;
            FOutputCurrentTime.SliceCount = FHapMedia.SliceCount;
            FOutputCurrentFrame.SliceCount = FHapMedia.SliceCount;
                FOutputDroppedFramesEarly.SliceCount = FHapMedia.SliceCount;
                FOutputDroppedFramesLate.SliceCount = FHapMedia.SliceCount;

            for (int i = 0; i < FHapMedia.SliceCount; ++i) {
                var m = FHapMedia[i % FHapMedia.SliceCount];

                if (m != null) {
                    int slice_idx;
                    // A media listed at two slices is rebound at each one and ends up bound to the
                    // last; for example the same media at slices 0 and 1 keeps only the handler
                    // for slice 1.
                    if (!_mediaToSliceIdx.TryGetValue(m, out slice_idx) || slice_idx != i) {
                        _mediaToSliceIdx.Remove(m);
                        _mediaToSliceIdx[m] = i;

                        // A fresh copy on each iteration, so the lambda holds this slice's index
                        // and not the shared loop variable.
                        var _slice_idx = i;
                        MediaEventHandler handler = (sender, type, error) => OnMediaEvent(sender, type, error, _slice_idx);
                        // The handler of the slice it moved from is removed first.
                        MediaEventHandler oldHandler;
                        if (_mediaToEventHandler.TryRemove(m, out oldHandler)) {
                            m.EventHandler -= oldHandler;
                        }
                        _mediaToEventHandler[m] = handler;
                        m.EventHandler += handler; 

                        FOutputOpened[i] = false;
                        FOutputPlaying[i] = false;
                        FOutputStateString[i] = MediaState.Closed.ToString();
                        FOutputErrorString[i] = MediaError.NoError.ToString();
                    }
                }
            }
        }

        /// <summary>
        /// Polls time and frame for every non-null media. Drop counts are read only while the media
        /// is opened, so a closed media keeps showing its last counts.
        /// </summary>
        public void Evaluate(int SpreadMax) {
            if (FHapMedia.IsChanged) {
                HandleHapMedia();
            }
					
            for (int i = 0; i < FHapMedia.SliceCount; ++i) {
                var m = FHapMedia[i];
                if (m != null) {
                    FOutputCurrentTime[i] = m.CurrentTime;
                    FOutputCurrentFrame[i] = m.VideoCurrentFrame;

                    if (m.IsOpened) {
                        int early, late;
                        m.GetFramedropCount(out early, out late);
                        FOutputDroppedFramesEarly[i] = early;
                        FOutputDroppedFramesLate[i] = late;
                    }
                }
            }

            // Swapping in an empty queue lets events raised during processing wait for the next
            // Evaluate instead of being lost.
            var oldPendingEvents = new ConcurrentQueue<Tuple<object, MediaEvent.Type, MediaError, int>>();
            lock (_events) {
                oldPendingEvents = System.Threading.Interlocked.Exchange(ref _events, oldPendingEvents);
            }
            foreach (var e in oldPendingEvents) {
                OnMediaEventImpl(e.Item1, e.Item2, e.Item3, e.Item4);
            }
        }

        /// <summary>
        /// Detaches every handler this node attached, then unregisters; the media themselves are
        /// not closed here.
        /// </summary>
        public void Dispose() {
            foreach (var item in _mediaToEventHandler) {
                item.Key.EventHandler -= item.Value;
            }
            MediaManager.Instance.UnregisterNode();
        }

        private void OnMediaEvent(object sender, MediaEvent.Type type, MediaError error, int idx) {
            // Under the lock Evaluate swaps the queue in, so no event goes into a queue already read.
            lock (_events) {
                _events.Enqueue(new Tuple<object, MediaEvent.Type, MediaError, int>(sender, type, error, idx));   
            }
        }

        /// <summary>
        /// Events for slices beyond the current input are dropped. The state string is set first,
        /// and a Closed event detaches the handler and forgets the slice even when that media no
        /// longer sits at idx.
        /// </summary>
        private void OnMediaEventImpl(object sender, MediaEvent.Type type, MediaError error, int idx) {
            if (idx >= FHapMedia.SliceCount) {
                return;
            }
            var m = (Media)sender;

            FOutputStateString[idx] = m.State.ToString();

            if (type == MediaEvent.Type.Closed) {
                MediaEventHandler handler;
                if (_mediaToEventHandler.TryRemove(m, out handler)) {
                    m.EventHandler -= handler;
                }
                _mediaToSliceIdx.Remove(m);
            }

            // The flags belong to whatever media now sits at idx, so events from a media that left
            // this slice change nothing further.
            if (!ReferenceEquals(m, FHapMedia[idx])) {
                return;
            }

            // A Paused, Playing or Stopped state implies an opened media. An event not handled by
            // the branches below then sets Opened if it was still false.
            var maybe_opened_state = m.State == MediaState.Paused ||
                                     m.State == MediaState.Playing || 
                                     m.State == MediaState.Stopped;
            var set_opened = !FOutputOpened[idx] && maybe_opened_state;
            if (type == MediaEvent.Type.Opened) {
                FOutputOpened[idx] = true;
                FOutputPlaying[idx] = false;
            } else if (type == MediaEvent.Type.Closed) {
                FOutputOpened[idx] = false;
                FOutputPlaying[idx] = false;
            } else if (type == MediaEvent.Type.PlaybackStarted || type == MediaEvent.Type.PlaybackResumed) {
                FOutputPlaying[idx] = true;
            } else if (type == MediaEvent.Type.PlaybackStopped || type == MediaEvent.Type.PlaybackSuspended) {
                FOutputPlaying[idx] = false;
            } else if (set_opened) {
                FOutputOpened[idx] = true;
            }

            // A playback error or a failed open clears Opened and shows the error; every other
            // event resets the error text to NoError.
            if (type == MediaEvent.Type.PlaybackErrorOccured || type == MediaEvent.Type.OpenFailed) {
                FOutputOpened[idx] = false;
                FOutputErrorString[idx] = error.ToString();
            } else {
                FOutputErrorString[idx] = MediaError.NoError.ToString();
            }
        }
    }
}
