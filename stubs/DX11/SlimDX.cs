// Stand-in for SlimDX, the DirectX wrapper under vvvv's DirectX 11 renderer: the few value types
// the nodes use. No device exists here.
using System;

namespace SlimDX
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }
}

namespace SlimDX.DXGI
{
    public enum Format
    {
        Unknown,
        R8G8B8A8_UNorm,
        R16G16B16A16_UNorm,
        R8_UNorm,
        R16_UNorm,
        R16_SNorm,
        R16_SInt,
        R16_UInt,
        BC1_UNorm,
        BC3_UNorm,
        BC4_UNorm,
    }

    public struct SampleDescription
    {
        public int Count;
        public int Quality;

        public SampleDescription(int count, int quality)
        {
            Count = count;
            Quality = quality;
        }
    }
}

namespace SlimDX.Direct3D11
{
    /// <summary>
    /// A device with no adapter behind it; its pointer is only handed on to the native plugin.
    /// </summary>
    public class Device
    {
        public IntPtr InternalPointer { get; } = new IntPtr(1);
    }

    public class ShaderResourceView
    {
    }
}
