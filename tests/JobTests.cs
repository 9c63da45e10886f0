/*
 * Each test starts from the game HostTest has loaded in a fresh folder, drives it only through
 * BoneMenu presses, host frames and files in the LUT folder, and then checks the volume's
 * overrides, the LUT strip, the menu names or the saved preferences file. The HostTest helpers run
 * one frame after each press or series of presses, so the mod's update has run before any
 * assertion. Restart loads the mod anew in the same folder, which lets the last two tests read
 * back what was stored.
 */
using System.IO;
using BoneLib.BoneMenu;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using Xunit;
using Object = UnityEngine.Object;

namespace CineLab.Tests
{
    /// <summary>One test for each job of CineLab, in the order the jobs are listed.</summary>
    public class JobTests : HostTest
    {
        [Fact]
        public void Load_MakesPreferencesLutFolderAndMenu()
        {
            // Quitting writes the preferences, so the file holds every entry's default in creation
            // order as "Identifier = value" lines; the empty LutFile ends in a space, and line
            // ends are normalised because StreamWriter writes the platform's newline.
            Host.Quit();
            Assert.Equal("[CineLab]\nEnabled = False\nExposureEV = 0\nTemperature = 0\nBlackBoost = 0\nContrast = 1.1\n"
                + "Saturation = 1.15\nShadowLift = 0\nFilter = 1\nFilterIntensity = 0.65\nLutFile = \nLutStrength = 1\n"
                + "Tonemapping = 0\nBloomIntensity = 0\nBloomThreshold = 0.5\nVignetteIntensity = 0\nFilmGrain = 0\n",
                SavedPreferences.Replace("\r\n", "\n"));
            // Loading alone fills the LUT folder with a readme and a sample cube.
            Assert.True(File.Exists(Path.Combine(LutDir, "README.txt")));
            Assert.StartsWith("TITLE", File.ReadAllText(Path.Combine(LutDir, "Cinelabscreenshot.cube")));
            // Names with no path lists the CineLab page itself and keeps any colour tags, so these
            // names carry none.
            Assert.Equal(new[] { "Enable Color Grading", "Presets", "Color", "Filter & LUT", "Effects", "Save Settings" }, Names());
            Assert.Contains("Choose LUT", Names("Filter & LUT"));
        }

        [Fact]
        public void SceneStart_BuildsVolumeAndRechecksEveryTwoSeconds()
        {
            // The log holds all the mod wrote to the console; the expected text is the current
            // render pipeline asset's type name and its name, as GraphicsSettings gives them.
            Assert.Contains("render pipeline = UniversalRenderPipelineAsset / URP", Log);
            Assert.True(Volume.isGlobal);
            Assert.Equal(1000f, Volume.priority);
            // MakeCamera turns post-processing off, so true here shows the mod switched it on
            // during the scene start.
            Assert.All(Camera.allCameras, c => Assert.True(c.GetUniversalAdditionalCameraData().renderPostProcessing));

            // A new camera and a destroyed volume go unnoticed for one frame; after 2 s more (20
            // frames) the flag is on, and Volume, which uses Single, finds a CineLab_Volume again.
            Camera later = CineLabHost.Host.MakeCamera();
            Object.Destroy(Volume.gameObject);
            Host.Frame();
            Assert.False(later.GetUniversalAdditionalCameraData().renderPostProcessing);
            Host.Wait(2f);
            Assert.True(later.GetUniversalAdditionalCameraData().renderPostProcessing);
            Toggle("Enable Color Grading");
            Assert.True(Volume.enabled);
        }

        [Fact]
        public void EnableColorGrading_SwitchesTheVolume()
        {
            // The saved default Enabled = False leaves the volume off at load.
            Assert.False(Volume.enabled);
            Toggle("Enable Color Grading");
            Assert.True(Volume.enabled);
            Toggle("Enable Color Grading");
            Assert.False(Volume.enabled);
        }

        [Fact]
        public void ColorPage_BecomesOverrides()
        {
            Toggle("Enable Color Grading");
            // One Exposure press gives postExposure 0.1, the same 0.1 the slider shows in the last
            // test, so the slider value becomes the override as it is.
            Step(1, "Color", "Exposure");
            Step(2, "Color", "Warm / Cool");
            Step(20, "Color", "Black Boost");
            Step(30, "Color", "Shadow Lift");
            Step(-2, "Color", "Contrast");
            Step(2, "Color", "Saturation");
            var adjustments = Component<ColorAdjustments>();
            Assert.Equal(0.1f, adjustments.postExposure.value, 3);
            Assert.Equal(10f, Component<WhiteBalance>().temperature.value, 3);
            Assert.Equal(0.24f, Component<LiftGammaGain>().lift.value.w, 3);
            // Cinematic at 0.65 adds 6.5 contrast and -3.25 saturation.
            Assert.Equal(6.5f, adjustments.contrast.value, 3);
            Assert.Equal(21.75f, adjustments.saturation.value, 3);
        }

