/*
 * Exposes one Media object per slice of the Path input: a Media is created and opened on an Open
 * bang, replaced with an empty one on a Close bang, and the opened file's duration, frame count,
 * framerate, size and audio flag are reported. Media events can arrive on other threads, so
 * OnMediaEvent only queues them in a bag under a lock, and Evaluate drains that bag on its own
 * thread before it touches outputs. _mediaSpread holds the media per slice, and _mediaToSpreadIdx
 * maps each media back to its slice so that its events update the right outputs. The node
 * registers with MediaManager when constructed and unregisters in Dispose.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using ZenviNex.LanbeNia;
using VVVV.Core.Logging;
using System.Threading.Tasks;
using System.Threading;

namespace VVVV.Nodes
{
	#region PluginInfo
	[PluginInfo(Name = "HapReader", 
				Category = "LanbeNia (Deprecated)", 
				Help = "Reads Hap file", 
				Tags = "", 
				Author = "mediadev")]
    #endregion PluginInfo
    public class HapReaderNode : IPluginEvaluate, IPartImportsSatisfiedNotification, IDisposable {
        #region fields & pins
        [Input("Path", StringType = StringType.Filename)]
        public ISpread<string> FPath;

        [Input("Preload To Memory", DefaultBoolean = false, IsToggle = true)]
        public ISpread<bool> FPreloadToMemory;

        [Input("Enable Audio", DefaultBoolean = false, IsToggle = true)]
        public ISpread<bool> FEnableAudio;

        [Input("Open", IsBang = true)]
        public IDiffSpread<bool> FOpen;

        [Input("Close", IsBang = true)]
        public IDiffSpread<bool> FClose;

        [Input("TTY output enabled", IsToggle = true, IsSingle = true, DefaultBoolean = false, Visibility = PinVisibility.OnlyInspector)]
        public IDiffSpread<bool> FTTYOutputEnabled;

        [Input("Num Parallel Decompress Frames", IsSingle = true, DefaultValue = 1.0, MinValue = 1.0)]
        public IDiffSpread<int> FNumParallelDecompressFrames;

        [Output("Hap Media")]
        public ISpread<Media> FOutputHapMedia;

        [Output("Duration")]
        public ISpread<float> FDuration;

        [Output("Total Video Frames")]
        public ISpread<int> FTotalVideoFrames;

        [Output("Video Stream Framerate")]
        public ISpread<float> FVideoStreamFramerate;

        [Output("Video Stream Width")]
        public ISpread<int> FVideoStreamWidth;

        [Output("Video Stream Height")]
        public ISpread<int> FVideoStreamHeight;

        [Output("Has Audio")]
        public ISpread<bool> FHasAudio;

        [Import()]
        public ILogger FLogger;

        /// <summary>
        /// Media per slice; index i feeds slice i of the Hap Media output, so it must hold at least
        /// count entries before the copy at the end of Evaluate.
        /// </summary>
        private List<Media> _mediaSpread = new List<Media>();
        /// <summary>
        /// Event handlers read this map when an event fires, not when they are attached, so a media
        /// reports the slice index that PlaceMediaAt stored for it last.
        /// </summary>
        private ConcurrentDictionary<Media, int> _mediaToSpreadIdx = new ConcurrentDictionary<Media, int>();

        /// <summary>
        /// Events queued by OnMediaEvent; Evaluate swaps in a new bag and handles the old one. A
        /// bag keeps no order, so the events of one frame may be handled in any order.
        /// </summary>
        private ConcurrentBag<Tuple<object, MediaEvent.Type, MediaError, int>> _events = new ConcurrentBag<Tuple<object, MediaEvent.Type, MediaError, int>>();
        private List<Tuple<Media, string>> _mediaToOpen = new List<Tuple<Media, string>>();
        #endregion fields & pins

        /// <summary>
        /// Each node instance registers with the shared MediaManager, and Dispose makes the
        /// matching unregister call.
        /// </summary>
        public HapReaderNode() {
            MediaManager.Instance.RegisterNode();
        }

        public void OnImportsSatisfied() {
            UpdateLoggerIfNeeded();
        }

        /// <summary>
        /// Only a change of the TTY pin swaps the Debug logger: true routes it to the host logger
        /// and false sets null. An empty pin leaves the logger as it is.
        /// </summary>
        private void UpdateLoggerIfNeeded() {
            if (FTTYOutputEnabled.SliceCount > 0) {
                if (FTTYOutputEnabled.IsChanged) {
                    Debug.SetLogger(FTTYOutputEnabled[0] ? FLogger : null);
                }
            }
        }

        /// <summary>
        /// Installs media at slice_idx, closes the media that held that slice, and zeroes the
        /// slice's info outputs until an Opened event fills them in. Evaluate visits indices in
        /// increasing order and HandlePath fills every gap, so an index past the end equals the
        /// current count and the insert appends.
        /// </summary>
        private void PlaceMediaAt(Media media, int slice_idx) {
            if (_mediaSpread.Count <= slice_idx) {
                _mediaSpread.Insert(slice_idx, media);
            } else {
                _mediaSpread[slice_idx].Close();
                _mediaSpread[slice_idx] = media;
            }

            FDuration[slice_idx] = 0.0f;
            FTotalVideoFrames[slice_idx] = 0;
            FVideoStreamFramerate[slice_idx] = 0.0f;
            FVideoStreamWidth[slice_idx] = 0;
            FVideoStreamHeight[slice_idx] = 0; 
            FHasAudio[slice_idx] = false;
            _mediaToSpreadIdx[media] = slice_idx;
            // The handler looks up the slice on each event, so moving a media to another slice
            // only needs its map entry updated.
            media.EventHandler += (sender, type, error) => OnMediaEvent(sender, type, error, _mediaToSpreadIdx[media]);
        }

        /// <summary>
        /// Makes sure a slice exists for idx, holding an unopened media. An existing slice is left
        /// untouched, so a new path has no effect until Open.
        /// </summary>
        private void HandlePath(int idx) {
            if (idx >= _mediaSpread.Count) {
                PlaceMediaAt(new Media(), idx);
            }
        }

        private void HandleOpen(int idx) {
            // A slice without an Open bang still gets an empty media, so _mediaSpread always covers
            // every index below count before the output loop reads it.
            if (!FOpen[idx % FOpen.SliceCount]) {
                if (idx >= _mediaSpread.Count) {
                    PlaceMediaAt(new Media(), idx);
                }
                return;
            }

            // Each pin is read at idx modulo its slice count, so shorter spreads repeat: with 3
            // paths and 1 Open slice, a single bang opens all three.
            var path = FPath[idx % FPath.SliceCount];
            var preloadToMemory = FPreloadToMemory[idx % FPreloadToMemory.SliceCount];
            var enableAudio = FEnableAudio[idx % FEnableAudio.SliceCount];
            var m = new Media{ preloadToMemory = preloadToMemory, enableAudio = enableAudio };
            PlaceMediaAt(m, idx);

            // The media is placed before Open is called, so its events already find their slice
            // index in _mediaToSpreadIdx.
            m.Open(path);
        }

        /// <summary>
        /// A Close bang replaces the slice's media with a fresh empty one, and PlaceMediaAt closes
        /// the old one and zeroes the slice's info. The index wraps on the media count: with 5
        /// media, idx 7 replaces slice 2.
        /// </summary>
        private void HandleClose(int idx) {
            if (!FClose[idx % FClose.SliceCount]) {
                return;
            }
            if (_mediaSpread.Count == 0) {
                return;
            }

            int dst_idx = idx % _mediaSpread.Count;
            lock (_mediaToOpen) {
                PlaceMediaAt(new Media(), dst_idx % _mediaSpread.Count);
            }
        }

        /// <summary>
        /// Runs once per host frame: it updates every media, drains queued events into the info
        /// outputs, and then rebuilds slices only when Open or Close has changed.
        /// </summary>
        public void Evaluate(int SpreadMax) {
            UpdateLoggerIfNeeded();
					
            foreach (var m in _mediaSpread) {
                m.Update();
            }

            var oldPendingEvents = new ConcurrentBag<Tuple<object, MediaEvent.Type, MediaError, int>>();
            lock (_events) {
                // The exchange under the lock hands the filled bag to this thread and leaves an
                // empty one for the handlers.
                oldPendingEvents = Interlocked.Exchange(ref _events, oldPendingEvents);
            }
            foreach (var e in oldPendingEvents) {
                OnMediaEventImpl(e.Item1, e.Item2, e.Item3, e.Item4);
            }

            // Slices are rebuilt only on an Open or Close change; a new Path alone does nothing
            // until the next bang, which then adds the slices it brought.
            if (!FOpen.IsChanged && !FClose.IsChanged) { return; }

            // count is the longer of Path and Open, or 0 if either is empty; for example 2 paths
            // and 3 Open slices give 3 slices, and slice 2 reuses path 0.
            var count = FPath.SliceCount == 0 || FOpen.SliceCount == 0 ? 0 : 
                        Math.Max(FPath.SliceCount, FOpen.SliceCount);
            for (int i = 0; i < count; ++i) {
                HandlePath(i);
                if (FOpen.IsChanged) {
                    HandleOpen(i);
                }
                if (FClose.IsChanged) {
                    HandleClose(i);
                }
            }

            if (_mediaToOpen.Count > 0) {
                var t = new Task(() => {
                    lock (_mediaToOpen) {
                        foreach (var item in _mediaToOpen) {
                            var m = item.Item1;
                            var path = item.Item2;
                            m.Open(path);
                        }
                        _mediaToOpen.Clear();
                    }
                });
                t.Start();
            }

            // The info outputs are resized together with the media output, so all of them keep
            // count slices.
            if (FOutputHapMedia.SliceCount != count) {
                FOutputHapMedia.SliceCount = count;
                FDuration.SliceCount = count;
                FTotalVideoFrames.SliceCount = count;
                FVideoStreamFramerate.SliceCount = count;
                FVideoStreamWidth.SliceCount = count;
                FVideoStreamHeight.SliceCount = count;
                FHasAudio.SliceCount = count;
            }

            for (int i = 0; i < count; ++i) {
                FOutputHapMedia[i] = _mediaSpread[i];
            }
        }

        /// <summary>
        /// Closes each media this node holds and then unregisters from MediaManager.
        /// </summary>
        public void Dispose() {
            foreach (var m in _mediaSpread) {
                m.Close();
            }
            _mediaSpread.Clear();
            MediaManager.Instance.UnregisterNode();
            GC.SuppressFinalize(this);
        }

        private void OnMediaEvent(object sender, MediaEvent.Type type, MediaError error, int idx) {
            // Under the lock Evaluate swaps the bag in, so no event goes into a bag already read.
            lock (_events) {
                _events.Add(new Tuple<object, MediaEvent.Type, MediaError, int>(sender, type, error, idx));     
            }
        }

        /// <summary>
        /// Drops events whose slice lies beyond the current output size. Only an Opened event
        /// changes outputs, copying the media's stream info into its slice.
        /// </summary>
        private void OnMediaEventImpl(object sender, MediaEvent.Type type, MediaError error, int slice_idx) {
            if (slice_idx >= FOutputHapMedia.SliceCount) {
                return;
            }
            var m = (Media)sender;

            if (type == MediaEvent.Type.Opened) {
                FDuration[slice_idx] = m.DurationSeconds;
                FTotalVideoFrames[slice_idx] = m.VideoNumFrames;
                FVideoStreamFramerate[slice_idx] = m.VideoFramerate;
                FVideoStreamWidth[slice_idx] = m.VideoWidth;
                FVideoStreamHeight[slice_idx] = m.VideoHeight;
                FHasAudio[slice_idx] = m.HasAudio;
            }
        }
    }
}
