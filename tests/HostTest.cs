using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BoneLib.BoneMenu;
using CineLabHost;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using Xunit;
using Object = UnityEngine.Object;

// The game world, the menu and the preferences are one per process, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CineLab.Tests
{
    /// <summary>
    /// Each test gets its own game folder and a game started by the host; it presses BoneMenu and
    /// reads what the game would see: the volume, the LUT folder and the saved preferences.
    /// </summary>
    public abstract class HostTest : IDisposable
    {
        readonly string home = Directory.GetCurrentDirectory();
        readonly TextWriter console = Console.Out;
        readonly StringWriter log = new();
        protected readonly string Dir = Directory.CreateTempSubdirectory("cinelab").FullName;
        protected Host Host;

        protected HostTest()
        {
            Directory.SetCurrentDirectory(Dir);
            Console.SetOut(log);
            Restart();
        }

        /// <summary>A new start of the game in the same folder.</summary>
        protected void Restart()
        {
            Page.Root.RemoveAll();
            foreach (GameObject obj in Resources.FindObjectsOfTypeAll<GameObject>()) Object.Destroy(obj);
            Time.unscaledTime = 0f;
            Host = new Host();
            Host.Start(typeof(CineLabMod).Assembly);
            Host.Frame();
        }

        public void Dispose()
        {
            Console.SetOut(console);
            Directory.SetCurrentDirectory(home);
            Directory.Delete(Dir, true);
        }

        protected string Log => log.ToString();
        protected string LutDir => Path.Combine(Dir, "UserData", "CineLab", "LUTs");
        protected string SavedPreferences => File.ReadAllText(Path.Combine(Dir, "UserData", "MelonPreferences.cfg"));
        protected static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "Data", name);

        protected Volume Volume => Resources.FindObjectsOfTypeAll<Volume>().Single(v => v.gameObject.name == "CineLab_Volume");
        protected T Component<T>() where T : VolumeComponent => Volume.sharedProfile.components.OfType<T>().Single();
        /// <summary>The LUT strip that the renderer takes, or null when ColorLookup is off.</summary>
        protected Texture2D Lut => Component<ColorLookup>().IsActive() ? Component<ColorLookup>().texture.value : null;

        protected static Color32 Pixel(Texture2D lut, int r, int g, int b) => lut.GetPixels32()[g * lut.width + b * lut.height + r];

        /// <summary>The element at a path of names below the CineLab page, colour tags aside.</summary>
        protected T Element<T>(params string[] path) where T : Element
        {
            Page page = Page.Root;
            Element found = null;
            foreach (string name in path.Prepend("CineLab"))
            {
                found = page.Elements.Single(e => Regex.Replace(e.ElementName, "<[^>]*>", "") == name);
                if (found is PageLinkElement link) page = link.LinkedPage;
            }
            return (T)found;
        }

        protected string[] Names(params string[] path) => Element<PageLinkElement>(path).LinkedPage.Elements.Select(e => e.ElementName).ToArray();

        protected void Press(params string[] path) { Element<FunctionElement>(path).Press(); Host.Frame(); }
        protected void Toggle(params string[] path) { Element<BoolElement>(path).Toggle(); Host.Frame(); }
        protected void Pick(string file) => Press("Filter & LUT", "Choose LUT", file);
        protected void Rescan() => Press("Filter & LUT", "Rescan LUT Folder");

        protected void Step(int presses, params string[] path)
        {
            FloatElement element = Element<FloatElement>(path);
            for (int i = 0; i < Math.Abs(presses); i++) element.Step(Math.Sign(presses));
            Host.Frame();
        }

        protected void Cycle(int presses, params string[] path)
        {
            EnumElement element = Element<EnumElement>(path);
            for (int i = 0; i < presses; i++) element.Cycle(1);
            Host.Frame();
        }

        /// <summary>A 3D .cube of size 2 whose rows come from (r, g, b), red fastest.</summary>
        protected void WriteCube(string file, Func<int, int, int, string> row, string header = "")
        {
            var text = new StringBuilder(header + "LUT_3D_SIZE 2\n");
            for (int b = 0; b < 2; b++)
            for (int g = 0; g < 2; g++)
            for (int r = 0; r < 2; r++)
                text.Append(row(r, g, b)).Append('\n');
            File.WriteAllText(Path.Combine(LutDir, file), text.ToString());
        }
    }
}
