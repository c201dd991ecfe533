/*
 * Maps a spread of media objects to a spread of DX11 textures. When the input changes, Evaluate
 * compares the media with the previous slice mapping, attaches an event handler per media that
 * remembers its slice, and queues departed media in _aboutToBeClosed. A ClosingStarted event also
 * queues its media. Update, called with a render context, swaps out that queue, empties the queued
 * slices and disposes their conversion effects. It then binds each opened media's first native
 * texture, or a shader conversion's output for YCoCg and YUVA 10-bit formats, once per assignment,
 * and reapplies the effect on later frames.
 */
using ZenviNex.LanbeNia;
using FeralTic.DX11;
using FeralTic.DX11.Resources;
using NorroLin.Lib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using VVVV.DX11;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;

namespace VVVV.Nodes
{
    [PluginInfo(Name = "HapTexture", Category = "LanbeNia (Deprecated)", Help = "Outputs a video texture for Hap Media", Tags = "", Author = "jdoe")]
    public class HapTextureNode : IPluginEvaluate, IDX11ResourceHost, IDisposable
    {
        [Input("Hap Media")]
        public IDiffSpread<Media> FHapMedia;

        [Output("Texture")]
        protected Pin<DX11Resource<DX11Texture2D>> FOutputTexture;

        /// <summary>
        /// Pairs of slice index and media whose output textures Update must clear; filled by
        /// HandleHapMedia and OnMediaEvent and drained by Update.
        /// </summary>
        private ConcurrentBag<Tuple<int, Media>> _aboutToBeClosed = new ConcurrentBag<Tuple<int, Media>>();
        /// <summary>
        /// Slice index each media held after the last HandleHapMedia; if one media appears in
        /// several slices, the loop overwrites and only the last index survives.
        /// </summary>
        private Dictionary<Media, int> _mediaToSliceIdx = new Dictionary<Media, int>();
        /// <summary>
        /// False until Update binds a texture for the media; reset to false whenever the media is
        /// new or moves, so Update binds it again.
        /// </summary>
        private Dictionary<Media, bool> _mediaToTextureAssigned = new Dictionary<Media, bool>();
        /// <summary>
        /// Conversion effects are created in Update and disposed when their media is drained from
        /// the queue, or in Dispose.
        /// </summary>
        private Dictionary<Media, TextureEffect> _textureEffects = new Dictionary<Media, TextureEffect>();
        /// <summary>
        /// Keeps the exact delegate subscribed for each media so DetachHandler can unsubscribe it;
        /// TryRemove makes a second detach a no-op.
        /// </summary>
        private ConcurrentDictionary<Media, MediaEventHandler> _mediaToEventHandler = new ConcurrentDictionary<Media, MediaEventHandler>();

        #region IPluginEvaluate, IDX11ResourceHost and constructor/dispose

        public HapTextureNode() => MediaManager.Instance.RegisterNode();

        private void HandleHapMedia()
        {
            // An empty spread or a single null slice counts as "no media": every tracked media is
            // queued for texture release, its handler detached and the bookkeeping is reset.
            if (FHapMedia.SliceCount == 0 || (FHapMedia.SliceCount == 1 && FHapMedia[0] == null))
            {
                lock (_aboutToBeClosed)
                {
                    foreach (var item in _mediaToSliceIdx)
                    {
                        var media = item.Key;
                        var sliceIdx = item.Value;
                        _aboutToBeClosed.Add(new Tuple<int, Media>(sliceIdx, media));
                        DetachHandler(media);
                    }
                }
                _mediaToSliceIdx.Clear();
                _mediaToTextureAssigned.Clear();
                return;
            }

            // The copy is taken before clearing so moves and removals are judged against the
            // previous pass. Example: old {A:0, B:1}, new spread [B, C]: B moves 1→0 and is
            // resubscribed and unassigned, C is new, and A is queued with index 0.
            var oldmediaToSliceIdx = new Dictionary<Media, int>(_mediaToSliceIdx);
            _mediaToSliceIdx.Clear();

            for (var currentSliceIdx = 0; currentSliceIdx < FHapMedia.SliceCount; currentSliceIdx++)
            {
                var media = FHapMedia[currentSliceIdx % FHapMedia.SliceCount];

                if (media != null)
                {
                    int oldSliceIdx;
                    var isNew = !oldmediaToSliceIdx.TryGetValue(media, out oldSliceIdx);
                    _mediaToSliceIdx[media] = currentSliceIdx;

                    // Media that moved to another slice must be reassigned to the new output
                    // slice: its handler, which reports the old slice, is detached here, and below
                    // its texture is marked unassigned and a new handler attached.
                    if (!isNew && currentSliceIdx != oldSliceIdx)
                    {
                        DetachHandler(media);
                    }
                    if (isNew || currentSliceIdx != oldSliceIdx)
                    {
                        _mediaToTextureAssigned[media] = false;

                        // The slice index is copied into a local so the closure keeps the index at
                        // subscription time; a move to another slice subscribes a new handler.
                        var _slice_idx = currentSliceIdx;
                        var handler = new MediaEventHandler((sender, type, error) => OnMediaEvent(sender, type, error, _slice_idx));
                        _mediaToEventHandler[media] = handler;

                        // The handler is stored in _mediaToEventHandler before subscribing, so
                        // DetachHandler can always find what is attached.
                        media.EventHandler += handler;
                    }
                }
            }

            // Media no longer in the spread are released as when the spread empties.
            foreach (var item in oldmediaToSliceIdx)
            {
                if (!_mediaToSliceIdx.ContainsKey(item.Key))
                {
                    lock (_aboutToBeClosed)
                    {
                        _aboutToBeClosed.Add(new Tuple<int, Media>(item.Value, item.Key));
                    }
                    DetachHandler(item.Key);
                    _mediaToTextureAssigned.Remove(item.Key);
                }
            }
        }

