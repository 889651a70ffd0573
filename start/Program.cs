using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Threading;
using UnityEngine;

namespace Start
{
    /// <summary>
    /// The start: builds the scene, runs the frame loop at 60 frames a second and takes typed commands, one a line.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            SceneBuilder.Build(StartSettings.FromArgs(args));
            StandIn.Paced = true;
            // The scene settles (the lobby shows on its second frame) before the first command is read.
            StandIn.RunSeconds(0.1f);
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    lines.Add(line);
                }
                lines.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            float waitUntil = 0f;
            while (!StandIn.QuitRequested)
            {
                if (Time.realtimeSinceStartup >= waitUntil && lines.TryTake(out string line))
                {
                    waitUntil = Run(line.Trim());
                }
                else if (lines.IsCompleted && Time.realtimeSinceStartup >= waitUntil)
                {
                    Application.Quit();
                    break;
                }
                StandIn.Frame();
            }
            return 0;
        }

        /// <summary>
        /// Runs one command; returns the time until which the loop only runs frames.
        /// </summary>
        static float Run(string line)
        {
            string[] words = line.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0)
            {
                return 0f;
            }
            Console.WriteLine("> " + line);
            try
            {
                switch (words[0])
                {
                    case "click": StandIn.Click(words[1]); break;
                    case "press": StandIn.Press(words[1]); break;
                    case "release": StandIn.Release(words[1]); break;
                    case "drag": StandIn.Drag(Number(words[1]), Number(words[2])); break;
                    case "type": StandIn.Type(words[1], words.Length > 2 ? words[2] : string.Empty); break;
                    case "toggle": StandIn.Toggle(words[1], words[2] == "on"); break;
                    case "slide": StandIn.Slide(words[1], Number(words[2])); break;
                    case "tilt":
                        string[] xyz = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                        StandIn.Gyro(new Vector3(Number(xyz[1]), Number(xyz[2]), Number(xyz[3])));
                        break;
                    case "key": StandIn.KeyDown((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true)); break;
                    case "pause": StandIn.Pause(); break;
                    case "wait": return Time.realtimeSinceStartup + Number(words[1]);
                    case "screen": Console.Write(StandIn.Screen()); break;
                    case "quit": Application.Quit(); break;
                    default: Console.WriteLine("unknown command: " + words[0]); break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException || e is ArgumentException || e is InvalidOperationException)
            {
                Console.WriteLine("command failed: " + e.Message);
            }
            return 0f;
        }

        static float Number(string text)
        {
            return float.Parse(text, CultureInfo.InvariantCulture);
        }
    }
}
