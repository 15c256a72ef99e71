// Stand-in for the Unity player, the host program that runs the game: it tells the UnityEngine
// stand-in how to build each scene, starts the first one, and turns typed commands into input
// frames. One command a line on standard input; X Y are screen pixels from the top left.
using System;
using System.Globalization;
using System.IO;
using OBDALIA.Game;
using UnityEngine;
using UnityEngine.StandIn;

namespace OBDALIA.Player
{
    public static class Player
    {
        /// <summary>The first scene: the update gate, as the build's scene list starts it.</summary>
        public const string FirstScene = "Gate";

        public static void Main()
        {
            // No run calls the update server the game names: by default it is looked for on
            // this machine, where the replacement server of the README listens.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("OBDALIA_URL_MAP")))
                Settings.Set("OBDALIA_URL_MAP", UpdateGate.BaseUrl + "=http://127.0.0.1:8765/");
            Run(Console.In, Console.Out);
        }

        /// <summary>Starts the game and plays the commands, then quits.</summary>
        public static void Run(TextReader commands, TextWriter output)
        {
            Start();
            string line;
            while ((line = commands.ReadLine()) != null && Play(line, output))
            {
            }
            Engine.Quit();
        }

        /// <summary>A fresh engine, the scenes it can build, and the first scene's first frame.</summary>
        public static void Start()
        {
            Engine.Reset();
            Engine.AddScene(FirstScene, () => new GameObject("Update Gate").AddComponent<UpdateGate>());
            Engine.AddScene("SampleScene", () => new GameObject("Board").AddComponent<BoardBootstrap>());
            Engine.LoadScene(FirstScene);
            Engine.Frame();
        }

        /// <summary>Plays one command line; false once it says to quit.</summary>
        public static bool Play(string line, TextWriter output)
        {
            line = line.Trim();
            if (line == "quit") return false;
            if (line.Length == 0 || line.StartsWith("#")) return true;
            try
            {
                Play(line.Split(' ', StringSplitOptions.RemoveEmptyEntries), output);
            }
            catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException)
            {
                output.WriteLine("? " + line);
            }
            return true;
        }

        static float F(string[] words, int index) => float.Parse(words[index], CultureInfo.InvariantCulture);

        static void Frames(int count)
        {
            for (int i = 0; i < count; i++) Engine.Frame();
        }

        /// <summary>
        /// Frames for that long. Paced ones also take that long for real, so a download or a
        /// server has the time too.
        /// </summary>
        static void Seconds(float seconds, bool paced = false)
        {
            for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds / Engine.FrameSeconds)); i++)
            {
                Engine.Frame();
                if (paced) System.Threading.Thread.Sleep(TimeSpan.FromSeconds(Engine.FrameSeconds));
            }
        }

        /// <summary>Down for one frame, then up, then frames for the release to be seen.</summary>
        static void Press(Action<bool> button, int framesAfter)
        {
            button(true);
            Frames(1);
            button(false);
            Frames(framesAfter);
        }

        static void Play(string[] w, TextWriter output)
        {
            switch (w[0])
            {
                case "click":
                case "rclick":
                    Devices.Pointer(F(w, 1), F(w, 2));
                    Press(w[0] == "click" ? (Action<bool>)Devices.Left : Devices.Right, 2);
                    break;
                case "drag":
                    Devices.Pointer(F(w, 1), F(w, 2));
                    Devices.Left(true);
                    Frames(1);
                    for (int i = 1; i <= 10; i++)
                    {
                        Devices.Pointer(F(w, 1) + (F(w, 3) - F(w, 1)) * i / 10f, F(w, 2) + (F(w, 4) - F(w, 2)) * i / 10f);
                        Frames(1);
                    }
                    Devices.Left(false);
                    Frames(2);
                    break;
                case "hold":
                    Devices.Pointer(F(w, 1), F(w, 2));
                    Devices.Left(true);
                    Seconds(F(w, 3));
                    Devices.Left(false);
                    Frames(2);
                    break;
                case "move":
                    Devices.Pointer(F(w, 1), F(w, 2));
                    Frames(1);
                    break;
                case "tap":
                    Press(down => Devices.Finger(0, F(w, 1), F(w, 2), down), 2);
                    break;
                case "pinch":
                    Pinch(F(w, 1), F(w, 2), F(w, 3), F(w, 4));
                    break;
                case "scroll":
                    Devices.Pointer(F(w, 1), F(w, 2));
                    Devices.Scroll(F(w, 3));
                    Frames(1);
                    break;
                case "key":
                    if (w[1] != "escape") throw new FormatException();
                    Press(Devices.Escape, 1);
                    break;
                case "wait":
                    Seconds(F(w, 1), paced: true);
                    break;
                case "pause":
                    Engine.Pause(true);
                    break;
                case "resume":
                    Engine.Pause(false);
                    break;
                case "screen":
                    foreach (Drawn drawn in Engine.Shown) output.WriteLine(drawn);
                    output.WriteLine("--");
                    break;
                default:
                    throw new FormatException();
            }
        }

        /// <summary>Two fingers on either side of the point, spreading from one distance to the other.</summary>
        static void Pinch(float x, float y, float from, float to)
        {
            for (int i = 0; i <= 10; i++)
            {
                float half = (from + (to - from) * i / 10f) * 0.5f;
                Devices.Finger(0, x - half, y, true);
                Devices.Finger(1, x + half, y, true);
                Frames(1);
            }
            Devices.Finger(0, x, y, false);
            Devices.Finger(1, x, y, false);
            Frames(2);
        }
    }
}
