// CineLabHost: plays MelonLoader's part for CineLab outside the game. It finds the mod through its
// MelonInfo, runs its lifecycle with one game camera, and shows BoneMenu as text; typed commands
// press its elements, and each command is followed by one frame of 0.1 s.
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

// Start loads the mod and opens its first scene, "show" prints the root page, then each input line
// runs as one command until input ends or Run returns false for quit; OnApplicationQuit runs in
// either case.
var host = new CineLabHost.Host();
// The mod assembly is loaded by its name, so an assembly named CineLab must be findable from here.
host.Start(Assembly.Load("CineLab"));
host.Run("show");
string line;
while ((line = Console.ReadLine()) != null && host.Run(line)) { }
host.Quit();

namespace CineLabHost
{
    /// <summary>
    /// Holds the one mod instance, the BoneMenu page now shown and a scene counter, and turns text
    /// commands into presses on that page's elements; each command that runs is followed by Frame,
    /// so the mod sees an update after each change.
    /// </summary>
    public sealed class Host
    {
        const string Help = "commands: show | N (open, press or toggle element N) | up N [count] | down N [count] | back"
            + " | scene [name] | camera | wait SECONDS | volume | quit";

        MelonMod mod;
        /// <summary>
        /// Navigation starts at the menu root; opening a page link replaces it, and back follows
        /// Parent.
        /// </summary>
        Page current = Page.Root;
        /// <summary>
        /// Build index handed to the mod: 0 for the scene Start reports, and each scene command
        /// raises it first, so later scenes get 1, 2, 3.
        /// </summary>
        int sceneIndex;

        /// <summary>
        /// The assembly must carry MelonInfo; its SystemType is created with its parameterless
        /// constructor and cast to MelonMod, and OnInitializeMelon runs before any camera exists,
        /// while the scene start that follows already sees one.
        /// </summary>
        public void Start(Assembly assembly)
        {
            var info = assembly.GetCustomAttribute<MelonInfoAttribute>();
            Console.WriteLine("Loading " + info.Name + " " + info.Version + " by " + info.Author);
            mod = (MelonMod)Activator.CreateInstance(info.SystemType);
            mod.OnInitializeMelon();
            MakeCamera();
            mod.OnSceneWasInitialized(sceneIndex, "GameScene");
        }

        /// <summary>A game camera; the game renders it without post-processing.</summary>
        public static Camera MakeCamera()
        {
            // The name counts the cameras already there: with one present, the new one is "Camera
            // 2".
            Camera camera = new GameObject("Camera " + (Camera.allCameras.Length + 1)).AddComponent<Camera>();
            // Post-processing starts off, so a flag that later reads true was set by the mod.
            camera.GetUniversalAdditionalCameraData().renderPostProcessing = false;
            return camera;
        }

        public void Frame()
        {
            // The mod's timers read this clock; ten frames add one second.
            Time.unscaledTime += 0.1f;
            mod.OnUpdate();
        }

        public void Wait(float seconds)
        {
            // Frames are seconds times ten, rounded: 2 s runs 20 frames, 0.04 s none, and 0.25 s
            // runs 2, since Math.Round sends the halfway 2.5 to the even number.
            for (int i = 0; i < Math.Round(seconds * 10f); i++) Frame();
        }

        public void Quit() => mod.OnApplicationQuit();

        /// <summary>Runs one command, then one frame; false once the command is quit.</summary>
        public bool Run(string line)
        {
            // A blank line runs no command and no frame.
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;
            // A missing or non-numeric element number becomes 0, which ElementAt rejects with a
            // message; count defaults to 1, so "up 3" is one press.
            int arg = words.Length > 1 && int.TryParse(words[1], out int a) ? a : 0;
            int count = words.Length > 2 && int.TryParse(words[2], out int c) ? c : 1;
            switch (words[0].ToLowerInvariant())
            {
                case "quit": case "exit": return false;
                case "show": Show(); break;
                // At the root Parent is null, so back stays there and reprints it.
                case "back": current = current.Parent ?? current; Show(); break;
                case "scene": mod.OnSceneWasInitialized(++sceneIndex, words.Length > 1 ? words[1] : "GameScene"); break;
                case "camera": Console.WriteLine("made " + MakeCamera().gameObject.name); break;
                // Seconds parse in invariant culture, so "0.5" works under any locale; an
                // unparsable value skips this case and ends in the unknown-command branch.
                case "wait" when float.TryParse(words.ElementAtOrDefault(1), NumberStyles.Float, CultureInfo.InvariantCulture, out float s):
                    Wait(s); break;
                case "volume": PrintVolume(); break;
                case "up": Step(arg, count); break;
                // Down is up with the count negated, so a negative count given to up steps down.
                case "down": Step(arg, -count); break;
                default:
                    if (int.TryParse(words[0], out int n)) Use(n);
                    else Console.WriteLine("unknown command; " + Help);
                    break;
            }
            // Runs after every command but quit, unknown ones included, so each line costs 0.1 s
            // of game time.
            Frame();
            return true;
        }