        [Fact]
        public void FilterLooks_BecomeColorFilterSplitToningAndOffsets()
        {
            Toggle("Enable Color Grading");
            // Before any press, the default filter is applied at its saved intensity 0.65, so
            // these are that look's values.
            Assert.Equal(16.5f, Component<ColorAdjustments>().contrast.value, 3);
            Assert.Equal(7.8f, Component<SplitToning>().balance.value, 3);
            Assert.Equal(0.935f, Component<ColorAdjustments>().colorFilter.value.b, 3);

            // Cycle wraps through the enum's order: three presses from the default land on Noir,
            // and two on ColdSteel in the save test.
            Cycle(3, "Filter & LUT", "Filter");
            Assert.Equal(FilterChoice.Noir, (FilterChoice)Element<EnumElement>("Filter & LUT", "Filter").Value);
            Assert.Equal(-50f, Component<ColorAdjustments>().saturation.value, 3);
            Assert.Equal(19.5f, Component<SplitToning>().balance.value, 3);

            // The overrides follow the intensity: after 13 presses down, the same Noir look gives
            // saturation 15 instead of -50.
            Step(-13, "Filter & LUT", "Filter Intensity");
            Assert.Equal(15f, Component<ColorAdjustments>().saturation.value, 3);
            Assert.Equal(0.5f, Component<SplitToning>().shadows.value.r, 3);
        }

        [Fact]
        public void EffectsPage_ActiveOnlyAboveZero()
        {
            Toggle("Enable Color Grading");
            // At their saved values all four effects stay inactive even with the volume on.
            Assert.False(Component<Tonemapping>().IsActive());
            Assert.False(Component<Bloom>().IsActive());
            Assert.False(Component<Vignette>().IsActive());
            Assert.False(Component<FilmGrain>().IsActive());

            // Tonemapping starts off; one press gives Neutral, a second ACES, and the third press
            // below leaves the component inactive again.
            Cycle(1, "Effects", "Tonemapping");
            Assert.Equal(TonemappingMode.Neutral, Component<Tonemapping>().mode.value);
            Cycle(1, "Effects", "Tonemapping");
            Assert.Equal(TonemappingMode.ACES, Component<Tonemapping>().mode.value);
            Step(1, "Effects", "Bloom");
            // Bloom Threshold starts at its saved 0.5 and one press gives 0.55; the other three
            // start at 0 and reach 0.05.
            Step(1, "Effects", "Bloom Threshold");
            Step(1, "Effects", "Vignette");
            Step(1, "Effects", "Film Grain");
            Assert.Equal(0.05f, Component<Bloom>().intensity.value, 3);
            Assert.Equal(0.55f, Component<Bloom>().threshold.value, 3);
            Assert.Equal(0.05f, Component<Vignette>().intensity.value, 3);
            Assert.Equal(0.05f, Component<FilmGrain>().intensity.value, 3);

            // Stepping Bloom back to 0 makes it inactive again.
            Step(-1, "Effects", "Bloom");
            Cycle(1, "Effects", "Tonemapping");
            Assert.False(Component<Bloom>().IsActive());
            Assert.False(Component<Tonemapping>().IsActive());
        }

        [Fact]
        public void Presets_ApplyTheirLookAndResetBypasses()
        {
            // A preset turns grading on by itself, sets the menu sliders and enums, and picks a
            // LUT, as the 1024-wide strip shows.
            Press("Presets", "Action");
            Assert.True(Volume.enabled);
            Assert.Equal(-0.7f, Element<FloatElement>("Color", "Exposure").Value, 3);
            Assert.Equal(TonemapChoice.ACES, (TonemapChoice)Element<EnumElement>("Effects", "Tonemapping").Value);
            Assert.Equal(0.3f, Component<Vignette>().intensity.value, 3);
            Assert.Equal(1024, Lut.width);

            // Reset turns the switch off and zeroes the sliders; after switching back on,
            // ColorLookup stays inactive, so Lut is null.
            Press("Presets", "Reset / Bypass");
            Assert.False(Volume.enabled);
            Assert.False(Element<BoolElement>("Enable Color Grading").Value);
            Assert.Equal(0f, Element<FloatElement>("Color", "Exposure").Value);
            Toggle("Enable Color Grading");
            Assert.Null(Lut);
        }

