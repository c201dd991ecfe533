/*
 * Checks that HapPlayer and HapReader open every path slice and give zeros and errors for missing,
 * empty and unreadable ones. It also checks that they reset on Close and that the native library
 * logs its loading in each new patch.
 */
using System.IO;
using Example;
using Xunit;

namespace Tests
{
    public class OpeningTests
    {
        [Theory]
        [InlineData("0")]
        [InlineData("1")]
        public void HapPlayerOpensEachSlice(string preload)
        {
            // The ",," makes the third slice an empty path.
            string paths = Clips.Path("a.mov") + "," + Clips.Path("missing.mov") + ",," + Clips.Path("b.mov");
            // 120 frames, two seconds at 60 fps, are run for each preload setting.
            using (var p = Patches.Run("player", 120, "HapPlayer.Path=" + paths, "HapPlayer.Open=1", "HapPlayer.Preload To Memory=" + preload))
            {
                // Only a.mov and b.mov open; the missing and empty paths read as zeros.
                Assert.Equal(new[] { "1", "0", "0", "1" }, p.Output("HapPlayer", "Opened"));
                Assert.Equal(new[] { "2", "0", "0", "1" }, p.Output("HapPlayer", "Duration"));
                Assert.Equal(new[] { "50", "0", "0", "30" }, p.Output("HapPlayer", "Frame Count"));
                Assert.Equal(new[] { "25", "0", "0", "30" }, p.Output("HapPlayer", "Framerate"));
                Assert.Equal(new[] { "64x32", "0x0", "0x0", "32x16" }, p.Output("HapPlayer", "Size"));
                // a.mov alone has a sound track.
                Assert.Equal(new[] { "1", "0", "0", "0" }, p.Output("HapPlayer", "Has Audio"));
                Assert.Equal("Paused", p.Output("HapPlayer", "State String")[0]);
                Assert.Equal("NoError", p.Output("HapPlayer", "Error String")[3]);
                Assert.Equal(new[] { "44100", "0", "0", "0" }, p.Output("HapAudio", "Source Sample Rate"));
            }
        }

        [Fact]
        public void HapPlayerClosesOnItsBang()
        {
            string paths = Clips.Path("a.mov") + "," + Clips.Path("b.mov");
            using (var p = Patches.Run("player", 0, "HapPlayer.Path=" + paths, "HapPlayer.Open=1"))
            {
                int frame = Patches.RunUntil(p, q => Patches.First(q, "HapPlayer", "Opened") == "1");
                // Set counts frames from the first RunFrame, and a bang fires only in exactly its
                // frame, so it must be scheduled for a frame not yet run.
                p.Set(frame + 2 + ":HapPlayer.Close=1");
                p.Run(30);
                Assert.Equal(new[] { "0", "0" }, p.Output("HapPlayer", "Opened"));
                Assert.Equal(new[] { "Closed", "Closed" }, p.Output("HapPlayer", "State String"));
                Assert.Equal(new[] { "0", "0" }, p.Output("HapPlayer", "Duration"));
            }
        }

        [Fact]
        public void HapReaderOpensAndHapStateTellsTheErrors()
        {
            // Seven slices: a good clip, a missing file, an empty path, an audio-only file, an
            // unknown codec, a text file and a second good clip.
            string paths = string.Join(",", Clips.Path("a.mov"), Clips.Path("missing.mov"), "", Clips.Path("sound.wav"),
                                       Clips.Path("unknown.mov"), Clips.Path("junk.mov"), Clips.Path("b.mov"));
            using (var p = Patches.Run("reader", 120, "HapReader.Path=" + paths, "HapReader.Open=1"))
            {
                Assert.Equal(new[] { "2", "0", "0", "0", "0", "0", "1" }, p.Output("HapReader", "Duration"));
                Assert.Equal(new[] { "50", "0", "0", "0", "0", "0", "30" }, p.Output("HapReader", "Total Video Frames"));
                Assert.Equal(new[] { "64", "0", "0", "0", "0", "0", "32" }, p.Output("HapReader", "Video Stream Width"));
                Assert.Equal(new[] { "1", "0", "0", "0", "0", "0", "1" }, p.Output("HapState", "Opened"));
                Assert.Equal(new[] { "Paused", "Error", "Error", "Error", "Error", "Error", "Paused" }, p.Output("HapState", "StateString"));
                // Each failure has its own error: missing and empty paths and the text file fail
                // to open, the audio file has no streams and the changed tag has no codec.
                Assert.Equal(new[] { "NoError", "OpenInputError", "OpenInputError", "NoStreamsError", "FindCodecError", "OpenInputError", "NoError" },
                             p.Output("HapState", "ErrorString"));
            }
        }

        [Fact]
        public void HapReaderCloseResetsTheInfo()
        {
            // A path added with no bang gets its slice at the Close bang
            using (var p = Patches.Run("reader", 120, "HapReader.Path=" + Clips.Path("a.mov"), "HapReader.Open=1",
                                       "5:HapReader.Path=" + Clips.Path("a.mov") + "," + Clips.Path("b.mov"), "60:HapReader.Close=1"))
            {
                // Media objects still exist for both slices after Close.
                Assert.DoesNotContain("null", p.Output("HapReader", "Hap Media"));
                Assert.Equal(new[] { "0", "0" }, p.Output("HapReader", "Duration"));
                Assert.Equal(new[] { "0", "0" }, p.Output("HapReader", "Has Audio"));
                Assert.Equal(new[] { "0", "0" }, p.Output("HapState", "Opened"));
            }
        }

        [Fact]
        public void NativePluginLoadsAtTheFirstRenderAndUnloadsAfterTheLastNode()
        {
            // Two patches in turn, so the load message must appear again after the first patch's
            // nodes are disposed.
            for (int i = 0; i < 2; i++)
            {
                var log = new StringWriter();
                using (var p = new Patch("player", log))
                {
                    // Raises the node's logging level so the load message reaches the log.
                    p.Set("HapPlayer.Logging level (TTY)=Message");
                    p.Run(2);
                }
                Assert.Contains("[LanbeNia] MediaManager: Initializing the native dll", log.ToString());
            }
        }
    }
}
