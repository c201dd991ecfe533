/*
 * Checks through the Example patches that HapAudio writes a real-time 440 Hz stereo tone and that
 * the state node's clock has moved as far as that sound. It also checks, directly on Media, that
 * FillAudioBuffer gives silence unless the media plays with audio, and that positions follow seeks
 * and the amount of sound read.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using NAudio.Wave;
using Xunit;
using ZenviNex.LanbeNia;
using static Tests.Patches;

namespace Tests
{
    public class AudioTests
    {
        /// <summary>
        /// Zero crossings a second over the part of the channel that is not silent, halved; and
        /// that part's length in seconds.
        /// </summary>
        static (double frequency, double seconds) Tone(float[] channel, int sampleRate)
        {
            // Samples within 1e-4 of zero count as silence at either end. One second of a 440 Hz
            // sine has about 880 crossings, which gives 440.
            int first = Array.FindIndex(channel, s => Math.Abs(s) > 1e-4f);
            int last = Array.FindLastIndex(channel, s => Math.Abs(s) > 1e-4f);
            if (first < 0)
                return (0, 0);
            int crossings = 0;
            for (int i = first + 1; i <= last; i++)
                crossings += (Math.Sign(channel[i]) != Math.Sign(channel[i - 1])) ? 1 : 0;
            double seconds = (last - first) / (double)sampleRate;
            return (crossings / 2.0 / seconds, seconds);
        }

        [Theory]
        [InlineData("player", "HapPlayer.Enable Audio=1", "HapPlayer.Play=1", "HapPlayerState")]
        [InlineData("reader", "HapReader.Enable Audio=1", "HapAudioClock.Play=1", "HapState")]
        public void HapAudioPlaysTheSoundAndTheClockFollowsIt(string patch, string enableAudio, string play, string stateNode)
        {
            string wav = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".wav");
            string open = patch == "player" ? "HapPlayer" : "HapReader";
            float time;
            double seconds;
            using (var p = new Example.Patch(patch, TextWriter.Null))
            {
                p.Set(open + ".Path=" + Clips.Path("a.mov"));
                p.Set(open + ".Open=1");
                p.Set(enableAudio);
                p.Set(play);
                p.WriteAudioTo(wav);
                var clock = Stopwatch.StartNew();
                // Waits until the state node reports Playing, then runs 60 more frames, one second
                // at 60 fps.
                RunUntil(p, q => First(q, stateNode, "Playing") == "1");
                p.Run(60);
                // Covers both the wait and the 60 frames, which is the time the device pulled for.
                seconds = clock.Elapsed.TotalSeconds;
                // a.mov carries a 44100 Hz mono sine, and the device outputs it as stereo.
                Assert.Equal(new[] { "44100", "1", "44100", "2" },
                             new[] { "Source Sample Rate", "Source Channels", "Sample Rate", "Channels" }.Select(pin => First(p, "HapAudio", pin)));
                time = Number(p, stateNode, "Current Time");
            }

            using (var reader = new WaveFileReader(wav))
            {
                // What the device pulled, in real time
                Assert.InRange(reader.TotalTime.TotalSeconds, seconds - 0.1, seconds + 0.02);
                var samples = new float[reader.SampleCount * 2];
                int count = reader.ToSampleProvider().Read(samples, 0, samples.Length);
                var left = samples.Take(count).Where((s, i) => i % 2 == 0).ToArray();
                var right = samples.Take(count).Where((s, i) => i % 2 == 1).ToArray();
                // The mono source is identical on both channels.
                Assert.Equal(left, right);
                var (frequency, toneSeconds) = Tone(left, 44100);
                Assert.InRange(frequency, 435, 445);
                // The clock has moved as far as the sound that was written
                Assert.InRange(time - toneSeconds, -0.08, 0.08);
            }
            File.Delete(wav);
        }

        static Media Open(string clip, bool enableAudio)
        {
            return Opened(new Media { enableAudio = enableAudio, SyncMode = SyncMode.SyncAudioMaster, FramedropEnabled = true }, clip);
        }

        static float[] Read(Media media, int frames)
        {
            // Filled with 1 first, so any sample FillAudioBuffer leaves untouched shows up as
            // non-zero. Buffers hold two interleaved channels.
            var buffer = Enumerable.Repeat(1f, frames * 2).ToArray();
            media.FillAudioBuffer(buffer, 0, frames, 2);
            return buffer;
        }

        [Fact]
        public void SoundIsSilentUnlessPlayingWithAudio()
        {
            Media.SetAudioParams(SampleFormat.Float, 44100, 512, 2);
            var withoutAudio = Open("a.mov", false);
            withoutAudio.Play();
            var paused = Open("a.mov", true);
            var withoutSound = Open("b.mov", true);
            withoutSound.Play();
            var closed = Open("a.mov", true);
            closed.Play();
            closed.Close();
            // Audio disabled, audio enabled but never played, a clip with no sound track, and
            // media closed after playing.
            foreach (var media in new[] { withoutAudio, paused, withoutSound, closed })
                Assert.All(Read(media, 2048), s => Assert.Equal(0f, s));

            paused.Play();
            // The paused media gives sound once it plays.
            Assert.Contains(Read(paused, 2048), s => s != 0);
        }

        [Fact]
        public void TheAudioPositionFollowsTheClockAndTheClockTheSound()
        {
            Media.SetAudioParams(SampleFormat.Float, 44100, 512, 2);
            var media = Open("a.mov", true);
            media.Play();

            // A seek to frame 1 reads on from 0.04 s
            float[] fromStart = Read(media, 1764 + 8);
            media.SeekToFrame(1);
            Assert.Equal(fromStart.Skip(1764 * 2), Read(media, 8));

            // The clock moves by the sound read, not by the time that passed
            media.SeekToFrame(0);
            // 4410 samples are 0.1 s. The 300 ms sleep shows that wall time does not move the
            // clock.
            Read(media, 4410);
            Thread.Sleep(300);
            media.Update();
            Assert.Equal(0.1f, media.CurrentTime, 3);
        }
    }
}
