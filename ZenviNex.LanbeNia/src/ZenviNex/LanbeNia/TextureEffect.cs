/*
 * Runs a full-screen shader pass over up to four input textures and draws into a render target
 * taken from the context's resource pool. The shader is loaded by name or from bytecode.
 * SetSourceTextures stores the inputs and locks a target sized to texture 0, Apply draws into that
 * target, and GetTexture returns it. Apply does nothing until SetSourceTextures has received a
 * non-null first texture. Dispose releases the shader and the pool lock.
 */
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using System;
using System.Runtime.CompilerServices;
using FeralTic.DX11;
using FeralTic.DX11.Resources;

namespace ZenviNex.LanbeNia
{
    internal class TextureEffect : IDisposable
    {
        DX11ShaderInstance _effectShader;
        DX11Texture2D      _sourceTexture0;
        DX11Texture2D      _sourceTexture1;
        DX11Texture2D      _sourceTexture2;
        DX11Texture2D      _sourceTexture3;

        /// <summary>
        /// A locked pool entry. Holding the lock keeps other pool users from taking this target
        /// while it is still in use.
        /// </summary>
        DX11ResourcePoolEntry<DX11RenderTarget2D> _renderTarget;

        public TextureEffect(DX11RenderContext context, string shaderName)
        {
            _effectShader = NorroLin.Lib.ShaderUtils.GetShader(context, shaderName);
        }

        public TextureEffect(DX11RenderContext context, byte[] shaderBytecode)
        {
            _effectShader = NorroLin.Lib.ShaderUtils.GetShader(context, shaderBytecode);
        }

        public void SetTechnique(string techniqueName)
        {
            _effectShader.SelectTechnique(techniqueName);
        }

        public void SetSourceTextures(DX11RenderContext context, DX11Texture2D sourceTexture0, DX11Texture2D sourceTexture1 = null, DX11Texture2D sourceTexture2 = null, DX11Texture2D sourceTexture3 = null)
        {
            // A null first texture leaves the previous sources and target unchanged.
            if (sourceTexture0 == null)
                return;

            // The previous target is unlocked and the unlocked pool entries are cleared before the
            // new lock is taken, so each instance holds at most one target.
            _renderTarget?.UnLock();
            context.ResourcePool.ClearUnlocked();

            _sourceTexture0 = sourceTexture0;
            _sourceTexture1 = sourceTexture1;
            _sourceTexture2 = sourceTexture2;
            _sourceTexture3 = sourceTexture3;

            Format targetFormat;
            // A 16-bit single-channel source gets a 16-bit-per-channel RGBA target, and every
            // other format gets 8-bit RGBA. For example, a 1920x1080 R16_UNorm source locks a
            // 1920x1080 R16G16B16A16_UNorm target.
            if (sourceTexture0.Format == Format.R16_UNorm
             || sourceTexture0.Format == Format.R16_SNorm
             || sourceTexture0.Format == Format.R16_SInt
             || sourceTexture0.Format == Format.R16_UInt)
            {
                targetFormat = Format.R16G16B16A16_UNorm;
            }
            else
            {
                targetFormat = Format.R8G8B8A8_UNorm;
            }

            var width  = sourceTexture0.Width;
            var height = sourceTexture0.Height;
            // SampleDescription(1, 0) requests a single sample per pixel, with no multisampling.
            _renderTarget = context.ResourcePool.LockRenderTarget(width, height, targetFormat, new SampleDescription(1, 0));
        }

        public void Apply(DX11RenderContext context)
        {
            if (_sourceTexture0 == null || _renderTarget == null)
                return;

            // Optional textures are bound only when they are non-null. Any slot left unset is not
            // rebound here.
            _effectShader.SetByName("tex0", _sourceTexture0.SRV);

            if (_sourceTexture1 != null)
                _effectShader.SetByName("tex1", _sourceTexture1.SRV);

            if (_sourceTexture2 != null)
                _effectShader.SetByName("tex2", _sourceTexture2.SRV);

            if (_sourceTexture3 != null)
                _effectShader.SetByName("tex3", _sourceTexture3.SRV);

            // A single full-screen triangle covers the entire target, and pass 0 of the currently
            // selected technique shades it.
            context.Primitives.ApplyFullTriVS();
            context.RenderTargetStack.Push(_renderTarget.Element);

            _effectShader.ApplyPass(0);
            context.Primitives.FullScreenTriangle.Bind(null);
            context.Primitives.FullScreenTriangle.Draw();

            // Popping restores whichever render target was bound before this draw.
            context.RenderTargetStack.Pop();
        }

        public DX11Texture2D GetTexture()
        {
            // The texture belongs to the pool entry and is valid only until the next
            // SetSourceTextures or Dispose unlocks it.
            return _renderTarget?.Element;
        }

        public void Dispose()
        {
            _effectShader?.Dispose();
            _effectShader = null;

            // The source textures are only references, so they are cleared here rather than
            // disposed.
            _sourceTexture0 = _sourceTexture1 = _sourceTexture2 = _sourceTexture3 = null;

            _renderTarget?.UnLock();
            _renderTarget = null;
        }
    }
}