        [Fact]
        public void CubeLut_IsResampledToA1024x32Strip()
        {
            // Each row gives (g, b, r), so a mix-up of the channels or the layout shows.
            WriteCube("rotate.cube", (r, g, b) => g + " " + b + " " + r);
            Toggle("Enable Color Grading");
            // The cube is written after load, so it joins the Choose LUT page only after a rescan.
            Rescan();
            Assert.Equal(new[] { "None (LUT off)", "Cinelabscreenshot.cube", "rotate.cube" }, Names("Filter & LUT", "Choose LUT"));
            Pick("rotate.cube");
            // Two presses down from the saved strength 1 give contribution 0.9.
            Step(-2, "Filter & LUT", "LUT Strength");

            // Pixel reads index g*1024 + b*32 + r: green picks the row, blue one of 32 blocks of
            // 32 texels and red the texel in it. A row for input (r,g,b) gives output (g,b,r), so
            // input red 31 gives blue 255, and red 16 is 16/31 ≈ 0.516 of the way, 131.6, which
            // rounds to 132.
            Assert.Equal((1024, 32), (Lut.width, Lut.height));
            Assert.Equal(0.9f, Component<ColorLookup>().contribution.value, 3);
            Assert.Equal(new Color32(0, 0, 0, 255), Pixel(Lut, 0, 0, 0));
            Assert.Equal(new Color32(0, 0, 255, 255), Pixel(Lut, 31, 0, 0));
            Assert.Equal(new Color32(0, 0, 132, 255), Pixel(Lut, 16, 0, 0));
            Assert.Equal(new Color32(255, 0, 0, 255), Pixel(Lut, 0, 31, 0));
            Assert.Equal(new Color32(255, 255, 255, 255), Pixel(Lut, 31, 31, 31));

            // Choosing the first entry turns ColorLookup off.
            Pick("None (LUT off)");
            Assert.Null(Lut);
        }

        [Fact]
        public void StripImage_LoadsLikeACube()
        {
            // A PNG strip is resampled to the same 1024x32 layout, so the same corners are checked
            // as for a cube.
            File.Copy(Data("identity-strip-4x2.png"), Path.Combine(LutDir, "strip.png"));
            Toggle("Enable Color Grading");
            Rescan();
            Pick("strip.png");
            Assert.Equal((1024, 32), (Lut.width, Lut.height));
            Assert.Equal(new Color32(0, 0, 0, 255), Pixel(Lut, 0, 0, 0));
            Assert.Equal(new Color32(255, 0, 0, 255), Pixel(Lut, 31, 0, 0));
            Assert.Equal(new Color32(0, 255, 0, 255), Pixel(Lut, 0, 31, 0));
            Assert.Equal(new Color32(0, 0, 255, 255), Pixel(Lut, 0, 0, 31));
        }

        [Fact]
        public void Rescan_RebuildsTheListDropsTheCacheAndReloadsTheSavedLut()
        {
            WriteCube("look.cube", (r, g, b) => r + " " + g + " " + b);
            Toggle("Enable Color Grading");
            Rescan();
            Pick("look.cube");
            // Kept to check later that the rescan let go of it.
            Texture2D before = Lut;

            // The rewrite inverts red, so red 255 at the origin after the rescan shows the file
            // was read again rather than taken from a cache.
            WriteCube("look.cube", (r, g, b) => (1 - r) + " " + g + " " + b);
            WriteCube("later.cube", (r, g, b) => r + " " + g + " " + b);
            Rescan();
            Assert.Contains("later.cube", Names("Filter & LUT", "Choose LUT"));
            // == rather than Assert.Null, since UnityEngine.Object's equality treats a destroyed
            // object as null.
            Assert.True(before == null);
            Assert.Equal(255, Pixel(Lut, 0, 0, 0).r);
        }

        [Fact]
        public void SaveSettings_ComeBackAtTheNextStart()
        {
            WriteCube("saved.cube", (r, g, b) => (1 - r) + " " + g + " " + b);
            Toggle("Enable Color Grading");
            Step(3, "Color", "Exposure");
            Cycle(2, "Filter & LUT", "Filter");
            Rescan();
            Pick("saved.cube");
            // Save Settings writes the preferences that Restart reads back in the same folder.
            Press("Save Settings");

            Restart();
            Assert.True(Element<BoolElement>("Enable Color Grading").Value);
            Assert.Equal(FilterChoice.ColdSteel, (FilterChoice)Element<EnumElement>("Filter & LUT", "Filter").Value);
            Assert.Equal(0.3f, Component<ColorAdjustments>().postExposure.value, 3);
            // The cube inverts red, so red 255 at the origin shows the saved LUT was loaded again
            // on restart.
            Assert.Equal(255, Pixel(Lut, 0, 0, 0).r);
        }

        [Fact]
        public void ApplicationQuit_SavesToo()
        {
            Step(1, "Color", "Exposure");
            // Without pressing Save Settings, quitting alone stores the slider, which comes back
            // as 0.1.
            Host.Quit();
            Restart();
            Assert.Equal(0.1f, Element<FloatElement>("Color", "Exposure").Value, 3);
        }
    }
}