        Element ElementAt(int number)
        {
            // Numbers are 1-based to match the list Show prints.
            if (number >= 1 && number <= current.Elements.Count) return current.Elements[number - 1];
            Console.WriteLine("no element " + number + " on this page");
            return null;
        }

        void Use(int number)
        {
            // A null from ElementAt matches no case, so only ElementAt's message appears.
            switch (ElementAt(number))
            {
                case PageLinkElement link: current = link.LinkedPage; Show(); break;
                case FunctionElement function: function.Press(); break;
                case BoolElement toggle: toggle.Toggle(); Console.WriteLine(Describe(toggle)); break;
                // The remaining elements, float and enum ones, are changed with up and down
                // instead.
                case Element other: Console.WriteLine(Plain(other.ElementName) + ": use up/down " + number); break;
            }
        }

        /// <summary>
        /// Each press calls the element's own Step or Cycle, so its callback runs once per press;
        /// the sign of steps picks the direction, and zero steps only print the value.
        /// </summary>
        void Step(int number, int steps)
        {
            Element element = ElementAt(number);
            for (int i = 0; i < Math.Abs(steps); i++)
            {
                if (element is FloatElement f) f.Step(Math.Sign(steps));
                else if (element is EnumElement e) e.Cycle(Math.Sign(steps));
            }
            if (element is FloatElement or EnumElement) Console.WriteLine(Describe(element));
            else if (element != null) Console.WriteLine(Plain(element.ElementName) + " cannot be stepped");
        }

        void Show()
        {
            Console.WriteLine("== " + Plain(current.Name) + " ==");
            for (int i = 0; i < current.Elements.Count; i++)
                Console.WriteLine((i + 1) + ". " + Describe(current.Elements[i]));
        }

        /// <summary>Rich-text colour tags are drawn by the game; the text shows the bare name.</summary>
        static string Plain(string name) => Regex.Replace(name, "<[^>]*>", "");

        static string Describe(Element element) => element switch
        {
            PageLinkElement => "[page] " + Plain(element.ElementName),
            FunctionElement => "[function] " + Plain(element.ElementName),
            BoolElement b => "[bool] " + Plain(element.ElementName) + " = " + b.Value,
            FloatElement f => "[float] " + Plain(element.ElementName) + " = " + Format(f.Value),
            EnumElement e => "[enum] " + Plain(element.ElementName) + " = " + e.Value,
            _ => Plain(element.ElementName),
        };

        /// <summary>
        /// Floats get at most three decimals in invariant culture, so 0.1000001 prints as 0.1; a
        /// texture prints its size, such as 1024x32 for a LUT strip.
        /// </summary>
        static string Format(object value) => value switch
        {
            float f => f.ToString("0.###", CultureInfo.InvariantCulture),
            Texture2D t => t.width + "x" + t.height,
            _ => Convert.ToString(value, CultureInfo.InvariantCulture),
        };

        /// <summary>What the renderer would take: the volume's overrides and each camera's post-processing flag.</summary>
        static void PrintVolume()
        {
            // Searches every loaded Volume by its object name and takes the first match.
            Volume volume = Resources.FindObjectsOfTypeAll<Volume>().FirstOrDefault(v => v.gameObject.name == "CineLab_Volume");
            Console.WriteLine(volume == null ? "no CineLab_Volume" : "CineLab_Volume enabled: " + volume.enabled);
            if (volume != null && volume.enabled)
            {
                // Inactive components are left out; for each active one only parameters with
                // overrideState set are listed, each value read through the parameter's public
                // value field.
                foreach (VolumeComponent component in volume.sharedProfile.components.Where(c => c.IsActive()))
                {
                    var overrides = component.GetType().GetFields()
                        .Where(f => f.GetValue(component) is VolumeParameter { overrideState: true })
                        .Select(f => f.Name + " " + Format(f.FieldType.GetField("value").GetValue(f.GetValue(component))));
                    Console.WriteLine("  " + component.GetType().Name + ": " + string.Join(", ", overrides));
                }
            }
            // Cameras are listed even when the volume is missing or disabled.
            foreach (Camera camera in Camera.allCameras)
                Console.WriteLine(camera.gameObject.name + " post-processing: " + camera.GetUniversalAdditionalCameraData().renderPostProcessing);
        }
    }
}
