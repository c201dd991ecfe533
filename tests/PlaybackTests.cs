/*
 * Drives the player and reader patches through scripted pin settings and checks the state pins
 * they report for play and pause, audio-clock playback, speed, play ranges and loops, seek and
 * step, and framedrop. Each test starts a patch with Run and its initial pin assignments, waits
 * with RunUntil until a state pin reports playing, opened or stopped, then advances host frames
 * with Run and reads outputs. Later changes go through Set as "frame:Pin=value", so the frame
 * number RunUntil returns anchors them. Times are checked against ranges because they follow
 * wall-clock pace.
 */
using System;
using System.Diagnostics;
using Xunit;
using static Tests.Patches;

namespace Tests
{
    public class PlaybackTests
    {
        [Fact]
        public void HapPlayerPlaysAndPauses()
        {
            using (var p = Run("player", 0, "HapPlayer.Path=" + Clips.Path("a.mov"), "HapPlayer.Open=1", "HapPlayer.Play=1", "HapPlayer.Loop=0"))
            {
                // frame is the host frame where Playing first read 1, and the pause below is
                // scheduled relative to it.
                int frame = RunUntil(p, q => First(q, "HapPlayerState", "Playing") == "1");
                p.Run(30);
                // Half a second of real time
                float time = Number(p, "HapPlayerState", "Current Time");
                Assert.InRange(time, 0.4f, 0.8f);
                // The expected frame is the time times 25, truncated; for example, 0.52 s gives
                // frame 13.
                Assert.Equal((int)(time * 25), Number(p, "HapPlayerState", "Current Frame"));

                // HapPlayerState shows a frame's state in the next one
                p.Set(frame + 30 + ":HapPlayer.Play=0");
                // Two frames let the pause take effect and then show through HapPlayerState's
                // one-frame lag, so the time read next is the paused time.
                p.Run(2);
                time = Number(p, "HapPlayerState", "Current Time");
                p.Run(30);
                Assert.Equal("0", p.Output("HapPlayerState", "Playing")[0]);
                Assert.Equal("Paused", p.Output("HapPlayer", "State String")[0]);
                // Exact equality: the paused clock must not move over the 30 further frames.
                Assert.Equal(time, Number(p, "HapPlayerState", "Current Time"));
            }
        }

        [Fact]
        public void HapAudioClockPlaysTheReadersMedia()
        {
            // No HapPlayer here: HapAudioClock plays the media HapReader opened, and HapState
            // reports on it.
            using (var p = Run("reader", 0, "HapReader.Path=" + Clips.Path("a.mov"), "HapReader.Open=1", "HapAudioClock.Play=1"))
            {
                RunUntil(p, q => First(q, "HapState", "Opened") == "1");
                p.Run(30);
                Assert.Equal("1", p.Output("HapState", "Playing")[0]);
                Assert.Equal("Playing", p.Output("HapState", "StateString")[0]);
                Assert.InRange(Number(p, "HapState", "Current Time"), 0.4f, 0.8f);
                // This frame range matches the 0.4 to 0.8 s time range at 25 frames per second.
                Assert.InRange(Number(p, "HapState", "Current Frame"), 10, 20);
            }
        }

        [Fact]
        public void SpeedScalesTheClock()
        {
            using (var p = Run("player", 0, "HapPlayer.Path=" + Clips.Path("a.mov"), "HapPlayer.Open=1", "HapPlayer.Play=1", "HapPlayer.Speed=2"))
            {
                RunUntil(p, q => First(q, "HapPlayerState", "Playing") == "1");
                float start = Number(p, "HapPlayerState", "Current Time");
                var clock = Stopwatch.StartNew();
                p.Run(30);
                // Media seconds gained per wall-clock second over the same 30 frames; for example,
                // 1.0 s of media in 0.5 s gives 2.
                double ratio = (Number(p, "HapPlayerState", "Current Time") - start) / clock.Elapsed.TotalSeconds;
                Assert.InRange(ratio, 1.8, 2.2);
            }
        }

