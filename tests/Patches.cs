using System;
using System.Globalization;
using System.IO;
using System.Threading;
using Example;
using Xunit;
using ZenviNex.LanbeNia;

namespace Tests
{
    public static class Patches
    {
        /// <summary>
        /// Runs a patch as the example does and hands it over before it is disposed.
        /// </summary>
        public static Patch Run(string patch, int frames, params string[] assignments)
        {
            var p = new Patch(patch, TextWriter.Null);
            foreach (var assignment in assignments)
                p.Set(assignment);
            p.Run(frames);
            return p;
        }

        /// <summary>
        /// Runs frames in real time until the condition holds, and gives how many it ran.
        /// </summary>
        public static int RunUntil(Patch p, Func<Patch, bool> condition, int maxFrames = 300)
        {
            for (int frames = 0; frames < maxFrames; frames++)
            {
                if (condition(p))
                    return frames;
                p.Run(1);
            }
            throw new Xunit.Sdk.XunitException("The patch did not get there in " + maxFrames + " frames");
        }

        /// <summary>
        /// Opens the media as a node does, calling Update() until it has opened or failed.
        /// </summary>
        public static Media Opened(Media media, string clip)
        {
            media.Open(Clips.Path(clip));
            for (int i = 0; i < 1000 && media.State == MediaState.Opening; i++)
            {
                Thread.Sleep(10);
                media.Update();
            }
            return media;
        }

        /// <summary>
        /// The first slice, or null while the pin has none.
        /// </summary>
        public static string First(Patch p, string node, string pin)
        {
            var slices = p.Output(node, pin);
            return slices.Length > 0 ? slices[0] : null;
        }

        public static float Number(Patch p, string node, string pin, int slice = 0)
        {
            return float.Parse(p.Output(node, pin)[slice], CultureInfo.InvariantCulture);
        }
    }
}
