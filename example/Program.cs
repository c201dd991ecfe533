/*
 * Reads the flags and keeps every other argument as an assignment. It builds the patch, applies
 * the assignments, runs the frames in real time and prints every output pin.
 */
using System;
using System.Collections.Generic;

namespace Example
{
    /// <summary>
    /// dotnet run --project example -- [--patch player|reader] [--frames N] [--wav FILE] [[FRAME:]NODE.PIN=VALUE[,VALUE...]]...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            string patchName = "player";
            int frames = 120;
            string wav = null;
            var assignments = new List<string>();
            // A flag without a following value is kept as an assignment, so a trailing "--wav"
            // fails in Set as "Not NODE.PIN=VALUE".
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--patch" && i + 1 < args.Length)
                    patchName = args[++i];
                else if (args[i] == "--frames" && i + 1 < args.Length)
                    frames = int.Parse(args[++i]);
                else if (args[i] == "--wav" && i + 1 < args.Length)
                    wav = args[++i];
                else
                    assignments.Add(args[i]);
            }

            Patch patch;
            try
            {
                patch = new Patch(patchName, Console.Error);
                foreach (var assignment in assignments)
                    patch.Set(assignment);
                if (wav != null)
                    patch.WriteAudioTo(wav);
            }
            catch (Exception e) when (e is ArgumentException || e is FormatException)
            {
                Console.Error.WriteLine(e.Message);
                Console.Error.WriteLine("Usage: dotnet run --project example -- [--patch player|reader] [--frames N] [--wav FILE] [[FRAME:]NODE.PIN=VALUE[,VALUE...]]...");
                return 2;
            }

            patch.Run(frames);
            patch.Print(Console.Out);
            // Dispose comes after Print, because it disposes the nodes and closes the WAV file.
            patch.Dispose();
            return 0;
        }
    }
}