        [Fact]
        public void PlayRangeLoopsWithinItAndStopsAfterTheLastPass()
        {
            string clip = "HapPlayer.Path=" + Clips.Path("a.mov");
            using (var p = Run("player", 0, clip, "HapPlayer.Open=1", "HapPlayer.Play=1", "HapPlayer.Speed=4",
                               "HapPlayer.Start Frame=10", "HapPlayer.End Frame=20"))
            {
                RunUntil(p, q => First(q, "HapPlayerState", "Playing") == "1");
                // Checking after every single frame catches any moment outside 10..20, not only
                // the final one.
                for (int i = 0; i < 30; i++)
                {
                    p.Run(1);
                    Assert.InRange(Number(p, "HapPlayerState", "Current Frame"), 10, 20);
                }
                Assert.True(Number(p, "HapPlayerState", "Loops Since Start") >= 1);
            }

            // Loop=0 plays once: stopped on the last frame
            using (var p = Run("player", 0, clip, "HapPlayer.Open=1", "HapPlayer.Play=1", "HapPlayer.Speed=4", "HapPlayer.Loop=0"))
            {
                // Waits on HapPlayer's own State String, then runs two frames so HapPlayerState
                // has caught up.
                RunUntil(p, q => First(q, "HapPlayer", "State String") == "Stopped");
                p.Run(2);
                Assert.Equal("0", p.Output("HapPlayerState", "Playing")[0]);
                // Playing once leaves the clip on frame 49 with no loops counted.
                Assert.Equal("49", p.Output("HapPlayerState", "Current Frame")[0]);
                Assert.Equal("0", p.Output("HapPlayerState", "Loops Since Start")[0]);
            }
        }

        [Fact]
        public void SeekAndStepStayInTheRange()
        {
            using (var p = Run("player", 0, "HapPlayer.Path=" + Clips.Path("a.mov"), "HapPlayer.Open=1", "HapPlayer.End Frame=30"))
            {
                // The two frames after Opened leave a gap before the scheduled seek and steps.
                int frame = RunUntil(p, q => First(q, "HapPlayer", "Opened") == "1") + 2;
                p.Set(frame + ":HapPlayer.Seek frame=10");
                // Seek frame sets the target and Do Seek in the same frame triggers it.
                p.Set(frame + ":HapPlayer.Do Seek=1");
                p.Set(frame + 2 + ":HapPlayer.Next Frame=1");
                p.Set(frame + 4 + ":HapPlayer.Prev Frame=1");
                p.Set(frame + 6 + ":HapPlayer.Prev Frame=1");
                // 45 lies past End Frame=30, so the check below expects it clamped to 30.
                p.Set(frame + 8 + ":HapPlayer.Seek frame=45");
                p.Set(frame + 8 + ":HapPlayer.Do Seek=1");
                p.Run(4);
                Assert.Equal("10", p.Output("HapPlayerState", "Current Frame")[0]);
                // Frame 10 at 25 frames per second gives 0.4 s exactly.
                Assert.Equal(0.4f, Number(p, "HapPlayerState", "Current Time"));
                p.Run(2);
                Assert.Equal("11", p.Output("HapPlayerState", "Current Frame")[0]);
                p.Run(4);
                // The two Prev Frame steps go 11 to 10 to 9; Start Frame is unset, so 9 is
                // allowed.
                Assert.Equal("9", p.Output("HapPlayerState", "Current Frame")[0]);
                p.Run(2);
                Assert.Equal("30", p.Output("HapPlayerState", "Current Frame")[0]);
            }
        }

        [Fact]
        public void FramedropDropsFramesOnlyWhenEnabled()
        {
            string clip = "HapPlayer.Path=" + Clips.Path("a.mov");
            using (var p = Run("player", 0, clip, "HapPlayer.Open=1", "HapPlayer.Play=1", "HapPlayer.Speed=8", "HapPlayer.Enable Framedrop=1"))
            {
                RunUntil(p, q => First(q, "HapPlayerState", "Playing") == "1");
                p.Run(30);
                // At speed 8 more frames fall due than host frames show, so with framedrop enabled
                // both counters exceed 10 within 30 frames.
                Assert.True(Number(p, "HapPlayerState", "Dropped Frames Early") > 10);
                Assert.True(Number(p, "HapPlayerState", "Dropped Frames Late") > 10);
            }

            // Without framedrop each host frame shows at most the next frame, and the clock waits
            using (var p = Run("player", 0, clip, "HapPlayer.Open=1", "HapPlayer.Play=1", "HapPlayer.Speed=8", "HapPlayer.Loop=0"))
            {
                RunUntil(p, q => First(q, "HapPlayerState", "Playing") == "1");
                p.Run(30);
                Assert.Equal("0", p.Output("HapPlayerState", "Dropped Frames Early")[0]);
                Assert.Equal("0", p.Output("HapPlayerState", "Dropped Frames Late")[0]);
                // Speed 8 would reach far past frame 31, so this range shows playback held to
                // about one frame per host frame.
                Assert.InRange(Number(p, "HapPlayerState", "Current Frame"), 20, 31);
            }
        }
    }
}