        /// <summary>
        /// Does nothing when no handler is stored, for instance after a ClosingStarted event has
        /// already detached it.
        /// </summary>
        private void DetachHandler(Media media)
        {
            MediaEventHandler handler;
            if (_mediaToEventHandler.TryRemove(media, out handler))
            {
                media.EventHandler -= handler;
            }
        }

        /// <summary>
        /// Evaluate only tracks spread changes; all texture work happens in Update with a render
        /// context.
        /// </summary>
        public void Evaluate(int SpreadMax)
        {
            if (FHapMedia.IsChanged)
            {
                HandleHapMedia();
            }
        }

        public void Update(DX11RenderContext context)
        {
            var clearedItems = new ConcurrentBag<Tuple<int, Media>>();
            lock (_aboutToBeClosed)
            {
                // An empty bag is swapped in, so items added after this point wait for the next
                // Update while this snapshot is processed outside the lock.
                clearedItems = Interlocked.Exchange(ref _aboutToBeClosed, clearedItems);
            }

            foreach (var removedTextureDescriptor in clearedItems)
            {
                var slice_idx = removedTextureDescriptor.Item1;
                var media = removedTextureDescriptor.Item2;
                // An empty resource replaces the slice so the output no longer refers to the
                // released media's textures.
                FOutputTexture[slice_idx] = new DX11Resource<DX11Texture2D>();

                TextureEffect oldEffect;
                if (_textureEffects.TryGetValue(media, out oldEffect))
                {
                    oldEffect.Dispose();
                    _textureEffects.Remove(media);
                }
            }

            // The resource pool is cleared only when something was released in this pass.
            if (clearedItems.Count > 0)
                context.ResourcePool.ClearUnlocked();

            // Runs before the per-slice loop, so the loop sees media state after this update.
            MediaManager.Instance.Update(context);

            FOutputTexture.SliceCount = FHapMedia.SliceCount;
            for (var slice_idx = 0; slice_idx < FHapMedia.SliceCount; slice_idx++)
            {
                var media = FHapMedia[slice_idx];
                // Slices emptied in this pass are not rebound now; a media whose texture is still
                // unassigned at that index is bound on a later Update.
                if (clearedItems.Any(item => item.Item1 == slice_idx))
                    continue;

                if (media != null && media.IsOpened)
                {
                    var nativeTextures = media.NativeTextures;
                    // The media's NativeTextures collection is held locked while this slice reads
                    // and binds its textures.
                    lock (nativeTextures)
                    {
                        if (FOutputTexture[slice_idx] == null)
                        {
                            FOutputTexture[slice_idx] = new DX11Resource<DX11Texture2D>();
                        }

                        // Once bound, the effect is reapplied every frame. If the slice still
                        // holds the raw texture because the effect was created before the first
                        // frame arrived, the effect's output replaces it.
                        if (media.FirstVideoFrameUploaded && _mediaToTextureAssigned[media])
                        {
                            TextureEffect textureEffect;
                            if (_textureEffects.TryGetValue(media, out textureEffect))
                            {
                                textureEffect.Apply(context);
                                if (FOutputTexture[slice_idx][context] == media.NativeTextures[0])
                                {
                                    FOutputTexture[slice_idx][context] = textureEffect.GetTexture();
                                }
                            }
                            continue;
                        }

                        // Also skips media that are assigned but have no uploaded frame yet. If
                        // CreateTextures fails, the flag stays false and the next Update retries.
                        if (_mediaToTextureAssigned[media] || !media.CreateTextures(context))
                        {
                            continue;
                        }

                        // YCoCg formats and YUVA444P10LE go through a shader conversion; the other
                        // listed formats bind the first native texture directly.
                        switch (media.VideoPixelFormat)
                        {
                            case PixelFormat.YCoCg:
                            case PixelFormat.YCoCgAndAlphaP:
                            case PixelFormat.YUVA444P10LE:
                                var textureEffect = CreateColorConversionEffect(context, media);
                                if (textureEffect != null)
                                {
                                    _textureEffects[media] = textureEffect;
                                    if (media.FirstVideoFrameUploaded)
                                    {
                                        textureEffect.Apply(context);
                                        FOutputTexture[slice_idx][context] = textureEffect.GetTexture();
                                    }
                                    else
                                    {
                                        FOutputTexture[slice_idx][context] = media.NativeTextures[0];
                                    }
                                }
                                else
                                {
                                    // Effect creation failed, so the raw texture is shown instead.
                                    FOutputTexture[slice_idx][context] = media.NativeTextures[0];
                                }
                                break;
                            case PixelFormat.RGB:
                            case PixelFormat.RGBA:
                                FOutputTexture[slice_idx][context] = media.NativeTextures[0];
                                break;
                            case PixelFormat.YUV420P:
                            case PixelFormat.YUV422P10LE:
                            case PixelFormat.YUV420P12LE:
                            case PixelFormat.YUV444P12LE:
                            case PixelFormat.YUV444P16LE:
                            case PixelFormat.YUVA444P16LE:
                                FOutputTexture[slice_idx][context] = media.NativeTextures[0];
                                break;
                            default:
                                // An unknown format still gets marked assigned below, so it is not
                                // retried and the slice keeps its empty resource.
                                Debug.LogError("HapTextureNode: unknown pixel format " + media.VideoPixelFormat.ToString());
                                break;
                        }

                        _mediaToTextureAssigned[media] = true;
                    }
                }
            }
        }

