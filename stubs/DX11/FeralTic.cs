// Stand-in for FeralTic, the DirectX 11 layer of vvvv's renderer: a render context, textures,
// render targets, a resource pool and effects. Textures hold a size and a format and no pixels;
// drawing draws nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using FeralTic.DX11.Resources;
using SlimDX.Direct3D11;
using SlimDX.DXGI;

namespace FeralTic.DX11
{
    public class DX11RenderContext
    {
        public Device Device { get; } = new Device();
        public DX11ResourcePool ResourcePool { get; } = new DX11ResourcePool();
        public DX11Primitives Primitives { get; } = new DX11Primitives();
        public DX11RenderTargetStack RenderTargetStack { get; } = new DX11RenderTargetStack();
    }

    /// <summary>
    /// Render targets lent out by size and format; an unlocked one is lent again until the pool is
    /// cleared of it.
    /// </summary>
    public class DX11ResourcePool
    {
        private readonly List<DX11ResourcePoolEntry<DX11RenderTarget2D>> _renderTargets = new List<DX11ResourcePoolEntry<DX11RenderTarget2D>>();

        public DX11ResourcePoolEntry<DX11RenderTarget2D> LockRenderTarget(int width, int height, Format format, SampleDescription sampleDescription)
        {
            var entry = _renderTargets.Find(e => !e.IsLocked && e.Element.Width == width && e.Element.Height == height && e.Element.Format == format);
            if (entry == null)
            {
                entry = new DX11ResourcePoolEntry<DX11RenderTarget2D>(new DX11RenderTarget2D(width, height, format));
                _renderTargets.Add(entry);
            }
            entry.IsLocked = true;
            return entry;
        }

        public void ClearUnlocked()
        {
            _renderTargets.RemoveAll(e => !e.IsLocked);
        }
    }

    public class DX11Primitives
    {
        public DX11Geometry FullScreenTriangle { get; } = new DX11Geometry();

        public void ApplyFullTriVS() { }
    }

    public class DX11Geometry
    {
        public void Bind(object inputLayout) { }

        /// <summary>
        /// Issues no draw call in this stub. FeralTic draws the bound geometry on the device.
        /// </summary>
        public void Draw() { }
    }

    public class DX11RenderTargetStack
    {
        private readonly Stack<DX11RenderTarget2D> _targets = new Stack<DX11RenderTarget2D>();

        public void Push(DX11RenderTarget2D target)
        {
            _targets.Push(target);
        }

        public void Pop()
        {
            _targets.Pop();
        }
    }

    /// <summary>
    /// No shader compiler exists here, so an effect's byte code is its HLSL source.
    /// </summary>
    public class DX11Effect : IDisposable
    {
        public DX11ShaderBytecode ByteCode { get; }

        private DX11Effect(byte[] byteCode)
        {
            ByteCode = new DX11ShaderBytecode(byteCode);
        }

        public static DX11Effect FromResource(Assembly assembly, string resourceName)
        {
            using (var stream = assembly.GetManifestResourceStream(resourceName))
            {
                if (stream == null)
                    throw new FileNotFoundException("No embedded resource " + resourceName + " in " + assembly.GetName().Name);
                var memory = new MemoryStream();
                stream.CopyTo(memory);
                return new DX11Effect(memory.ToArray());
            }
        }

        public static DX11Effect FromByteCode(byte[] byteCode)
        {
            return new DX11Effect(byteCode);
        }

        /// <summary>
        /// The names that the source declares with technique11 or technique10.
        /// </summary>
        public bool HasTechnique(string name)
        {
            string source = Encoding.UTF8.GetString(ByteCode.Data.ToArray());
            return Regex.IsMatch(source, @"\btechnique1[01]\s+" + Regex.Escape(name) + @"\b");
        }

        public void Dispose() { }
    }

    public class DX11ShaderBytecode
    {
        public MemoryStream Data { get; }

        public DX11ShaderBytecode(byte[] byteCode)
        {
            Data = new MemoryStream(byteCode, false);
        }
    }

    public class DX11ShaderInstance : IDisposable
    {
        private readonly DX11Effect _effect;

        public DX11ShaderInstance(DX11RenderContext context, DX11Effect effect)
        {
            _effect = effect;
        }

        public void SelectTechnique(string name)
        {
            if (!_effect.HasTechnique(name))
                throw new ArgumentException("The effect declares no technique " + name);
        }

        /// <summary>
        /// The view is ignored here, where FeralTic binds it to the effect variable of that name.
        /// </summary>
        public void SetByName(string name, ShaderResourceView view) { }

        /// <summary>
        /// Applies nothing in this stub. FeralTic applies the selected technique's pass to the
        /// device.
        /// </summary>
        public void ApplyPass(int pass) { }

        public void Dispose() { }
    }
}

namespace FeralTic.DX11.Resources
{
    public class DX11Texture2D
    {
        public int Width { get; }
        public int Height { get; }
        public Format Format { get; }
        public ShaderResourceView SRV { get; } = new ShaderResourceView();

        public DX11Texture2D(int width, int height, Format format)
        {
            Width = width;
            Height = height;
            Format = format;
        }
    }

    public class DX11RenderTarget2D : DX11Texture2D
    {
        public DX11RenderTarget2D(int width, int height, Format format) : base(width, height, format) { }
    }

    public class DX11ResourcePoolEntry<T>
    {
        public T Element { get; }
        public bool IsLocked { get; set; }

        public DX11ResourcePoolEntry(T element)
        {
            Element = element;
        }

        public void UnLock()
        {
            IsLocked = false;
        }
    }
}
