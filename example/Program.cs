// Starts the example host: alone (host with one player), with --host PORT or with --join PORT, so two
// processes on 127.0.0.1 are two players. Frames run in real time; typed commands run between them.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;

namespace Example
{
    public static class Program
    {
        /// <summary>
        /// Reads --host, --join and --data as pairs; a flag in last place with no value is ignored.
        /// With --join and no --data, the folder gets the port as a suffix, so "--join 7777" uses
        /// example-data-7777 and two processes keep separate config and pictures.
        /// </summary>
        public static int Main(string[] args)
        {
            int host = 0, join = 0;
            string data = "example-data";
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "--host") host = int.Parse(args[i + 1]);
                if (args[i] == "--join") join = int.Parse(args[i + 1]);
                if (args[i] == "--data") data = args[i + 1];
            }
            if (join > 0 && data == "example-data") data = "example-data-" + join;
            var h = new Host(data, host, join);
            Console.WriteLine($"Example host ready as {h.Local.playerUsername}, data in {h.DataDir}. Type 'help' for commands.");

            var lines = new BlockingCollection<string>();
            // Console input is read on a background thread, so frames keep running while waiting
            // for a line. End of input completes the collection, and the loop below then stops.
            new Thread(() => { string l; while ((l = Console.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
            var clock = Stopwatch.StartNew();
            while (true)
            {
                // Waits for a line only until the current 16 ms frame is due, so commands run
                // between frames.
                if (lines.TryTake(out string line, Math.Max(0, 16 - (int)clock.ElapsedMilliseconds)))
                {
                    if (line.Trim() == "quit") break;
                    try { string o = h.Run(line); if (o != "") Console.WriteLine(o); }
                    catch (Exception e) { Console.WriteLine("error: " + e.Message); }
                    Console.WriteLine("> " + line.Trim() + " done");
                }
                else if (lines.IsCompleted) break;
                // Roughly 60 frames a second. A slow command delays the next frame, and missed
                // frames are not made up.
                if (clock.ElapsedMilliseconds >= 16) { clock.Restart(); h.Frame(); }
            }
            return 0;
        }
    }
}