        /// <summary>
        /// Nothing to do here: textures and effects are released in Update and Dispose.
        /// </summary>
        public void Destroy(DX11RenderContext context, bool force) { }
        public void Dispose()
        {
            // Unsubscribes every handler still attached, then disposes every remaining effect
            // before unregistering from MediaManager.
            foreach (var media in _mediaToEventHandler.Keys)
            {
                DetachHandler(media);
            }
            foreach (var effect in _textureEffects.Values)
            {
                effect.Dispose();
            }
            MediaManager.Instance.UnregisterNode();
        }

        #endregion IPluginEvaluate, IDX11ResourceHost and constructor/dispose

        #region Events

        /// <summary>
        /// Only ClosingStarted is handled: the handler is detached and the media is queued under
        /// the slice index captured when the handler was subscribed.
        /// </summary>
        private void OnMediaEvent(object sender, MediaEvent.Type type, MediaError error, int slice_idx)
        {
            switch (type)
            {
                case MediaEvent.Type.ClosingStarted:
                    Media media = (Media)sender;
                    DetachHandler(media);

                    lock (_aboutToBeClosed)
                    {
                        _aboutToBeClosed.Add(new Tuple<int, Media>(slice_idx, media));
                    }
                    break;
            }
        }

        #endregion Events

        #region Color conversion for YCoCg

        /// <summary>
        /// Chooses shader name and technique from the pixel format and returns null for any other
        /// format. Up to four native textures are bound as sources.
        /// </summary>
        private TextureEffect CreateColorConversionEffect(DX11RenderContext context, Media media)
        {
            var shaderName = "";
            var technique = "";
            switch (media.VideoPixelFormat)
            {
                case PixelFormat.YCoCg:
                    shaderName = "HapQ";
                    technique = "HapQ";
                    break;

                case PixelFormat.YCoCgAndAlphaP:
                    shaderName = "HapQ";
                    technique = "HapQAlpha";
                    break;

                case PixelFormat.YUVA444P10LE:
                    shaderName = "YUV";
                    technique = "YUVA2RGBA";
                    break;

                default:
                    return null;
            }

            try
            {
                var effect = new TextureEffect(context, shaderName);
                effect.SetTechnique(technique);
                var texture0 = media.NativeTextures[0];
                // Missing planes are passed as null; for example, two native textures give
                // texture0, texture1, null, null.
                var texture1 = media.NativeTextures.Count >= 2 ? media.NativeTextures[1] : null;
                var texture2 = media.NativeTextures.Count >= 3 ? media.NativeTextures[2] : null;
                var texture3 = media.NativeTextures.Count >= 4 ? media.NativeTextures[3] : null;
                effect.SetSourceTextures(context, texture0, texture1, texture2, texture3);
                return effect;
            }
            catch (Exception e)
            {
                Debug.LogError("Can't create an effect with shader name " + shaderName);
                Debug.LogError("Error was " + e.GetType() + ": " + e);
                Debug.LogError("List of resources for this assembly: " + NorroLin.Lib.ShaderUtils.GetResourcesNames());
                return null;
            }
        }

        #endregion Color conversion for YCoCg
    }
}
