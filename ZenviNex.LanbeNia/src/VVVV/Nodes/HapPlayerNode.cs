/*
 * Implements a vvvv DX11 node that plays one video Media per slice of the Path spread and outputs
 * a texture, metadata and state for each slice. When an Open or Close bang arrives, Evaluate
 * copies the input pins and starts a background task. That task opens new Media objects, at most
 * Num Parallel Open at a time, then takes _mediaSpreadLocker to publish a new _mediaSpread and
 * queue replaced or closed media in _mediaToClose. Update(context), the IDX11ResourceHost entry
 * point, holds the same lock while it does several things: it drives MediaManager, applies
 * playback pins, closes queued media, resizes the outputs, refreshes flagged info slices and
 * assigns textures, converting YCoCg and YUVA444P10LE through a TextureEffect. Media events raised
 * on other threads are queued in a bag that Update drains. Dispose closes all media, disposes the
 * effects and unregisters from MediaManager.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel.Composition;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;
using VVVV.Core.Logging;

using VVVV.DX11;
using FeralTic.DX11;
using FeralTic.DX11.Resources;
using SlimDX;
using SlimDX.Direct3D11;
using NorroLin.Lib;
using ZenviNex.LanbeNia;

namespace VVVV.Nodes
{
    #region PluginInfo
    [PluginInfo(Name = "HapPlayer", Category = "LanbeNia", Help = "Play Hap videos", Tags = "", Author = "jdoe")]
    #endregion PluginInfo
    public class HapPlayerNode : IPluginEvaluate, IPartImportsSatisfiedNotification, IDX11ResourceHost, IDisposable
    {
        #region private fields
        // A cached info
        internal class Info
        {
            /// <summary>
            /// Becomes true once CreateTextures has succeeded and the output slot has been filled;
            /// until then Update retries the first-time initialization on every frame.
            /// </summary>
            internal bool textureAssigned = false;
            internal bool wasInvalidated = false;

            /// <summary>
            /// The colour-conversion effect, created only for YCoCg, YCoCgAndAlphaP and
            /// YUVA444P10LE; it is disposed in HandleMediaToClose or Dispose.
            /// </summary>
            internal TextureEffect textureEffect = null;
        }

        /// <summary>
        /// Set by the open task after it publishes a new spread; UpdateMediaSpread reads and clears
        /// it so that every pin-driven setting is applied once to each opened media of the new
        /// spread.
        /// </summary>
        private bool _mediaSpreadChanged = false;

        // lock on any access writing/reading of _mediaSpread / _info / _mediaToClose
        private object _mediaSpreadLocker = new object();

        /// <summary>
        /// The current media per slice, with null where a slice has none; it is never mutated, only
        /// replaced as a whole by the open task while the lock is held.
        /// </summary>
        private ReadOnlyCollection<Media> _mediaSpread = new ReadOnlyCollection<Media>(new List<Media>());
        /// <summary>
        /// Keeps the exact delegate subscribed to each media, so the Closed event can unsubscribe
        /// that same instance; a freshly built lambda would not match.
        /// </summary>
        private ConcurrentDictionary<Media, MediaEventHandler> _mediaToEventHandler = new ConcurrentDictionary<Media, MediaEventHandler>(); // avoid recreating lambdas

        /// <summary>
        /// Events queued from media threads as (sender, type, error, slice index); Update swaps the
        /// bag out and applies the events under the spread lock.
        /// </summary>
        private ConcurrentBag<Tuple<object, MediaEvent.Type, MediaError, int>> _events = new ConcurrentBag<Tuple<object, MediaEvent.Type, MediaError, int>>();

        /// <summary>
        /// Media waiting to be closed, each with the slice index it occupied; filled by the open
        /// task and drained by HandleMediaToClose, both under the lock.
        /// </summary>
        private List<Tuple<Media, int>> _mediaToClose = new List<Tuple<Media, int>>();

        /// <summary>
        /// Per-media render state; the open task creates an entry for each new media and
        /// HandleMediaToClose removes it.
        /// </summary>
        private Dictionary<Media, Info> _info = new Dictionary<Media, Info>();
        /// <summary>
        /// Slice indices whose info outputs must be rewritten on the next Update; all slices are
        /// set after a new spread is published, and a slice is set again once its old media has
        /// finished closing.
        /// </summary>
        private ConcurrentDictionary<int, bool> _idxToNeedUpdateInfo = new ConcurrentDictionary<int, bool>();

        /// <summary>
        /// Count of live effects; it is only incremented when an effect is created and decremented
        /// when one is disposed.
        /// </summary>
        private int _numEffects = 0; // for debug

        // Do not dispose this task. Just check its status using (_openTask == null || _openTask.IsCompleted)
        private Task _openTask = null;
        /// <summary>
        /// Set when an Open/Close bang arrives while a task is still running, or when the task
        /// cannot get the lock; it makes Evaluate run an open pass later without a new bang.
        /// </summary>
        private bool _openTriggered_but_TaskWasNotCompleted_or_LockFailed = false; // to restart reading after task is finished (or after lock failed)

        // Needed to load resources
        private ReadOnlyDictionary<string, byte[]> _shaderNameToByteCode = null;

        #endregion private fields

        // input pins
        [Input("Path", StringType = StringType.Filename)]
        public ISpread<string> FPath;

        [Input("Preload To Memory", IsToggle = true, DefaultBoolean = false)]
        public ISpread<bool> FPreloadToMemory;

        [Input("Enable Audio", IsToggle = true, DefaultBoolean = false)]
        public ISpread<bool> FEnableAudio;

        [Input("Open", IsBang = true)]
        public IDiffSpread<bool> FOpen;

        [Input("Close", IsBang = true)]
        public IDiffSpread<bool> FClose;

        /// <summary>
        /// Maximum number of media the open task waits on at once; only slice 0 is read, once per
        /// open pass.
        /// </summary>
        [Input("Num Parallel Open", IsSingle = true, DefaultValue = 6, MinValue = 1, MaxValue = 30, Visibility = PinVisibility.OnlyInspector)]
        public IDiffSpread<int> FNumParallelOpen;

        /// <summary>
        /// Lock timeout in milliseconds for Update; the open task waits twice this long.
        /// </summary>
        [Input("Timeout.ms", IsSingle = true, DefaultValue = 40, MinValue = 2, MaxValue = 1000, Visibility = PinVisibility.OnlyInspector)]
        public ISpread<int> FTimeOut;

        [Input("Logging level (TTY)", IsSingle = true, DefaultEnumEntry = "Error", Visibility = PinVisibility.OnlyInspector)]
        public IDiffSpread<VVVV.Core.Logging.LogType> FLoggingLevel;

        [Input("Play", IsToggle = true, DefaultBoolean = false)]
        public IDiffSpread<bool> FPlay;

        [Input("Speed", DefaultValue = 1)]
        public IDiffSpread<float> FSpeed;

        [Input("Seek frame", MinValue = 0)]
        public IDiffSpread<int> FSeekFrame;

        /// <summary>
        /// Checked on every Update frame by HandleDoSeek; a seek happens only on frames where this
        /// slice is true.
        /// </summary>
        [Input("Do Seek", IsBang = true, DefaultBoolean = false)]
        public IDiffSpread<bool> FDoSeek;

        /// <summary>
        /// True sets Loops to -1 on the media, false sets it to 1.
        /// </summary>
        [Input("Loop", IsToggle = true, DefaultBoolean = true)]
        public IDiffSpread<bool> FLoop;

        [Input("Start Frame", MinValue = 0)]
        public IDiffSpread<int> FStartFrame;

        [Input("End Frame", MinValue = 0)]
        public IDiffSpread<int> FEndFrame;

        [Input("Next Frame", IsBang = true)]
        public IDiffSpread<bool> FNextFrame;

        [Input("Prev Frame", IsBang = true)]
        public IDiffSpread<bool> FPrevFrame;

        [Input("Enable Framedrop", IsToggle = true, DefaultBoolean = false)]
        public IDiffSpread<bool> FEnableFramedrop;

        // Output pins
        [Output("Texture")]
        protected Pin<DX11Resource<DX11Texture2D>> FOutputTexture;
        
        [Output("Duration")]
        public ISpread<float> FOutDuration;

        [Output("Frame Count")]
        public ISpread<int> FOutFrameCount;

        [Output("Framerate")]
        public ISpread<float> FOutFramerate;

        [Output("Size")]
        public ISpread<Vector2> FOutSize;
        
        [Output("Has Audio")]
        public ISpread<bool> FOutHasAudio;

        [Output("Opened")]
        public ISpread<bool> FOutOpened;

        [Output("State String")]
        public ISpread<string> FOutStateString;

        [Output("Error String")]
        public ISpread<string> FOutErrorString;

        [Output("State")]
        public ISpread<HapPlayerState> FOutState;

        /// <summary>
        /// Exposes the Media objects themselves so other nodes can use them.
        /// </summary>
        [Output("Media (HapAudio)")]
        public ISpread<Media> FOutMedia;

        [Import()]
        public ILogger FLogger;

        /// <summary>
        /// Pairs with UnregisterNode in Dispose, so MediaManager's node registration stays
        /// balanced.
        /// </summary>
        public HapPlayerNode()
        {
            MediaManager.Instance.RegisterNode();
        }

        /// <summary>
        /// Loads the byte code for the two shaders that CreateColorConversionEffect looks up by
        /// name, so this must run before any effect is created.
        /// </summary>
        public void OnImportsSatisfied()
        {
            _shaderNameToByteCode = new ReadOnlyDictionary<string, byte[]>(new Dictionary<string, byte[]>()
            {
                {"HapQ", ShaderUtils.GetShaderByteCode("HapQ")},
                {"YUV", ShaderUtils.GetShaderByteCode("YUV")}
            });

            Debug.SetLogger(FLogger);
        }

        /// <summary>
        /// Slices wrap by modulo: with idx 5 and two Play slices, Play[1] is used. An empty Play
        /// spread counts as false. With onlyPlay the method may start playback but never pauses,
        /// which is why seek and loop changes call it this way.
        /// </summary>
        private void HandlePlay(int idx, bool onlyPlay = false)
        {
            Media media = _mediaSpread[idx];
            if ((FPlay.SliceCount > 0) && FPlay[idx % FPlay.SliceCount])
                media.Play();
            else if (!onlyPlay)
                media.Pause();
        }

        private void HandleSpeed(int idx)
        {
            Media media = _mediaSpread[idx];
            // An empty Speed spread falls back to normal speed 1.0.
            float speed = (FSpeed.SliceCount > 0) ? FSpeed[idx % FSpeed.SliceCount] : 1.0f;
            media.PlaybackSpeed = speed;
        }

        /// <summary>
        /// Called on every frame for each opened media but acts only when the Do Seek slice is
        /// true.
        /// </summary>
        private void HandleDoSeek(int idx)
        {
            Media media = _mediaSpread[idx];

            if ((FDoSeek.SliceCount <= 0) || !FDoSeek[idx % FDoSeek.SliceCount])
                return;

            // The frame count plus one is used as the limit for EndFrame in the test below.
            int numFrames = media.VideoNumFrames + 1;
            int currentFrame = media.VideoCurrentFrame;

            int seekFrame = FSeekFrame[idx % FSeekFrame.SliceCount];
            int endFrame = media.EndFrame;

            // Seeks only if the media is not already on the target frame and EndFrame is below the
            // limit; for 100 frames the limit is 101, so EndFrame 100 passes and 101 does not.
            if ((currentFrame != seekFrame) && (endFrame < numFrames))
            {
                media.SeekToFrame(seekFrame);
                // After a seek, playback resumes if Play is set; a paused media is not paused
                // again.
                HandlePlay(idx, true);
            }
        }

        private void HandleLoop(int idx)
        {
            // Changing Loop also re-runs HandlePlay without pausing, so a playing media keeps
            // playing.
            _mediaSpread[idx].Loops = FLoop[idx % FLoop.SliceCount] ? -1 : 1;
            HandlePlay(idx, true);
        }

        /// <summary>
        /// Does nothing on most frames: work starts only on a change of Open or Close, or when an
        /// earlier pass must be retried.
        /// </summary>
        public void Evaluate(int SpreadMax)
        {
            // Only the first slice sets the global log level, and only when the pin changed.
            if (FLoggingLevel.IsChanged)
                Debug.LogLevel = FLoggingLevel[0];

            // If we are already opening/closing, wait for them to be finished
            if (!(FOpen.IsChanged || FClose.IsChanged || this._openTriggered_but_TaskWasNotCompleted_or_LockFailed))
                return;

            // Only one open task runs at a time; a task that is still running causes the retry
            // flag to be set in the else branch.
            if ((_openTask == null) || (_openTask.IsCompleted))
            {
                // open files using another thread (can take ages if files are not preloaded to memory)
                _openTriggered_but_TaskWasNotCompleted_or_LockFailed = false;
                // The pins are copied into lists here, so the background task reads this frame's
                // values and never touches the pins from another thread.
                ReadOnlyCollection<string> pathList = FPath.ToList().AsReadOnly();
                ReadOnlyCollection<bool> openList = FOpen.ToList().AsReadOnly();
                ReadOnlyCollection<bool> closeList = FClose.ToList().AsReadOnly();
                ReadOnlyCollection<bool> preloadToMemoryList = FPreloadToMemory.ToList().AsReadOnly();
                ReadOnlyCollection<bool> enableAudioList = FEnableAudio.ToList().AsReadOnly();
                ReadOnlyCollection<bool> playList = FPlay.ToList().AsReadOnly();
                int timeout = this.FTimeOut[0];
                int numParallelOpen = FNumParallelOpen[0];

                // Runs off the main thread, because opening can block for a long time when files
                // are not preloaded.
                _openTask = Task.Run(() =>
                {
                    // One entry per Path slice, with null where a slice is not opened, so
                    // positions match slice indices.
                    List<Media> newMediaList = new List<Media>(); // new list
                    // Media that have been started but are neither opened nor in error, each
                    // mapped to its slice index.
                    Dictionary<Media, int> mediaBeingOpened = new Dictionary<Media, int>();

                    // The number of slices to open; the wait loop uses it to know when the last
                    // open has been started and everything left must be drained.
                    int numToOpen = 0;
                    for (int idx = 0; idx < pathList.Count; idx++)
                    {
                        if (!(openList[idx % openList.Count]))
                            continue;
                        numToOpen += 1;
                    }
                    int numOpened = 0;

                    for (int idx = 0; idx < pathList.Count; idx++)
                    {
                        string path = pathList[idx % pathList.Count];


                        // Skip slices that are not being opened
                        if (!openList[idx % openList.Count])
                        {
                            newMediaList.Add(null);
                            continue;
                        }

                        // Create a new media
                        bool playOnOpen = (playList.Count > 0) && playList[idx % playList.Count];
                        // Unlike Play, these two spreads are read without an empty check.
                        bool preloadToMemory = preloadToMemoryList[idx % preloadToMemoryList.Count];
                        bool enableAudio = enableAudioList[idx % enableAudioList.Count];

                        // Every new media is created with audio-master sync.
                        Media media = new Media { preloadToMemory = preloadToMemory, enableAudio = enableAudio, playOnOpen = playOnOpen, SyncMode = SyncMode.SyncAudioMaster };

                        // avoid "Access to modified closure.": https://stackoverflow.com/a/9344302
                        int _slice_idx = idx;
                        // Each callback carries its own slice index, which OnMediaEventImpl uses
                        // to address the outputs.
                        MediaEventHandler callback = (object sender, MediaEvent.Type type, MediaError error) => OnMediaEvent(sender, type, error, _slice_idx);
                        _mediaToEventHandler[media] = callback; // store the lambda, otherwise we will have to recreate it when we want to deregister event listener
                        media.EventHandler += callback;

                        // Open only starts the process; completion is polled in the loop below.
                        media.Open(path);
                        newMediaList.Add(media);
                        mediaBeingOpened[media] = idx;

                        numOpened += 1;
                        // Waits while the limit is reached, and once the last open has started,
                        // until none remain. With a limit of 6 and 10 slices, the sixth open
                        // blocks until one finishes, each later open frees a place, and after the
                        // tenth the loop drains all the rest.
                        while ((mediaBeingOpened.Count >= numParallelOpen) || ((numOpened == numToOpen) && (mediaBeingOpened.Count > 0)))
                        {
                            Media mediaToRemove = null;
                            foreach ( KeyValuePair <Media, int> kv in mediaBeingOpened)
                            {
                                Media media_ = kv.Key;
                                // Polling Update advances the media's state so that IsOpened or
                                // Error can become true.
                                media_.Update();
                                if (media_.IsOpened || (media_.State == MediaState.Error))
                                {
                                    media_.SyncMode = SyncMode.SyncAudioMaster; // all new media should follow SyncMode
                                    mediaToRemove = media_;
                                    // Leaves the foreach before Remove is called, because changing
                                    // the dictionary during enumeration would throw.
                                    break;
                                }
                            }
                            if (mediaToRemove != null)
                                mediaBeingOpened.Remove(mediaToRemove);
                            else
                                Thread.Sleep(5); // give some time to NorroLin thread
                        }
                        
                    }

                    // Waits up to twice the per-frame timeout for the lock that Update() holds
                    // while it renders. If the lock is not taken, the media opened in this run are
                    // closed and the open is run again on a later Evaluate.
                    if (Monitor.TryEnter(_mediaSpreadLocker, 2*timeout))
                    {
                        try // finally: release the lock
                        {
                            // new media should replace old ones
                            List<bool> willBeClosed = new List<bool> ();
                            // For each old slice, a new media in the same slice always queues the
                            // old one for closing; otherwise a Close bang queues it and marks the
                            // slice so that it becomes empty.
                            for (int i = 0; i < _mediaSpread.Count; i++) // close old media
                            {
                                willBeClosed.Add(false);
                                Media oldMedia = _mediaSpread[i];
                                if (oldMedia == null)
                                    continue;
                                if (newMediaList.Count > i && newMediaList[i] != null) // there is a new media for us
                                    _mediaToClose.Add(new Tuple<Media, int>(oldMedia, i));
                                else if (closeList[i % closeList.Count]) // user asked to close it
                                {
                                    // Close() will take a while
                                    _mediaToClose.Add(new Tuple<Media, int>(oldMedia, i));
                                    willBeClosed[i] = true;
                                }
                            }
                                
                            // Create info for each new media
                            foreach (Media media in newMediaList)
                                if (media != null)
                                    _info[media] = new Info();

                            // replace new media that are marked to close with nulls
                            for (int i = 0; i < newMediaList.Count; i++)
                                if (willBeClosed.Count > i && willBeClosed[i])
                                    newMediaList[i] = null;
                                else if ((newMediaList[i] == null) && (_mediaSpread.Count > i))
                                    newMediaList[i] = _mediaSpread[i];
                            // fill the rest of remaining in _mediaSpread
                            if (_mediaSpread.Count > newMediaList.Count)
                                for (int i = newMediaList.Count; i < _mediaSpread.Count; i++) // close old media
                                {
                                    // The new spread is shorter than the old one, so the media in
                                    // the dropped slices are queued for closing.
                                    Media oldMedia = _mediaSpread[i];
                                    if (oldMedia != null)
                                        _mediaToClose.Add(new Tuple<Media, int>(oldMedia, i));
                                }

                            // Set before publishing; Update cannot see either change until the
                            // lock is released.
                            _mediaSpreadChanged = true;
                            _mediaSpread = new ReadOnlyCollection<Media>(newMediaList);

                            // Every slice refreshes its info outputs on the next Update, which
                            // resets the slices that ended up empty.
                            for (int i = 0; i < _mediaSpread.Count; i++)
                                _idxToNeedUpdateInfo[i] = true;
                        }
                        finally
                        {
                            Monitor.Exit(_mediaSpreadLocker);
                        }
                    }
                    else
                    {
                        // This pass's media will never be published, so they are closed, and the
                        // flag below makes a later Evaluate run the whole open pass again.
                        foreach (Media media in newMediaList)
                            media?.Close();
                        _openTriggered_but_TaskWasNotCompleted_or_LockFailed = true;
                    }

                });
                Debug.LogDebug("DEBUG: FPath.IsChanged and _pathChangedTask is started");
            }
            else
            {
                Debug.LogWarning("WARNING: FPath.IsChanged but _pathChangedTask is not completed");
                // The bang would otherwise be lost; the next Evaluate retries once the running
                // task has completed.
                this._openTriggered_but_TaskWasNotCompleted_or_LockFailed = true;
            }
        }

        /// <summary>
        /// Walks the spread with mediaNum kept equal to the slice index and pushes pin values to
        /// each opened media.
        /// </summary>
        private void UpdateMediaSpread() // _mediaSpreadLocker should be locked
        {
            bool mediaSpreadChanged = this._mediaSpreadChanged; // this way it will not be changed while we are in the middle of this loop
            this._mediaSpreadChanged = false;

            int mediaNum = 0;
            foreach (Media media in _mediaSpread)
            {
                // Null or unopened slices are skipped but still counted, so later slices keep
                // their index.
                if ((media == null) || !media.IsOpened)
                {
                    mediaNum++;
                    continue;
                }

                media.Update();

                // Settings are reapplied when their pin changed or when a new spread was just
                // published.
                if (FPlay.IsChanged || mediaSpreadChanged)
                    HandlePlay(mediaNum);

                if (FSpeed.IsChanged || mediaSpreadChanged)
                    HandleSpeed(mediaNum);

                if (FLoop.IsChanged || mediaSpreadChanged)
                    HandleLoop(mediaNum);

                HandleDoSeek(mediaNum);

                // A step happens only on the frame where the bang changed and its slice is true.
                if (FNextFrame.IsChanged && FNextFrame[mediaNum % FNextFrame.SliceCount])
                    media.StepForward();

                if (FPrevFrame.IsChanged && FPrevFrame[mediaNum % FPrevFrame.SliceCount])
                    media.StepBackward();

                if (FStartFrame.IsChanged || mediaSpreadChanged)
                    media.StartFrame = FStartFrame[mediaNum % FStartFrame.SliceCount];

                if (FEndFrame.IsChanged || mediaSpreadChanged)
                    media.EndFrame = FEndFrame[mediaNum % FEndFrame.SliceCount];

                if (FEnableFramedrop.IsChanged || mediaSpreadChanged)
                    media.FramedropEnabled = FEnableFramedrop[mediaNum % FEnableFramedrop.SliceCount];

                mediaNum++;
            }
        }

        /// <summary>
        /// Runs inside Update with the lock held; it empties _mediaToClose on every call.
        /// </summary>
        private void HandleMediaToClose(DX11RenderContext context)
        {
            foreach (Tuple<Media, int> tuple in _mediaToClose)
            {
                Media media = tuple.Item1;
                int idx = tuple.Item2;
                // The effect is disposed only if the media is no longer in the current spread; the
                // Info entry is removed in every case.
                if (_info.ContainsKey(media) && _info[media].textureEffect != null && !_mediaSpread.Contains(media))
                {
                    _info[media].textureEffect.Dispose();
                    _numEffects--;
                }
                _info.Remove(media);
                // Close runs in the background because it can be slow. Afterwards the slice is
                // flagged, and the info refresh then shows the slice's current media or resets it
                // to the closed defaults.
                Task.Run(() => { media.Close(); })
                    .ContinueWith(antecedent => { _idxToNeedUpdateInfo[idx] = true; }); // It may be a race (lock timeout) but I hope that it will be rare and harmless
            }
            // Clears the context's unlocked pooled resources once, and only if something was
            // closed.
            if (_mediaToClose.Count > 0)
                context.ResourcePool.ClearUnlocked();
            _mediaToClose.Clear();
        }

        /// <summary>
        /// Per-frame render entry. If the lock is not acquired within Timeout.ms, the whole frame
        /// is skipped and the outputs keep their previous values.
        /// </summary>
        public void Update(DX11RenderContext context)
        {
            if (!Monitor.TryEnter(this._mediaSpreadLocker, this.FTimeOut[0]))
            {
                Debug.LogError("ERROR: The _mediaSpread lock was not acquired in Update()");
                return;
            }

            try   // finally: release the lock
            {
                try
                {
                    // A MediaManager failure is logged and swallowed, so this node's own per-slice
                    // work still runs.
                    MediaManager.Instance.Update(context);
                }
                catch (Exception e)
                {
                    Debug.LogError("ERROR: MediaManager.Instance.Update(context) Failed ");
                    Debug.LogError("ERROR: " + e.Message);
                }

                // Pin settings are applied before queued media are closed, all under the same
                // lock.
                this.UpdateMediaSpread();
                this.HandleMediaToClose(context);

                // Check for null media and resize spreads
                if (this.FOutputTexture.SliceCount != _mediaSpread.Count)
                {
                    // Every output spread is resized together to the media count, so slice indices
                    // line up across all outputs.
                    this.FOutputTexture.SliceCount = _mediaSpread.Count;

                    this.FOutDuration.SliceCount = _mediaSpread.Count;
                    this.FOutFrameCount.SliceCount = _mediaSpread.Count;
                    this.FOutFramerate.SliceCount = _mediaSpread.Count;
                    this.FOutSize.SliceCount = _mediaSpread.Count;
                    this.FOutHasAudio.SliceCount = _mediaSpread.Count;
                    this.FOutOpened.SliceCount = _mediaSpread.Count;
                    this.FOutStateString.SliceCount = _mediaSpread.Count;
                    this.FOutErrorString.SliceCount = _mediaSpread.Count;
                    this.FOutState.SliceCount = _mediaSpread.Count;
                    this.FOutMedia.SliceCount = _mediaSpread.Count;
                }

                for (int idx = 0; idx < _mediaSpread.Count; idx++)
                {
                    // Update output if it is needed
                    bool needToUpdateOutput = false;
                    // Info outputs are rewritten only for flagged slices, and each flag is cleared
                    // after use.
                    if (_idxToNeedUpdateInfo.TryGetValue(idx, out needToUpdateOutput) && needToUpdateOutput)
                    {
                        this.UpdateInfoForMedia(idx);
                        _idxToNeedUpdateInfo[idx] = false;
                    }

                    Media media = _mediaSpread[idx];
                    
                    // Process media
                    if (media != null)
                    {
                        // The existing state object is reused and its fields are overwritten, so a
                        // new one is allocated only for a null slice.
                        HapPlayerState state = FOutState[idx];
                        if (state == null)
                        {
                            FOutState[idx] = new HapPlayerState();
                            state = FOutState[idx];
                        }
                        state.CurrentTime = media.CurrentTime;
                        state.CurrentFrame = media.VideoCurrentFrame;
                        state.NumberOfLoopsSinceStart = media.LoopsSinceStart;
                        // Early and late drop counts are written straight into the state's fields.
                        media.GetFramedropCount(out state.EarlyDrops, out state.LateDrops);
                        state.Playing = media.IsPlaying;
                        FOutMedia[idx] = media;

                        // The resource container is created once per slice and then reused across
                        // frames.
                        if (FOutputTexture[idx] == null)
                            this.FOutputTexture[idx] = new DX11Resource<DX11Texture2D>();
                        
                        #region Upload textures to GPU
                        // Upload textures if playback has started.

                        if (media.FirstVideoFrameUploaded && _info[media].textureAssigned)
                        {
                            // just update, nothing to do
                            if (_info[media].textureEffect != null)
                                _info[media].textureEffect.Apply(context);
                        }
                        else if (!_info[media].textureAssigned && media.CreateTextures(context)) // first time initialization
                        {
                            // Chooses what the output texture is for the media's pixel format;
                            // this runs only once per media because textureAssigned is set below.
                            switch (media.VideoPixelFormat)
                            {
                                case PixelFormat.YCoCg:
                                case PixelFormat.YCoCgAndAlphaP:
                                case PixelFormat.YUVA444P10LE:
                                    // YCoCg, and YUVA through the YUV effect
                                    if (_info[media].textureEffect == null)
                                    {
                                        // The effect is created once per media and stays in Info,
                                        // so later frames only call Apply on it.
                                        _info[media].textureEffect = this.CreateColorConversionEffect(context, media);
                                        _numEffects++;
                                    }
                                    _info[media].textureEffect.Apply(context);
                                    // For these formats the output is the effect's converted
                                    // texture, not the media's native texture.
                                    FOutputTexture[idx][context] = _info[media].textureEffect.GetTexture();
                                    break;
                                case PixelFormat.RGB:
                                case PixelFormat.RGBA:
                                    // RGB(A): nothing to do, so we can just use texture without TextureEffect
                                    FOutputTexture[idx][context] = media.NativeTextures[0];
                                    break;
                                case PixelFormat.YUV420P:
                                case PixelFormat.YUV422P10LE:
                                case PixelFormat.YUV420P12LE:
                                case PixelFormat.YUV444P12LE:
                                case PixelFormat.YUV444P16LE:
                                case PixelFormat.YUVA444P16LE:
                                    // These YUV formats need no effect here; the first native
                                    // texture is output as it is.
                                    FOutputTexture[idx][context] = media.NativeTextures[0];
                                    break;
                                default:
                                    // An unknown format is logged once and leaves the output
                                    // texture unset, because textureAssigned is still set to true
                                    // below.
                                    Debug.LogError("HapTextureNode: unknown pixel format " + media.VideoPixelFormat);
                                    break;
                            }
                            _info[media].textureAssigned = true;
                        }

                        #endregion Upload textures to GPU
                    }
                }


                // A fresh bag is swapped in under the same lock that OnMediaEvent takes, so every
                // event goes either into the drained bag or into the new one.
                ConcurrentBag<Tuple<object, MediaEvent.Type, MediaError, int>> oldEvents = new ConcurrentBag<Tuple<object, MediaEvent.Type, MediaError, int>>();
                lock (this._events)
                {
                    oldEvents = Interlocked.Exchange<ConcurrentBag<Tuple<object, MediaEvent.Type, MediaError, int>>>(ref this._events, oldEvents);
                }
                // Events are applied while the spread lock is still held, so they see the same
                // _mediaSpread that this frame used.
                foreach (Tuple<object, MediaEvent.Type, MediaError, int> tuple in oldEvents)
                    OnMediaEventImpl(tuple.Item1, tuple.Item2, tuple.Item3, tuple.Item4);
            }
            finally
            {
                Monitor.Exit(_mediaSpreadLocker);
            }

        }

        /// <summary>
        /// Maps the pixel format to a shader and technique name, with YCoCg giving HapQ/HapQ. It
        /// returns null for other formats and when creation throws.
        /// </summary>
        private TextureEffect CreateColorConversionEffect(DX11RenderContext context, Media media)
        {
            string shaderName, techniqueName;
            switch (media.VideoPixelFormat)
            {
                case PixelFormat.YCoCg:
                    shaderName = "HapQ";
                    techniqueName = "HapQ";
                    break;
                case PixelFormat.YCoCgAndAlphaP:
                    shaderName = "HapQ";
                    techniqueName = "HapQAlpha";
                    break;
                case PixelFormat.YUVA444P10LE:
                    shaderName = "YUV";
                    techniqueName = "YUVA2RGBA";
                    break;
                default:
                    return null;
            }

            try
            {
                // The byte code comes from the dictionary filled in OnImportsSatisfied.
                TextureEffect textureEffect = new TextureEffect(context, _shaderNameToByteCode[shaderName]);
                textureEffect.SetTechnique(techniqueName);

                DX11Texture2D texture1 = media.NativeTextures[0];
                // Up to four planes are bound; with two native textures, the third and fourth
                // sources are passed as null.
                DX11Texture2D texture2 = (media.NativeTextures.Count >= 2) ? media.NativeTextures[1] : null;
                DX11Texture2D texture3 = (media.NativeTextures.Count >= 3) ? media.NativeTextures[2] : null;
                DX11Texture2D texture4 = (media.NativeTextures.Count >= 4) ? media.NativeTextures[3] : null;

                textureEffect.SetSourceTextures(context, texture1, texture2, texture3, texture4); //set Texture
                return textureEffect;
            }
            catch (Exception e)
            {
                Debug.LogError("Can't create an effect with shader name " + shaderName);
                Debug.LogError("Error was " + e.GetType() + ": "+ e);
                // Lists the assembly's resource names to help diagnose a missing shader.
                Debug.LogError("List of resources for this assembly: " + ShaderUtils.GetResourcesNames());
                return null;
            }
        }

        /// <summary>
        /// Writes the values a closed or empty slice shows, including a fresh HapPlayerState.
        /// </summary>
        private void ResetOutputForMedia(int idx)
        {
            FOutOpened[idx] = false;
            FOutDuration[idx] = 0;
            FOutFrameCount[idx] = 0;
            FOutFramerate[idx] = 0;
            FOutSize[idx] = default(Vector2);
            FOutHasAudio[idx] = false;

            FOutState[idx] = new HapPlayerState();

            FOutStateString[idx] = MediaState.Closed.ToString();
            FOutErrorString[idx] = MediaError.NoError.ToString();
        }
        /// <summary>
        /// Rewrites one slice's info outputs from its media, or resets them if the slice is empty
        /// or not yet opened. It also clears the error string, which later events may set again.
        /// </summary>
        private void UpdateInfoForMedia(int idx)
        {
            Media media = _mediaSpread[idx];
            if (media == null || !media.IsOpened)
            {
                ResetOutputForMedia(idx);
                return;
            }

            FOutOpened[idx] = true;
            FOutDuration[idx] = media.DurationSeconds;
            FOutFrameCount[idx] = media.VideoNumFrames;
            FOutFramerate[idx] = media.VideoFramerate;
            FOutSize[idx] = new Vector2(media.VideoWidth, media.VideoHeight);
            FOutHasAudio[idx] = media.HasAudio;

            FOutStateString[idx] = media.State.ToString();
            FOutErrorString[idx] = MediaError.NoError.ToString();
        }

        /// <summary>
        /// Called on media threads; it only queues the event, and Update applies it.
        /// </summary>
        private void OnMediaEvent(object sender, MediaEvent.Type type, MediaError error, int idx)
        {
            // 2020-07-28: Plugin code appears to be called from different the different threads
            // Under the lock Update() swaps the bag in, so no event goes into a bag already read.
            lock (this._events)
                _events.Add(new Tuple<object, MediaEvent.Type, MediaError, int>(sender, type, error, idx));
        }

        /// <summary>
        /// Applies a queued event to a slice's outputs; it runs from Update with the spread lock
        /// held.
        /// </summary>
        private void OnMediaEventImpl(object sender, MediaEvent.Type type, MediaError error, int idx)
        {
            // NB: suppress the error "Collection was modified; enumeration operation may not execute" if users removes N pads at OpenAll()

            if (idx >= this.FOutputTexture.SliceCount) // users just changed the pad count
                return;

            Media media = (Media)sender;

            // remove media from dict if it is closed && update event handler accordingly
            if (type == MediaEvent.Type.Closed)
            {
                MediaEventHandler registeredHandler;
                if (_mediaToEventHandler.TryRemove(media, out registeredHandler))
                    media.EventHandler -= registeredHandler;
                return;
            }

            // check that new sender is still the same as the old one
            if (media != _mediaSpread[idx] && (_mediaSpread[idx] != null)) // media may have been closed/recreated if user changed FOpen
                return;

            if (type != MediaEvent.Type.Closed)
                FOutStateString[idx] = media.State.ToString();

            // Open and playback failures mark the slice as not opened and show the error; any
            // other event clears the error string.
            if ((type == MediaEvent.Type.PlaybackErrorOccured) || (type == MediaEvent.Type.OpenFailed))
            {
                this.FOutOpened[idx] = false;
                this.FOutErrorString[idx] = error.ToString();
            }
            else
                this.FOutErrorString[idx] = MediaError.NoError.ToString();
        }

        /// <summary>
        /// Left empty; effects are released in HandleMediaToClose and Dispose.
        /// </summary>
        public void Destroy(DX11RenderContext context, bool force)
        {
        }

        /// <summary>
        /// Closes every media in the current spread, disposes every effect still held in _info,
        /// then unregisters from MediaManager; it does this without taking the spread lock.
        /// </summary>
        public void Dispose()
        {
            foreach (Media media in _mediaSpread)
                media?.Close();
            foreach (Info info in _info.Values)
                info.textureEffect?.Dispose();

            // Important: update MediaManager
            MediaManager.Instance.UnregisterNode();

            // suppress finalization
            GC.SuppressFinalize(this);
        }

    }
}
