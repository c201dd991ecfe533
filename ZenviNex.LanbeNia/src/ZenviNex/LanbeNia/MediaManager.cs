/*
 * Process-wide singleton that ties the native plugin's lifetime to the number of registered nodes.
 * Update loads the plugin the first time it is called, using the render context's D3D11 device
 * pointer, and then fires the native render event on every call. When UnregisterNode brings the
 * count to zero, the plugin is unloaded and the flag is cleared, so the next Update loads it
 * again.
 */
using System;
using System.Runtime.CompilerServices;
using FeralTic.DX11;

namespace ZenviNex.LanbeNia
{
    public sealed class MediaManager
    {
        private static readonly Lazy<MediaManager> _lazy = new Lazy<MediaManager>(() => new MediaManager());
        public static MediaManager Instance => _lazy.Value;

        /// <summary>
        /// Incremented by RegisterNode and decremented by UnregisterNode; unloading happens only
        /// when a decrement lands on exactly 0.
        /// </summary>
        int _nodesCount;
        bool _nativePluginLoaded;

        MediaManager()
        {
            _nativePluginLoaded = false;
        }

        public void RegisterNode()
        {
            _nodesCount++;
        }

        public void UnregisterNode()
        {
            _nodesCount--;

            // No more nodes: Unload plugin
            if (_nodesCount == 0)
            {
                NativeDll.VVVVPluginUnload();
                _nativePluginLoaded = false;
            }
        }

        public unsafe void Update(DX11RenderContext context)
        {
            if (!_nativePluginLoaded)
            {
                Debug.LogMessage("[LanbeNia] MediaManager: Initializing the native dll");
                NativeDll.Initialize();

                // The raw native device pointer taken from the context, which the plugin uses to
                // share the D3D11 device.
                var device = context.Device.InternalPointer;
                NativeDll.VVVVPluginLoad(GraphicsInterfaceDeviceType.D3D11, (IntPtr)device);

                _nativePluginLoaded = true;
            }

            NativeDll.OnRenderEvent();
        }
    }
}
