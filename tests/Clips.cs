/*
 * Builds the test media with ffmpeg into one temporary folder the first time a clip path is asked
 * for. All tests in the run share it, and ffmpeg must be on the PATH.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

// The nodes share process-wide state (MediaManager, the log level), as they do in vvvv
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Videos made by ffmpeg once per run, in a folder of their own.
    /// </summary>
    public static class Clips
    {
        /// <summary>
        /// Make runs once. An exception from it is cached by Lazy and rethrown on later calls.
        /// </summary>
        static readonly Lazy<string> _folder = new Lazy<string>(Make);

        /// <summary>
        /// Does not check that the file exists. Tests pass names like missing.mov that Make never
        /// creates.
        /// </summary>
        public static string Path(string name) => System.IO.Path.Combine(_folder.Value, name);

        static string Make()
        {
            string folder = Directory.CreateTempSubdirectory("lanbenia-clips").FullName;
            // Two seconds at 25 fps make 50 frames of 64x32 with a 440 Hz, 44100 Hz sine; b.mov
            // has 30 frames of 32x16 and no sound. OpeningTests expects exactly these values.
            FFmpeg(folder, "-f lavfi -i testsrc=size=64x32:rate=25 -f lavfi -i sine=frequency=440:sample_rate=44100 -t 2 -c:v hap -format hap_q a.mov");
            FFmpeg(folder, "-f lavfi -i testsrc=size=32x16:rate=30 -t 1 -c:v hap -format hap b.mov");
            // Audio only, which HapReader reports as NoStreamsError.
            FFmpeg(folder, "-f lavfi -i sine=frequency=440 -t 1 sound.wav");
            const string picture = "-f lavfi -i testsrc=size=64x32:rate=25 -t 0.4 ";
            FFmpeg(folder, picture + "-c:v hap -format hap hap.mov");
            FFmpeg(folder, picture + "-c:v hap -format hap_alpha hap_alpha.mov");
            FFmpeg(folder, picture + "-c:v libx264 -pix_fmt yuv420p h264.mp4");
            FFmpeg(folder, picture + "-c:v rawvideo -pix_fmt rgb24 rgb24.mov");
            foreach (string format in new[] { "yuv422p10le", "yuva444p10le", "gray" })
                FFmpeg(folder, picture + "-c:v ffv1 -pix_fmt " + format + " " + format + ".mkv");
            // b.mov with a codec tag that FFmpeg has no decoder for
            byte[] b = File.ReadAllBytes(System.IO.Path.Combine(folder, "b.mov"));
            // Latin1 maps each byte to one character and back, so every other byte survives. Both
            // tags have four characters, so no offset in the file moves.
            string text = Encoding.Latin1.GetString(b).Replace("Hap1", "Zzz1");
            File.WriteAllBytes(System.IO.Path.Combine(folder, "unknown.mov"), Encoding.Latin1.GetBytes(text));
            File.WriteAllText(System.IO.Path.Combine(folder, "junk.mov"), "not a video");
            return folder;
        }

        static void FFmpeg(string folder, string arguments)
        {
            // "-y" overwrites and "-v error" prints only errors. The working folder makes the
            // output names relative to it.
            var info = new ProcessStartInfo("ffmpeg", "-v error -y " + arguments) { WorkingDirectory = folder };
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                // A failed encode fails whichever test first asked for a clip.
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
