/*
 * Pixel layouts known to the library. None (0) stands for no format.
 */
namespace ZenviNex.LanbeNia
{
	public enum PixelFormat
	{
		None = 0,

		RGB,
		RGBA,

		YCoCg,
		YCoCgAndAlphaP,

		Alpha,

		YUV420P,
		YUV420P10LE,
		YUV422P10LE,
		YUV420P12LE,
		YUV444P12LE,
		YUV444P16LE,
		YUVA444P10LE,
		YUVA444P16LE,
	}
}
