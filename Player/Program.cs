using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.StandIn;
using ZalveZo;

namespace Player
{
    /// <summary>
    /// The start: does what Unity's player does for ZalveZo and no more. It builds the scene the game
    /// expects, runs the frame loop (paced at 60 a second, unpaced with -batchmode), and reads the typed
    /// commands that stand in for the keyboard, the pads and the display.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host.BatchMode = Array.IndexOf(args, "-batchmode") >= 0;
            Host.CompanyName = "MiviRa";
            Host.ProductName = "ZalveZo";
            Host.Version = "1.0.0";
            Host.SetLayerName(8, "Track");

            var typed = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) typed.Add(line);
                typed.CompleteAdding();
            }) { IsBackground = true };
            reader.Start();

            Host.Boot(Scene.Build);
            var clock = Stopwatch.StartNew();
            long frames = 0, waitUntil = 0;
            while (!Host.QuitRequested)
            {
                if (frames >= waitUntil && typed.TryTake(out string command))
                    waitUntil = frames + Run(command);
                Host.Frame();
                frames++;
                if (!Host.BatchMode)
                {
                    double ahead = frames * Host.FrameSeconds - clock.Elapsed.TotalSeconds;
                    if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
                }
            }
            return 0;
        }

        /// <summary>Carries out one typed command; answers how many frames the next one waits.</summary>
        static long Run(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return 0;
            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "press": Keys.Press(words[1]); return 0;
                    case "hold": Keys.Hold(words[1], Seconds(words[2])); return 0;
                    case "type": Keys.Type(line.Trim().Substring(4).TrimStart()); return 0;
                    case "click": Keys.Click(Seconds(words[1]), Seconds(words[2])); return 0;
                    case "pad":
                        if (words[1] == "add") Keys.AddPad();
                        else if (words[1] == "remove") Keys.RemovePad(int.Parse(words[2], CultureInfo.InvariantCulture));
                        else if (words[1] == "motors")
                            for (int i = 0; i < UnityEngine.InputSystem.Gamepad.all.Count; i++)
                            {
                                var (low, high) = Keys.Motors(UnityEngine.InputSystem.Gamepad.all[i]);
                                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "pad {0} motors {1:F2} {2:F2}", i, low, high));
                            }
                        else throw new ArgumentException("pad add | pad remove N | pad motors");
                        return 0;
                    case "screen":
                        Console.WriteLine("--- screen ---");
                        Console.WriteLine(ScreenText.Render());
                        Console.WriteLine("--- end ---");
                        return 0;
                    case "wait": return (long)Math.Round(Seconds(words[1]) / Host.FrameSeconds);
                    case "quit": Application.Quit(); return 0;
                    default:
                        Console.WriteLine("unknown command: " + words[0]
                            + " (press, hold, type, click, pad add, pad remove, pad motors, screen, wait, quit)");
                        return 0;
                }
            }
            catch (Exception e) when (e is ArgumentException || e is IndexOutOfRangeException || e is FormatException)
            {
                Console.WriteLine("bad command '" + line.Trim() + "': " + e.Message);
                return 0;
            }
        }

        static float Seconds(string text) => float.Parse(text, CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The game's scene, as the editor would have saved it: the main camera, the boost volume, the global sky
    /// volume and the moon, and the RaceWorld that builds everything else from code, with its materials.
    /// </summary>
    public static class Scene
    {
        public static void Build()
        {
            var cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            Camera camera = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<AudioListener>();
            cameraObject.AddComponent<HDAdditionalCameraData>();

            var volumeObject = new GameObject("Boost Volume");
            Volume boost = volumeObject.AddComponent<Volume>();
            boost.isGlobal = true;
            boost.weight = 0f;
            boost.profile = new VolumeProfile();

            // The night's sky, fog and grading, and the moon, which the weather and the space skies take over.
            var skyObject = new GameObject("Sky and Fog Volume");
            Volume sky = skyObject.AddComponent<Volume>();
            sky.isGlobal = true;
            sky.profile = new VolumeProfile();
            sky.profile.Add<GradientSky>(true);
            sky.profile.Add<Fog>(true);
            sky.profile.Add<Bloom>(true);
            sky.profile.Add<WhiteBalance>(true);
            sky.profile.Add<ChromaticAberration>(true);
            sky.profile.Add<MotionBlur>(true);
            var moonObject = new GameObject("Directional Light");
            moonObject.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            Light moon = moonObject.AddComponent<Light>();
            moon.type = LightType.Directional;
            moonObject.AddComponent<HDAdditionalLightData>();

            // Serialized fields are in place before Awake, as a scene load leaves them.
            var worldObject = new GameObject("RaceWorld");
            worldObject.SetActive(false);
            RaceWorld world = worldObject.AddComponent<RaceWorld>();
            world.MainCamera = camera;
            world.BoostVolume = boost;
            world.Materials = Materials();
            worldObject.SetActive(true);
        }

        static Material Lit(string name, Color colour)
        {
            var m = new Material(Shader.Find("HDRP/Lit")) { name = name };
            m.SetColor("_BaseColor", colour);
            return m;
        }

        static Material Unlit(string name, Color colour)
        {
            var m = new Material(Shader.Find("HDRP/Unlit")) { name = name };
            m.SetColor("_UnlitColor", colour);
            m.SetColor("_EmissiveColor", colour);
            return m;
        }

        static WorldMaterials Materials()
        {
            Color[] neon =
            {
                new Color(0f, 0.9f, 1f), new Color(1f, 0.1f, 0.8f), new Color(0.6f, 0.2f, 1f), new Color(1f, 0.5f, 0.1f),
                new Color(0.2f, 1f, 0.4f), new Color(1f, 0.15f, 0.2f), new Color(1f, 0.9f, 0.2f), new Color(0.3f, 0.5f, 1f)
            };
            var m = new WorldMaterials
            {
                Road = Lit("Road", new Color(0.08f, 0.08f, 0.1f)),
                RoadLogo = Lit("RoadLogo", Color.white),
                Ground = Lit("Ground", new Color(0.1f, 0.1f, 0.1f)),
                Concrete = Lit("Concrete", new Color(0.4f, 0.4f, 0.42f)),
                Metal = Lit("Metal", new Color(0.6f, 0.6f, 0.65f)),
                Facades = new Material[6],
                SignBacking = Lit("SignBacking", new Color(0.05f, 0.05f, 0.06f)),
                Shopfront = Lit("Shopfront", new Color(0.3f, 0.3f, 0.35f)),
                Neon = new Material[neon.Length],
                NeonColors = neon,
                Screens = new Material[4],
                RailCyan = Unlit("RailCyan", Color.cyan),
                RailMagenta = Unlit("RailMagenta", Color.magenta),
                LaneLight = Unlit("LaneLight", Color.white),
                BoostPad = Unlit("BoostPad", new Color(0f, 0.9f, 1f)),
                WarmLamp = Unlit("WarmLamp", new Color(1f, 0.8f, 0.5f)),
                Beacon = Unlit("Beacon", Color.red),
                Flag = Lit("Flag", Color.white),
                CraftPaint = Lit("CraftPaint", Color.black),
                CraftCarbon = Lit("CraftCarbon", new Color(0.05f, 0.05f, 0.05f)),
                CraftGlass = Lit("CraftGlass", new Color(0.1f, 0.2f, 0.3f, 0.5f)),
                CraftEngine = Unlit("CraftEngine", Color.cyan),
                RainStreak = Unlit("RainStreak", new Color(0.7f, 0.8f, 1f, 0.4f)),
                Splash = Unlit("Splash", new Color(0.7f, 0.8f, 1f, 0.5f)),
                Spray = Unlit("Spray", new Color(0.8f, 0.9f, 1f, 0.3f)),
                DataRain = Unlit("DataRain", new Color(0.2f, 1f, 0.5f)),
                Trail = Unlit("Trail", Color.cyan),
                Sparks = Unlit("Sparks", new Color(1f, 0.7f, 0.3f))
            };
            for (int i = 0; i < m.Facades.Length; i++) m.Facades[i] = Lit("Facade" + i, new Color(0.15f, 0.15f, 0.2f));
            for (int i = 0; i < neon.Length; i++) m.Neon[i] = Unlit("Neon" + i, neon[i]);
            for (int i = 0; i < m.Screens.Length; i++) m.Screens[i] = Unlit("Screen" + i, neon[i * 2]);
            return m;
        }
    }
}
