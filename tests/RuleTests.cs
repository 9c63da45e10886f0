/*
 * Drives the mod through the HostTest helpers: each test writes or removes files in the LUT or
 * preferences folder, acts through the menu, then checks the log, the active LUT texture and the
 * saved preferences. The refusal tests load the bundled cube first, so a refused file has a known
 * texture to leave in place. Other tests cover a warned but accepted DOMAIN, a preset naming a
 * deleted LUT, and out-of-range saved choices.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using BoneLib.BoneMenu;
using Xunit;

namespace CineLab.Tests
{
    /// <summary>The refusals and fallbacks that the LUT, preset and preference jobs rest on.</summary>
    public class RuleTests : HostTest
    {
        /// <summary>Picks the bundled LUT and returns its texture, the one a refused file must leave in place.</summary>
        Texture2D PickBundled()
        {
            Toggle("Enable Color Grading");
            Rescan();
            Pick("Cinelabscreenshot.cube");
            return Lut;
        }

        void AssertRefused(string file, Texture2D previous, string warning)
        {
            Pick(file);
            Assert.Contains("[Warning] CineLab: " + warning, Log);
            // Same checks reference identity, so the refused file must not replace the texture
            // object at all.
            Assert.Same(previous, Lut);
            Host.Quit();
            // After quitting, LutFile must still name the bundled cube, so a refused pick is never
            // persisted.
            Assert.Contains("LutFile = Cinelabscreenshot.cube", SavedPreferences);
        }

        /// <summary>
        /// A size of 2 needs 2×2×2 = 8 rows, so the last case, with only 2 rows, is reported as
        /// incomplete.
        /// </summary>
        [Theory]
        [InlineData("LUT_1D_SIZE 2\n0 0 0\n1 1 1\n", "bad.cube is a 1D LUT")]
        [InlineData("LUT_3D_SIZE 1\n0 0 0\n", "bad.cube has an unsupported LUT_3D_SIZE")]
        [InlineData("LUT_3D_SIZE 91\n0 0 0\n", "bad.cube has an unsupported LUT_3D_SIZE")]
        [InlineData("0 0 0\nLUT_3D_SIZE 2\n", "bad.cube has data before LUT_3D_SIZE")]
        [InlineData("LUT_3D_SIZE 2\n0 0 0\n1 1 1\n", "bad.cube is incomplete (expected 8 rows, found 2)")]
        public void BadCube_IsRefusedAndThePreviousLutKept(string text, string warning)
        {
            // The file is written before PickBundled, whose rescan is what lists bad.cube for
            // picking.
            File.WriteAllText(Path.Combine(LutDir, "bad.cube"), text);
            AssertRefused("bad.cube", PickBundled(), warning);
        }

        [Theory]
        [InlineData("square-2x2.png", "bad.png is 2x2, not a LUT strip")]
        [InlineData(null, "could not decode image: bad.png")]
        public void BadStrip_IsRefusedAndThePreviousLutKept(string source, string warning)
        {
            string target = Path.Combine(LutDir, "bad.png");
            // A null source gives a text file with a .png name, which fails to decode.
            if (source == null) File.WriteAllText(target, "no image");
            else File.Copy(Data(source), target);
            AssertRefused("bad.png", PickBundled(), warning);
        }

        [Fact]
        public void NonStandardDomain_OnlyWarns()
        {
            WriteCube("domain.cube", (r, g, b) => r + " " + g + " " + b, "DOMAIN_MIN 0 0 0\nDOMAIN_MAX 2 2 2\n");
            Toggle("Enable Color Grading");
            Rescan();
            Pick("domain.cube");
            Assert.Contains("domain.cube has a non-standard DOMAIN", Log);
            // The LUT was still loaded despite the DOMAIN warning, and its corner pixel keeps a
            // full blue channel.
            Assert.Equal(255, Pixel(Lut, 31, 31, 31).b);
        }

        [Fact]
        public void PresetWhoseLutIsMissing_TurnsTheLutOff()
        {
            PickBundled();
            // Deleting the cube after it was picked leaves the preset naming a missing file, so
            // applying it must clear the LUT.
            File.Delete(Path.Combine(LutDir, "Cinelabscreenshot.cube"));
            Press("Presets", "Action");
            Assert.Contains("preset LUT not found: Cinelabscreenshot.cube", Log);
            Assert.Null(Lut);
        }

        [Fact]
        public void OutOfRangeSavedChoices_AreClamped()
        {
            // Filter 9 and Tonemapping -3 are outside the enum ranges; the restart reads them
            // back.
            File.WriteAllText(Path.Combine(Dir, "UserData", "MelonPreferences.cfg"), "[CineLab]\nEnabled = True\nFilter = 9\nTonemapping = -3\n");
            Restart();
            Assert.Equal(FilterChoice.GoldenHour, (FilterChoice)Element<EnumElement>("Filter & LUT", "Filter").Value);
            Assert.Equal(TonemapChoice.GameDefault, (TonemapChoice)Element<EnumElement>("Effects", "Tonemapping").Value);
            // Golden Hour's contrast 20 at 0.65 on top of Contrast 1.1.
            Assert.Equal(23f, Component<ColorAdjustments>().contrast.value, 3);
            Assert.False(Component<Tonemapping>().IsActive());
        }
    }
}
