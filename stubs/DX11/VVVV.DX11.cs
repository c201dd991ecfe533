// Stand-in for vvvv's DirectX 11 pack (VVVV.DX11): a resource held for each render context, and
// the interface of nodes that the renderer updates.
using System.Collections.Generic;
using FeralTic.DX11;

namespace VVVV.DX11
{
    public interface IDX11ResourceHost
    {
        void Update(DX11RenderContext context);
        void Destroy(DX11RenderContext context, bool force);
    }

    public class DX11Resource<T> where T : class
    {
        private readonly Dictionary<DX11RenderContext, T> _resources = new Dictionary<DX11RenderContext, T>();

        public T this[DX11RenderContext context]
        {
            get { return _resources.TryGetValue(context, out T resource) ? resource : null; }
            set { _resources[context] = value; }
        }
    }
}
