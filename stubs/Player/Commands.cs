// Stand-in of the player's input (placeholder until the GUI stand-in's commands land): typed commands on standard input, one a line: quit, wait SECONDS.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace Player
{
    public static class Commands
    {
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static double resumeAt;

        /// <summary>
        /// Reads standard input on a background thread; in batch mode nothing is read.
        /// </summary>
        public static void Start()
        {
            if (Application.isBatchMode) return;
            new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Enqueue(line);
            }) { IsBackground = true, Name = "Commands" }.Start();
        }

        /// <summary>
        /// Carries out the commands read so far, once a frame; `wait` holds the later ones back.
        /// </summary>
        public static void Pump()
        {
            while (Time.realtimeSinceStartupAsDouble >= resumeAt && lines.TryDequeue(out var line))
            {
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") Application.Quit();
                else if (words[0] == "wait" && words.Length == 2
                    && double.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double seconds))
                    resumeAt = Time.realtimeSinceStartupAsDouble + seconds;
                else Console.Out.WriteLine("unknown command: " + line);
                Console.Out.Flush();
            }
        }
    }
}
