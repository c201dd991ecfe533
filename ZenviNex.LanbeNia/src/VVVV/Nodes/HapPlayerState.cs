/*
 * HapPlayerStateNode turns a spread of HapPlayerState objects into six parallel output spreads:
 * playing flag, current time, current frame, loop count, early drops and late drops.
 * HapPlayerState itself only carries these values, and the node never writes to it. Evaluate
 * resizes the outputs when the input spread changes and then copies the values slice by slice. The
 * constructor registers the node with the MediaManager singleton, and Dispose unregisters it, so
 * the two calls stay balanced.
 */
using ZenviNex.LanbeNia;
using System;
using System.ComponentModel.Composition;
using VVVV.PluginInterfaces.V1;
using VVVV.PluginInterfaces.V2;

namespace VVVV.Nodes
{
    public class HapPlayerState
    {
        public float CurrentTime;
        public int CurrentFrame;
        public int NumberOfLoopsSinceStart;
        public int EarlyDrops;
        public int LateDrops;
        public bool Opened;
        public bool Playing;
        public string StateString;
        public string ErrorString;
    }

    [PluginInfo(Name = "HapPlayerState", Category = "LanbeNia", Help = "Show state for the HapPlayer node", Tags = "", Author = "jdoe")]
    public class HapPlayerStateNode : IPluginEvaluate, IPartImportsSatisfiedNotification, IDisposable
    {
        [Input("HapPlayerState")]
        public IDiffSpread<HapPlayerState> FHapPlayerState;

        [Output("Playing")]
        public ISpread<bool> FOutputPlaying;

        [Output("Current Time")]
        public ISpread<float> FOutputCurrentTime;

        [Output("Current Frame")]
        public ISpread<int> FOutputCurrentFrame;

        [Output("Loops Since Start")]
        public ISpread<int> FOutputNumberOfLoopsSinceStart;

        [Output("Dropped Frames Early")]
        public ISpread<int> FOutputDroppedFramesEarly;

        [Output("Dropped Frames Late")]
        public ISpread<int> FOutputDroppedFramesLate;

        #region IPluginEvaluate and constructor/dispose

        /// <summary>
        /// Registering here pairs with the UnregisterNode call in Dispose.
        /// </summary>
        public HapPlayerStateNode() => MediaManager.Instance.RegisterNode();

        public void OnImportsSatisfied() { }

        public void Evaluate(int SpreadMax)
        {
            // Output slice counts follow the input only when the input spread reports a change, so
            // all six outputs keep the input's length.
            if (FHapPlayerState.IsChanged)
            {
                FOutputPlaying.SliceCount = FHapPlayerState.SliceCount;
                FOutputNumberOfLoopsSinceStart.SliceCount = FHapPlayerState.SliceCount;
                FOutputCurrentTime.SliceCount = FHapPlayerState.SliceCount;
                FOutputCurrentFrame.SliceCount = FHapPlayerState.SliceCount;
                FOutputDroppedFramesEarly.SliceCount = FHapPlayerState.SliceCount;
                FOutputDroppedFramesLate.SliceCount = FHapPlayerState.SliceCount;
            }

            // The copy runs on every evaluation, not only on change, so new values written into an
            // existing state object reach the outputs even when the spread itself is unchanged.
            for (var i = 0; i < FHapPlayerState.SliceCount; i++)
            {
                var state = FHapPlayerState[i];
                // A null slice leaves the outputs at that index untouched, so they keep whatever
                // values they held before.
                if (state != null)
                {
                    FOutputPlaying[i] = state.Playing;
                    FOutputNumberOfLoopsSinceStart[i] = state.NumberOfLoopsSinceStart;
                    FOutputCurrentTime[i] = state.CurrentTime;
                    FOutputCurrentFrame[i] = state.CurrentFrame;
                    FOutputDroppedFramesEarly[i] = state.EarlyDrops;
                    FOutputDroppedFramesLate[i] = state.LateDrops;
                }
            }
        }

        /// <summary>
        /// Nothing to release here; UnregisterNode balances the RegisterNode in the
        /// constructor.
        /// </summary>
        public void Dispose()
        {
            // doesn't own unmanaged/dx resources
            MediaManager.Instance.UnregisterNode();
        }

        #endregion IPluginEvaluate and constructor/dispose
    }
}
