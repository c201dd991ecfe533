/*
 * Checks which GPU textures the player and reader patches expose for each video format, and how a
 * Media object creates, keeps and releases its native textures. The patch tests compare the
 * Texture pin's "WxH Format" text per slice across clips of several codecs. The Media tests open a
 * clip directly, call CreateTextures with a DX11RenderContext and inspect the planes in
 * NativeTextures. The last test registers a node with MediaManager before using it and unregisters
 * afterwards.
 */
using System.Linq;
using FeralTic.DX11;
using Xunit;
using ZenviNex.LanbeNia;
using static Tests.Patches;

namespace Tests
{
    public class TextureTests
    {
        [Fact]
        public void HapPlayerGivesTheTexturesOfEachFormat()
        {
            // The comma-separated paths become one slice each, so Texture gives one entry per clip
            // in this order.
            string paths = string.Join(",", Clips.Path("hap.mov"), Clips.Path("hap_alpha.mov"), Clips.Path("a.mov"), Clips.Path("h264.mp4"), Clips.Path("yuva444p10le.mkv"));
            using (var p = Run("player", 0, "HapPlayer.Path=" + paths, "HapPlayer.Open=1", "HapPlayer.Play=1"))
            {
                RunUntil(p, q => First(q, "HapPlayer", "Opened") == "1");
                p.Run(3);
                // Hap Q through the HapQ effect's render target, YUVA through the YUV effect's
                Assert.Equal(new[] { "64x32 BC1_UNorm", "64x32 BC3_UNorm", "64x32 R8G8B8A8_UNorm", "64x32 R8_UNorm", "64x32 R16G16B16A16_UNorm" },
                             p.Output("HapPlayer", "Texture"));
            }
        }

        [Fact]
        public void HapTextureGivesTheReadersTextures()
        {
            // A planar and an unknown format take no other slice's texture
            string paths = string.Join(",", Clips.Path("hap.mov"), Clips.Path("h264.mp4"), Clips.Path("gray.mkv"), Clips.Path("hap_alpha.mov"), Clips.Path("a.mov"), Clips.Path("yuva444p10le.mkv"));
            using (var p = Run("reader", 0, "HapReader.Path=" + paths, "HapReader.Open=1", "HapAudioClock.Play=1"))
            {
                // Waits until every slice reports Opened, since the clips may open on different
                // frames.
                RunUntil(p, q => q.Output("HapState", "Opened").All(o => o == "1"));
                p.Run(3);
                // gray.mkv's slice gives "null", and h264.mp4 gives a single 64x32 R8 texture, the
                // size of its first plane in the theory below.
                Assert.Equal(new[] { "64x32 BC1_UNorm", "64x32 R8_UNorm", "null", "64x32 BC3_UNorm", "64x32 R8G8B8A8_UNorm", "64x32 R16G16B16A16_UNorm" },
                             p.Output("HapTexture", "Texture"));
            }
        }

        /// <summary>
        /// Planes are listed in order. YUV420P halves both chroma dimensions (32x16), YUV422P10LE
        /// halves only the width (32x32), and YUVA444P10LE keeps full size with a fourth plane.
        /// gray.mkv has PixelFormat.None and no planes.
        /// </summary>
        [Theory]
        [InlineData("hap.mov", PixelFormat.RGB, "64x32 BC1_UNorm")]
        [InlineData("a.mov", PixelFormat.YCoCg, "64x32 BC3_UNorm")]
        [InlineData("rgb24.mov", PixelFormat.RGB, "64x32 R8G8B8A8_UNorm")]
        [InlineData("h264.mp4", PixelFormat.YUV420P, "64x32 R8_UNorm,32x16 R8_UNorm,32x16 R8_UNorm")]
        [InlineData("yuv422p10le.mkv", PixelFormat.YUV422P10LE, "64x32 R16_UNorm,32x32 R16_UNorm,32x32 R16_UNorm")]
        [InlineData("yuva444p10le.mkv", PixelFormat.YUVA444P10LE, "64x32 R16_UNorm,64x32 R16_UNorm,64x32 R16_UNorm,64x32 R16_UNorm")]
        [InlineData("gray.mkv", PixelFormat.None, "")]
        public void TexturesHaveOnePlaneEachInTheVideosFormat(string clip, PixelFormat pixelFormat, string planes)
        {
            var context = new DX11RenderContext();
            var media = new Media();
            // A Media that was never opened creates nothing and returns false.
            Assert.False(media.CreateTextures(context));

            media = Opened(new Media(), clip);
            Assert.Equal(pixelFormat, media.VideoPixelFormat);
            // This returns true even for gray.mkv, which gets an empty plane list.
            Assert.True(media.CreateTextures(context));
            var textures = media.NativeTextures.ToArray();
            Assert.Equal(planes, string.Join(",", textures.Select(t => t.Width + "x" + t.Height + " " + t.Format)));

            Assert.True(media.CreateTextures(context));
            // A second call also returns true and leaves textures equal to the first set.
            Assert.Equal(textures, media.NativeTextures);

            media.Close();
            // Close leaves NativeTextures empty.
            Assert.Empty(media.NativeTextures);
        }

        [Fact]
        public void TheRenderEventUploadsTheFirstFrame()
        {
            // As a node does: the last one to leave unloads the native plugin
            MediaManager.Instance.RegisterNode();
            var context = new DX11RenderContext();
            var media = Opened(new Media(), "hap.mov");
            media.CreateTextures(context);
            Assert.False(media.FirstVideoFrameUploaded);
            // Update uploads the first frame only after CreateTextures has run for this media.
            MediaManager.Instance.Update(context);
            Assert.True(media.FirstVideoFrameUploaded);
            media.Close();
            MediaManager.Instance.UnregisterNode();
        }
    }
}
