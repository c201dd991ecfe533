/*
 * Lists the kinds of graphics backend a value of this enum can name.
 */
namespace ZenviNex.LanbeNia
{
    public enum GraphicsInterfaceDeviceType
    {
        /// <summary>
        /// Value 0, so an unset or default value reads as Unknown.
        /// </summary>
        Unknown,
        D3D9,
        D3D11,
        D3D12,
        OpenGL,
        Metal,
        Vulkan,
        PS4,
    }
}
