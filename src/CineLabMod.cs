/*
 * Lets the player color-grade the game through a hidden global URP Volume, driven by saved
 * preferences and a BoneMenu page. The preference entries are the shared state: menu callbacks and
 * presets write them, SyncMenu copies them back into the menu elements, and Apply reads them every
 * 0.05 s of unscaled time and pushes them into the volume's overrides. LUTs come from a user-data
 * folder as .cube text or PNG/JPG strip images. Each is resampled to the URP asset's grading LUT
 * size, rebuilt as a strip texture and cached by path. Initialization creates the preferences,
 * then the folder, then the menu; the first scene load creates the volume and restores the saved
 * LUT.
 */
using System;
using System.IO;
using BoneLib.BoneMenu;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

[assembly: MelonInfo(typeof(CineLab.CineLabMod), "CineLab", "1.0.0", "CineLab")]

namespace CineLab
{
    /// <summary>
    /// Holds no per-scene state apart from the volume objects, which EnsureVolume rebuilds whenever
    /// they have been destroyed.
    /// </summary>
    public sealed class CineLabMod : MelonMod
    {
        /// <summary>
        /// Static entries created once in OnInitializeMelon; the menu, presets, reset and Apply all
        /// read or write them, so nothing here may run before that call.
        /// </summary>
        internal static MelonPreferences_Category Category;
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<float> Exposure;
        internal static MelonPreferences_Entry<float> Temperature;
        internal static MelonPreferences_Entry<float> BlackBoost;
        internal static MelonPreferences_Entry<float> Contrast;
        internal static MelonPreferences_Entry<float> Saturation;
        internal static MelonPreferences_Entry<float> ShadowLift;
        internal static MelonPreferences_Entry<float> FilterIntensity;
        internal static MelonPreferences_Entry<int> Filter;      // FilterChoice, 0 = Original
        internal static MelonPreferences_Entry<int> Tonemap;     // TonemapChoice, 0 = game's own
        internal static MelonPreferences_Entry<string> LutFile;  // file name in CineLab/LUTs, "" = none
        internal static MelonPreferences_Entry<float> LutStrength;
        internal static MelonPreferences_Entry<float> BloomIntensity;
        internal static MelonPreferences_Entry<float> BloomThreshold;
        internal static MelonPreferences_Entry<float> VignetteIntensity;
        internal static MelonPreferences_Entry<float> GrainIntensity;

        /// <summary>
        /// Menu elements are kept so SyncMenu can show values that presets and reset write straight
        /// into the preferences.
        /// </summary>
        Page cineLabPage;
        Page lutPage;
        BoolElement eEnabled;
        FloatElement eExposure, eTemp, eBlack, eContrast, eSat, eShadow;
        FloatElement eFilterInt, eLutStrength;
        FloatElement eBloom, eBloomThr, eVig, eGrain;
        EnumElement eFilter, eTonemap;

        /// <summary>
        /// Volume and profile components are created together in EnsureVolume and only touched by
        /// Apply, which returns early while volume is null.
        /// </summary>
        GameObject volumeObj;
        Volume volume;
        VolumeProfile profile;
        ColorAdjustments colorAdj;
        WhiteBalance wb;
        LiftGammaGain lgg;
        SplitToning split;
        ColorLookup lookup;
        Tonemapping tonemap;
        Bloom bloom;
        Vignette vignette;
        FilmGrain grain;

        /// <summary>
        /// Texture Apply hands to ColorLookup; null switches the lookup component off. It is owned
        /// by lutCache, not by this field.
        /// </summary>
        Texture2D currentLut;
        string lutDir;
        /// <summary>
        /// One-shot flag: SelectLut sets it, and the next Apply that has a LUT logs its size once
        /// and clears it.
        /// </summary>
        bool logLutState = false;
        /// <summary>
        /// Keyed by full file path; textures are kept across scenes and destroyed only by
        /// RescanLuts.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<string, Texture2D> lutCache = new();
        /// <summary>
        /// Starts true so only the first OnSceneWasInitialized restores the saved LUT; later scene
        /// loads keep currentLut as it is.
        /// </summary>
        bool lutRestorePending = true;

        /// <summary>
        /// Neutral end points for Apply's blends: at filter intensity 0 the color filter is exactly
        /// white and both split-toning colors exactly grey.
        /// </summary>
        private static readonly Color White = Color.white;
        private static readonly Color Grey = Color.gray;

        // filter presets: id, color filter, shadow tint, highlight tint, contrast, saturation, split balance
        private static readonly FilterPreset[] Presets = new[]
        {
            new FilterPreset("Original",    White,                             Grey,                              Grey,                               0f,    0f,    0f),
            new FilterPreset("Cinematic",   new Color(1f, 0.96f, 0.9f),        new Color(0.35f, 0.45f, 0.6f),     new Color(0.7f, 0.55f, 0.4f),       10f,   -5f,   12f),
            new FilterPreset("Vintage",     new Color(1f, 0.92f, 0.78f),       new Color(0.45f, 0.38f, 0.3f),     new Color(0.75f, 0.62f, 0.45f),     0f,    -30f,  -10f),
            new FilterPreset("Cold Steel",  new Color(0.88f, 0.94f, 1f),       new Color(0.25f, 0.4f, 0.65f),     new Color(0.55f, 0.65f, 0.8f),      -10f,  -15f,  10f),
            new FilterPreset("Noir",        White,                             Grey,                              Grey,                               0f,    -100f, 30f),
            new FilterPreset("Golden Hour", new Color(1f, 0.88f, 0.7f),        new Color(0.45f, 0.35f, 0.35f),    new Color(0.95f, 0.65f, 0.3f),      20f,   10f,   5f),
        };

        /// <summary>
        /// End colors of the per-letter gradient labels on the Action and Enhanced preset buttons.
        /// </summary>
        private static readonly Color ActionBlue = new Color(0.25f, 0.45f, 1f);
        private static readonly Color ActionPurple = new Color(0.7f, 0.35f, 0.95f);
        private static readonly Color EnhancedGold = new Color(1f, 0.82f, 0.2f);
        private static readonly Color EnhancedBlack = Color.black;

        /// <summary>
        /// Entries must exist before BuildMenu reads their values, and SetupLutFolder must set
        /// lutDir before BuildMenu lists the LUT files.
        /// </summary>
        public override void OnInitializeMelon()
        {
            Category = MelonPreferences.CreateCategory("CineLab", "CineLab Color Grading");
            // The defaults given here only take effect when the preferences file has no saved
            // value for the entry.
            Enabled = Category.CreateEntry("Enabled", false, "Enable effect (starts disabled)");
            Exposure = Category.CreateEntry("ExposureEV", 0f, "Exposure in EV stops");
            Temperature = Category.CreateEntry("Temperature", 0f, "Cool (-1) to warm (+1)");
            BlackBoost = Category.CreateEntry("BlackBoost", 0f, "Lift dark values (0-1)");
            // Contrast and saturation are kept as multipliers around 1; Apply turns them into
            // URP's -100..100 scale, e.g. 1.1 becomes +10.
            Contrast = Category.CreateEntry("Contrast", 1.1f, "Contrast multiplier");
            Saturation = Category.CreateEntry("Saturation", 1.15f, "Saturation multiplier");
            ShadowLift = Category.CreateEntry("ShadowLift", 0f, "Additional shadow lift (0-0.3)");
            // Stored as an int index into Presets and clamped into range everywhere it is read.
            Filter = Category.CreateEntry("Filter", 1, "0 Original, 1 Cinematic, 2 Vintage, 3 Cold Steel, 4 Noir, 5 Golden Hour");
            FilterIntensity = Category.CreateEntry("FilterIntensity", 0.65f, "Filter mix (0-1)");
            // Holds only the file name; the full path is always rebuilt by combining it with
            // lutDir.
            LutFile = Category.CreateEntry("LutFile", "", "File name of the selected LUT in UserData/CineLab/LUTs (empty = none)");
            LutStrength = Category.CreateEntry("LutStrength", 1f, "LUT strength (0-1)");
            // Clamped to 0..2 on every read before being cast to TonemapChoice.
            Tonemap = Category.CreateEntry("Tonemapping", 0, "0 = leave the game's own, 1 = Neutral, 2 = ACES");
            BloomIntensity = Category.CreateEntry("BloomIntensity", 0f, "Bloom (0 = off, leaves the game's own bloom alone)");
            BloomThreshold = Category.CreateEntry("BloomThreshold", 0.5f, "Bloom brightness threshold");
            VignetteIntensity = Category.CreateEntry("VignetteIntensity", 0f, "Vignette (0 = off). Can be uncomfortable in VR.");
            GrainIntensity = Category.CreateEntry("FilmGrain", 0f, "Film grain (0 = off)");

            SetupLutFolder();
            BuildMenu();
        }

        /// <summary>
        /// Everything runs inside one try, so an exception logs an error and stops the remaining
        /// elements from being created.
        /// </summary>
        private void BuildMenu()
        {
            try
            {
                cineLabPage = Page.Root.CreatePage("CineLab", Color.white);
                // Callbacks write only the preference; the effect shows within 0.05 s, when
                // OnUpdate next calls Apply.
                eEnabled = cineLabPage.CreateBool("Enable Color Grading", Color.white, Enabled.Value,
                    v => Enabled.Value = v);

                // Button order maps to ApplyPreset cases 0 to 6, which are whole looks and
                // separate from the Presets filter table.
                Page presetsPage = cineLabPage.CreatePage("Presets", Color.yellow);
                presetsPage.CreateFunction("Cinematic", Color.white, () => ApplyPreset(0));
                presetsPage.CreateFunction("Vivid", Color.white, () => ApplyPreset(1));
                presetsPage.CreateFunction("Moody", Color.white, () => ApplyPreset(2));
                presetsPage.CreateFunction("Retro Film", Color.white, () => ApplyPreset(3));
                presetsPage.CreateFunction("Golden Hour", Color.white, () => ApplyPreset(4));
                // The label is rich-text markup built by GradientLabel; the second color argument
                // is the element's own color.
                presetsPage.CreateFunction(GradientLabel("Action", ActionBlue, ActionPurple), ActionPurple, () => ApplyPreset(5));
                presetsPage.CreateFunction(GradientLabel("Enhanced", EnhancedGold, EnhancedBlack), EnhancedGold, () => ApplyPreset(6));
                presetsPage.CreateFunction("Reset / Bypass", Color.red, ResetSettings);

                Page colorPage = cineLabPage.CreatePage("Color", Color.white);
                // Arguments after the color are the starting value, step, minimum and maximum; the
                // bounds cover only menu input, so Apply still clamps.
                eExposure = colorPage.CreateFloat("Exposure", Color.white, Exposure.Value, 0.1f, -3f, 3f,
                    v => Exposure.Value = v);
                eTemp = colorPage.CreateFloat("Warm / Cool", Color.white, Temperature.Value, 0.05f, -1f, 1f,
                    v => Temperature.Value = v);
                eBlack = colorPage.CreateFloat("Black Boost", Color.white, BlackBoost.Value, 0.05f, 0f, 1f,
                    v => BlackBoost.Value = v);
                eShadow = colorPage.CreateFloat("Shadow Lift", Color.white, ShadowLift.Value, 0.01f, 0f, 0.3f,
                    v => ShadowLift.Value = v);
                eContrast = colorPage.CreateFloat("Contrast", Color.white, Contrast.Value, 0.05f, 0.5f, 1.8f,
                    v => Contrast.Value = v);
                eSat = colorPage.CreateFloat("Saturation", Color.white, Saturation.Value, 0.05f, 0f, 2f,
                    v => Saturation.Value = v);

                Page filterPage = cineLabPage.CreatePage("Filter & LUT", Color.cyan);
                // The saved int is clamped into the Presets range and boxed as a FilterChoice for
                // the enum element; the callback casts it back to an int.
                eFilter = filterPage.CreateEnum("Filter", Color.cyan,
                    (Enum)Enum.ToObject(typeof(FilterChoice), Mathf.Clamp(Filter.Value, 0, Presets.Length - 1)),
                    v => Filter.Value = (int)(FilterChoice)v);
                eFilterInt = filterPage.CreateFloat("Filter Intensity", Color.cyan, FilterIntensity.Value, 0.05f, 0f, 1f,
                    v => FilterIntensity.Value = v);

                // Created before RebuildLutMenu runs, because that method returns without doing
                // anything while lutPage is null.
                lutPage = filterPage.CreatePage("Choose LUT", Color.cyan);
                eLutStrength = filterPage.CreateFloat("LUT Strength", Color.cyan, LutStrength.Value, 0.05f, 0f, 1f,
                    v => LutStrength.Value = v);
                // Rescan drops every cached texture and rebuilds the LUT list from disk.
                filterPage.CreateFunction("Rescan LUT Folder", Color.cyan, RescanLuts);
                RebuildLutMenu();

                Page effectsPage = cineLabPage.CreatePage("Effects", Color.magenta);
                // Clamped to 0..2 so a hand-edited preference cannot produce an out-of-range enum
                // value.
                eTonemap = effectsPage.CreateEnum("Tonemapping", Color.white,
                    (Enum)Enum.ToObject(typeof(TonemapChoice), Mathf.Clamp(Tonemap.Value, 0, 2)),
                    v => Tonemap.Value = (int)(TonemapChoice)v);
                eBloom = effectsPage.CreateFloat("Bloom", Color.white, BloomIntensity.Value, 0.05f, 0f, 2f,
                    v => BloomIntensity.Value = v);
                eBloomThr = effectsPage.CreateFloat("Bloom Threshold", Color.white, BloomThreshold.Value, 0.05f, 0.3f, 2f,
                    v => BloomThreshold.Value = v);
                eVig = effectsPage.CreateFloat("Vignette", Color.white, VignetteIntensity.Value, 0.05f, 0f, 0.6f,
                    v => VignetteIntensity.Value = v);
                eGrain = effectsPage.CreateFloat("Film Grain", Color.white, GrainIntensity.Value, 0.05f, 0f, 1f,
                    v => GrainIntensity.Value = v);

                // Writes every preference category to disk; OnApplicationQuit also saves, so this
                // only adds a save mid-session.
                cineLabPage.CreateFunction("Save Settings", Color.green, () =>
                {
                    MelonPreferences.Save();
                    MelonLogger.Msg("CineLab: settings saved.");
                });

                MelonLogger.Msg("CineLab BoneMenu page created.");
            }
            catch (Exception ex)
            {
                MelonLogger.Error("Could not create CineLab BoneMenu page: " + ex);
            }
        }

        /// <summary>Per-letter gradient label between two colors.</summary>
        private static string GradientLabel(string text, Color from, Color to)
        {
            // Each letter is wrapped in its own color tag, with t running from 0 at the first
            // letter to 1 at the last. For "Enhanced" t = i/7: the first letter gets gold, r 1→FF,
            // g 0.82·255=209.1→209→D1, b 51→33, giving <color=#FFD133>E</color>, and the last gets
            // 000000. A one-letter text uses t = 0, which avoids dividing by zero.
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < text.Length; i++)
            {
                float t = text.Length > 1 ? (float)i / (text.Length - 1) : 0f;
                Color c = Color.Lerp(from, to, t);
                sb.Append("<color=#").Append(((int)(c.r * 255)).ToString("X2"))
                  .Append(((int)(c.g * 255)).ToString("X2"))
                  .Append(((int)(c.b * 255)).ToString("X2")).Append('>')
                  .Append(text[i]).Append("</color>");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Pushes current preference values into the menu elements after a preset or reset changed
        /// them behind the menu's back.
        /// </summary>
        private void SyncMenu()
        {
            try
            {
                // The menu may never have been built, for example when BuildMenu failed before
                // eEnabled was created.
                if (eEnabled == null) return;
                eEnabled.Value = Enabled.Value;
                eExposure.Value = Exposure.Value;
                eTemp.Value = Temperature.Value;
                eBlack.Value = BlackBoost.Value;
                eShadow.Value = ShadowLift.Value;
                eContrast.Value = Contrast.Value;
                eSat.Value = Saturation.Value;
                // Uses the same clamping as BuildMenu so that both paths show the same filter for
                // an out-of-range saved value.
                eFilter.Value = (Enum)Enum.ToObject(typeof(FilterChoice), Mathf.Clamp(Filter.Value, 0, Presets.Length - 1));
                eFilterInt.Value = FilterIntensity.Value;
                eLutStrength.Value = LutStrength.Value;
                eTonemap.Value = (Enum)Enum.ToObject(typeof(TonemapChoice), Mathf.Clamp(Tonemap.Value, 0, 2));
                eBloom.Value = BloomIntensity.Value;
                eBloomThr.Value = BloomThreshold.Value;
                eVig.Value = VignetteIntensity.Value;
                eGrain.Value = GrainIntensity.Value;
            }
            catch (Exception ex) { MelonLogger.Warning("CineLab: menu sync failed: " + ex.Message); }
        }

        /// <summary>
        /// Saves on exit so slider changes persist even if Save Settings was never pressed.
        /// </summary>
        public override void OnApplicationQuit()
        {
            MelonPreferences.Save();
        }

        /// <summary>
        /// The pipeline type is logged only on the first scene; every scene load then makes sure
        /// the volume exists and cameras render post-processing.
        /// </summary>
        public override void OnSceneWasInitialized(int buildIndex, string sceneName)
        {
            if (!loggedPipeline)
            {
                loggedPipeline = true;
                var pipe = GraphicsSettings.currentRenderPipeline;
                MelonLogger.Msg("CineLab: render pipeline = "
                    + (pipe == null ? "NONE (Built-in)" : pipe.GetType().Name + " / " + pipe.name));
            }
            EnsureVolume();
            EnableCameraPostProcessing();
            // Cleared before the call, so a missing or failing LUT is not retried on later scene
            // loads.
            if (lutRestorePending) { lutRestorePending = false; RestoreSavedLut(); }
        }

        /// <summary>
        /// Both timers use unscaled time, so they keep running while Time.timeScale is 0. Both
        /// start at 0, so the very first update runs both branches.
        /// </summary>
        public override void OnUpdate()
        {
            float now = Time.unscaledTime;
            if (now >= nextCamCheck)
            {
                // Volume and camera checks run every 2 s, which also catches cameras spawned after
                // a scene loaded.
                nextCamCheck = now + 2f;
                EnsureVolume();
                EnableCameraPostProcessing();
            }
            if (now >= nextApply)
            {
                // The grade is reapplied about 20 times per second rather than every frame.
                nextApply = now + 0.05f;
                Apply();
            }
        }

        /// <summary>
        /// Unity's null check is also true for destroyed objects, so a destroyed volume object
        /// causes a full rebuild with a fresh profile.
        /// </summary>
        private void EnsureVolume()
        {
            if (volumeObj != null && volume != null)
                return;

            volumeObj = new GameObject("CineLab_Volume");
            // Kept across scene loads and hidden from the hierarchy; HideAndDontSave also keeps it
            // out of saved scenes.
            UnityEngine.Object.DontDestroyOnLoad(volumeObj);
            volumeObj.hideFlags = HideFlags.HideAndDontSave;

            volume = volumeObj.AddComponent<Volume>();
            volume.isGlobal = true;
            // A global volume at priority 1000 is blended on top of any lower-priority game
            // volumes.
            volume.priority = 1000f;
            volume.weight = 1f;

            profile = ScriptableObject.CreateInstance<VolumeProfile>();
            volume.sharedProfile = profile;

            // Add with true marks every parameter of the component as overridden; Apply later
            // switches whole components on or off through their active flag.
            colorAdj = profile.Add<ColorAdjustments>(true);
            wb = profile.Add<WhiteBalance>(true);
            lgg = profile.Add<LiftGammaGain>(true);
            split = profile.Add<SplitToning>(true);
            lookup = profile.Add<ColorLookup>(true);
            tonemap = profile.Add<Tonemapping>(true);
            bloom = profile.Add<Bloom>(true);
            vignette = profile.Add<Vignette>(true);
            grain = profile.Add<FilmGrain>(true);
        }

        /// <summary>
        /// URP cameras only run post-processing when renderPostProcessing is set, so without this
        /// the volume would have no visible effect.
        /// </summary>
        private void EnableCameraPostProcessing()
        {
            try
            {
                // Camera.allCameras lists only the enabled cameras, so disabled ones are picked up
                // by a later 2 s check once they are enabled.
                foreach (Camera cam in Camera.allCameras)
                {
                    UniversalAdditionalCameraData data = cam.GetUniversalAdditionalCameraData();
                    if (data != null && !data.renderPostProcessing)
                        data.renderPostProcessing = true;
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("CineLab: camera post-processing flag failed: " + ex.Message);
            }
        }

        // Global URP Volume overrides.
        private void Apply()
        {
            // Apply is called before the first scene creates the volume, so it does nothing until
            // then.
            if (volume == null) return;
            // Set before the early return, so switching the grade off disables the whole volume
            // while keeping its settings.
            volume.enabled = Enabled.Value;
            if (!Enabled.Value) return;

            // An out-of-range filter index falls back to the first or last entry of Presets.
            FilterPreset preset = Presets[Mathf.Clamp(Filter.Value, 0, Presets.Length - 1)];
            float fi = Mathf.Clamp01(FilterIntensity.Value);

            colorAdj.postExposure.Override(Exposure.Value);
            // User contrast and filter contrast add up. Example: Contrast 1.12 with Cinematic (10)
            // at intensity 0.65 gives 12 + 6.5 = 18.5, and the total is clamped to -100..100.
            colorAdj.contrast.Override(Mathf.Clamp((Contrast.Value - 1f) * 100f + preset.Contrast * fi, -100f, 100f));
            // With Saturation 1, Noir (-100) at full intensity reaches -100, which URP renders as
            // grayscale.
            colorAdj.saturation.Override(Mathf.Clamp((Saturation.Value - 1f) * 100f + preset.Saturation * fi, -100f, 100f));
            colorAdj.colorFilter.Override(Color.Lerp(White, preset.Tint, fi));

            // Maps -1..1 onto URP's -100..100 temperature scale, e.g. 0.25 becomes 25.
            wb.temperature.Override(Mathf.Clamp(Temperature.Value, -1f, 1f) * 100f);

            // Both inputs are scaled down and added into the lift offset in w. Example: BlackBoost
            // 0.08 and ShadowLift 0.02 give 0.012 + 0.006 = 0.018; the largest possible value is
            // 0.15 + 0.09 = 0.24.
            float lift = Mathf.Clamp01(BlackBoost.Value) * 0.15f + Mathf.Clamp(ShadowLift.Value, 0f, 0.3f) * 0.3f;
            // The xyz part stays at 1 so the lift is untinted and only the offset in w moves the
            // dark values.
            lgg.lift.Override(new Vector4(1f, 1f, 1f, lift));

            // Shadows and highlights move from grey toward the preset's tints as filter intensity
            // rises.
            split.shadows.Override(Color.Lerp(Grey, preset.Shadows, fi));
            split.highlights.Override(Color.Lerp(Grey, preset.Highlights, fi));
            split.balance.Override(preset.Balance * fi);

            // The lookup only runs while a texture is loaded; its strength is clamped to 0..1.
            if (currentLut != null)
            {
                lookup.active = true;
                lookup.texture.Override(currentLut);
                lookup.contribution.Override(Mathf.Clamp01(LutStrength.Value));
                if (logLutState)
                {
                    logLutState = false;
                    MelonLogger.Msg("CineLab: LUT texture " + currentLut.width + "x" + currentLut.height
                        + ", URP asset LUT size " + TargetLutSize() + ", ColorLookup active = " + lookup.IsActive());
                }
            }
            else
            {
                lookup.active = false;
            }

            // An inactive component adds nothing when URP blends volumes, so GameDefault leaves
            // tonemapping to the game's own volumes.
            TonemapChoice tmc = (TonemapChoice)Mathf.Clamp(Tonemap.Value, 0, 2);
            tonemap.active = tmc != TonemapChoice.GameDefault;
            if (tonemap.active)
                tonemap.mode.Override(tmc == TonemapChoice.ACES ? TonemappingMode.ACES : TonemappingMode.Neutral);

            // Bloom/vignette/grain only enable when intensity is above zero
            bloom.active = BloomIntensity.Value > 0.001f;
            if (bloom.active)
            {
                bloom.intensity.Override(BloomIntensity.Value);
                bloom.threshold.Override(BloomThreshold.Value);
                // Scatter is fixed; only intensity and threshold come from preferences.
                bloom.scatter.Override(0.7f);
            }

            vignette.active = VignetteIntensity.Value > 0.001f;
            if (vignette.active)
            {
                vignette.intensity.Override(VignetteIntensity.Value);
                // Smoothness is fixed; only intensity comes from preferences.
                vignette.smoothness.Override(0.4f);
            }

            grain.active = GrainIntensity.Value > 0.001f;
            if (grain.active)
            {
                // Grain type and response are fixed; only intensity comes from preferences.
                grain.type.Override(FilmGrainLookup.Medium1);
                grain.intensity.Override(GrainIntensity.Value);
                grain.response.Override(0.8f);
            }
        }

        /// <summary>Applies a preset as the new configuration.</summary>
        private void SetLook(float exp, float temp, float black, float contrast, float sat, float shadow,
                             FilterChoice filter, float filterInt, TonemapChoice tm,
                             float bloomI, float bloomThr, float grainI,
                             string lutFile = null, float lutStrength = 1f, float vignetteI = 0f)
        {
            // Always enables the grade. The optional parameters default to no LUT, full LUT
            // strength and no vignette, so presets that omit them clear those settings.
            Enabled.Value = true;
            Exposure.Value = exp; Temperature.Value = temp; BlackBoost.Value = black;
            Contrast.Value = contrast; Saturation.Value = sat; ShadowLift.Value = shadow;
            Filter.Value = (int)filter; FilterIntensity.Value = filterInt;
            Tonemap.Value = (int)tm; BloomIntensity.Value = bloomI; BloomThreshold.Value = bloomThr;
            VignetteIntensity.Value = vignetteI;
            GrainIntensity.Value = grainI;
            LutStrength.Value = lutStrength;
            // A null name turns the LUT off; a name that is not in the folder also turns it off
            // and logs a warning.
            SelectLutByName(lutFile);
            // Runs last so the menu shows the final values of every preference set above.
            SyncMenu();
        }

        private void ApplyPreset(int id)
        {
            // An id outside 0 to 6 matches no case and changes nothing, but the message below is
            // still logged.
            switch (id)
            {
                // Cinematic: soft teal/orange grade, ACES, bloom, subtle grain.
                case 0: SetLook( 0.0f, 0.08f, 0.08f, 1.12f, 1.18f, 0.02f, FilterChoice.Cinematic, 0.65f, TonemapChoice.ACES, 0.15f, 0.5f, 0.06f); break;
                // Vivid: no filter, higher saturation, Neutral tonemapping and light bloom.
                case 1: SetLook( 0.1f,  0f,   0f,   1.15f, 1.35f, 0f, FilterChoice.Original, 0f, TonemapChoice.Neutral, 0.1f, 0.5f, 0f); break;
                // Moody: darker, cooler and desaturated, with the Cold Steel filter, ACES and some
                // grain.
                case 2: SetLook(-0.3f, -0.1f, 0.05f, 1.2f, 0.85f, 0.02f, FilterChoice.ColdSteel, 0.5f, TonemapChoice.ACES, 0.2f, 0.5f, 0.1f); break;
                // Retro Film: warmer and lifted, with the Vintage filter, lower contrast and
                // heavier grain.
                case 3: SetLook( 0.1f, 0.15f, 0.15f, 0.95f, 0.9f, 0.04f, FilterChoice.Vintage, 0.7f, TonemapChoice.Neutral, 0.1f, 0.5f, 0.3f); break;
                // Golden Hour: warm orange grade with bloom.
                case 4: SetLook( 0.1f, 0.25f, 0.05f, 1.1f, 1.2f, 0.02f, FilterChoice.GoldenHour, 0.6f, TonemapChoice.ACES, 0.25f, 0.5f, 0.05f); break;
                // Action: blue/grey grade with the Action LUT, heavy bloom.
                case 5: SetLook(-0.7f, -0.3f, 0f, 1.25f, 1.15f, 0f, FilterChoice.ColdSteel, 0.05f, TonemapChoice.ACES, 0.8f, 0.3f, 0f, ActionLut, 1f, 0.3f); break;
                // Enhanced: punchy game-footage look with bloom + vignette.
                case 6: SetLook(-0.1f, 0.5f, 0f, 1.2f, 1.1f, 0f, FilterChoice.ColdSteel, 0.1f, TonemapChoice.ACES, 0.35f, 0.3f, 0f, null, 1f, 0.35f); break;
            }
            MelonLogger.Msg("CineLab: preset applied.");
        }

        /// <summary>
        /// File name looked up in the LUT folder by SelectLutByName when the Action preset is
        /// applied; if it is missing, the preset runs without a LUT.
        /// </summary>
        private const string ActionLut = "Cinelabscreenshot.cube";

        /// <summary>
        /// Switches the grade off and returns every setting to neutral. LutStrength is left as it
        /// was; Tonemap 0 leaves the game's own tonemapping.
        /// </summary>
        private void ResetSettings()
        {
            Enabled.Value = false;
            Exposure.Value = 0f; Temperature.Value = 0f; BlackBoost.Value = 0f;
            Contrast.Value = 1f; Saturation.Value = 1f; ShadowLift.Value = 0f;
            Filter.Value = 0; FilterIntensity.Value = 0f;
            Tonemap.Value = 0; BloomIntensity.Value = 0f; BloomThreshold.Value = 0.5f;
            VignetteIntensity.Value = 0f;
            GrainIntensity.Value = 0f;
            // SelectLut(null) also clears the saved LutFile, so the LUT stays off after a restart.
            SelectLut(null);
            SyncMenu();
        }

        // ---------------------------------------------------------------
        // LUTs
        // ------------------------------------------------------------------

        private void SetupLutFolder()
        {
            // lutDir stays null if building the path fails, and the LUT methods treat a null
            // lutDir as having no LUTs.
            try
            {
                lutDir = Path.Combine(MelonEnvironment.UserDataDirectory, "CineLab", "LUTs");
                // CreateDirectory does nothing if the folder already exists.
                Directory.CreateDirectory(lutDir);
                ExtractBundledLuts();
                string readme = Path.Combine(lutDir, "README.txt");
                // The readme is written only when it is missing, so edits to it are never
                // overwritten.
                if (!File.Exists(readme))
                    File.WriteAllText(readme,
                        "Drop LUT files (.cube, or strip images .png/.jpg) in this folder, then use\n" +
                        "CineLab > Rescan LUT Folder in BoneMenu, or restart the game.\n\n" +
                        "Image format: a horizontal strip of N tiles, each N x N pixels, so the image is\n" +
                        "N*N wide and N tall. Common sizes: 256x16, 1024x32, 4096x64.\n" +
                        "This is the same strip format Unity's URP Color Lookup uses.\n" +
                        ".cube files (3D, LUT_3D_SIZE 2-90) are converted automatically. 1D .cube files and square-grid images are not supported.\n");
                MelonLogger.Msg("CineLab LUT folder: " + lutDir);
            }
            catch (Exception ex) { MelonLogger.Error("CineLab: could not create LUT folder: " + ex.Message); }
        }

        // Copies any embedded CineLab/LUTs/* resources that don't exist in the LUT folder yet.
        private void ExtractBundledLuts()
        {
            try
            {
                // Embedded resources named with the LUT prefix are copied out once; files already
                // on disk are left as they are.
                var asm = typeof(CineLabMod).Assembly;
                var names = asm.GetManifestResourceNames();
                foreach (var res in names)
                {
                    const string prefix = "CineLab.LUTs.";
                    if (!res.StartsWith(prefix, StringComparison.Ordinal)) continue;
                    // The rest of the resource name becomes the file name, e.g.
                    // "CineLab.LUTs.look.cube" becomes "look.cube".
                    string fileName = res.Substring(prefix.Length);
                    string dest = Path.Combine(lutDir, fileName);
                    if (File.Exists(dest)) continue;
                    // An exception on one resource ends the loop, so the remaining resources are
                    // not copied on this start.
                    using (var stream = asm.GetManifestResourceStream(res))
                    using (var fs = File.Create(dest)) stream.CopyTo(fs);
                    MelonLogger.Msg("CineLab: installed bundled LUT " + fileName);
                }
            }
            catch (Exception ex) { MelonLogger.Warning("CineLab: could not install bundled LUTs: " + ex.Message); }
        }

        // Selects a LUT by file name (used by presets).
        private void SelectLutByName(string fileName)
        {
            // Without a name or a folder, any current LUT is cleared instead of being kept.
            if (string.IsNullOrEmpty(fileName) || lutDir == null) { SelectLut(null); return; }
            string path = Path.Combine(lutDir, fileName);
            if (File.Exists(path)) SelectLut(path);
            else { SelectLut(null); MelonLogger.Warning("CineLab: preset LUT not found: " + fileName); }
        }

        /// <summary>
        /// Returns an empty array when the folder is missing or cannot be read.
        /// </summary>
        private string[] ListLutFiles()
        {
            var list = new System.Collections.Generic.List<string>();
            try
            {
                if (lutDir != null && Directory.Exists(lutDir))
                {
                    list.AddRange(Directory.GetFiles(lutDir, "*.cube"));
                    list.AddRange(Directory.GetFiles(lutDir, "*.png"));
                    list.AddRange(Directory.GetFiles(lutDir, "*.jpg"));
                    list.AddRange(Directory.GetFiles(lutDir, "*.jpeg"));
                    // The four extension lists are merged and sorted case-insensitively, so the
                    // menu order does not depend on extension.
                    list.Sort(StringComparer.OrdinalIgnoreCase);
                }
            }
            catch (Exception ex) { MelonLogger.Warning("CineLab: could not list LUT folder: " + ex.Message); }
            return list.ToArray();
        }

        /// <summary>
        /// Clears the page and recreates it, so repeated rescans never add duplicate entries.
        /// </summary>
        private void RebuildLutMenu()
        {
            if (lutPage == null) return;
            try
            {
                lutPage.RemoveAll();
                // The entry that turns the LUT off is always first, ahead of the sorted files.
                lutPage.CreateFunction("None (LUT off)", Color.gray, () => SelectLut(null));
                string[] files = ListLutFiles();
                foreach (string path in files)
                {
                    string label = Path.GetFileName(path);
                    // Each lambda captures its own path, because a foreach variable is a new
                    // variable on each iteration.
                    lutPage.CreateFunction(label, Color.white, () => SelectLut(path));
                }
            }
            catch (Exception ex) { MelonLogger.Warning("CineLab: LUT menu rebuild failed: " + ex.Message); }
        }

        private void RescanLuts()
        {
            // currentLut is cleared before the cached textures are destroyed, so Apply never hands
            // a destroyed texture to the lookup.
            currentLut = null;
            foreach (var kv in lutCache) if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value);
            lutCache.Clear();
            RebuildLutMenu();
            // Reloads the saved LUT from disk, so an edited file takes effect without choosing it
            // again.
            RestoreSavedLut();
            MelonLogger.Msg("CineLab: rescanned LUT folder (" + ListLutFiles().Length + " file(s)).");
        }

        private void RestoreSavedLut()
        {
            // Resolves the stored file name against the current folder; an empty name means no LUT
            // was saved.
            string saved = LutFile.Value;
            if (string.IsNullOrEmpty(saved) || lutDir == null) return;
            string path = Path.Combine(lutDir, saved);
            if (File.Exists(path)) SelectLut(path);
            else MelonLogger.Warning("CineLab: saved LUT not found: " + saved);
        }

        /// <summary>
        /// On a load failure it returns early, keeping the previous LUT and the saved name.
        /// </summary>
        private void SelectLut(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                currentLut = null;
                // Stores the empty string so the next start restores no LUT.
                LutFile.Value = "";
                MelonLogger.Msg("CineLab: LUT off.");
                return;
            }
            Texture2D tex = GetLut(path);
            if (tex == null) return;
            currentLut = tex;
            logLutState = true;
            // Only the file name is saved; RestoreSavedLut rebuilds the full path later.
            LutFile.Value = Path.GetFileName(path);
            MelonLogger.Msg("CineLab: LUT selected: " + LutFile.Value);
        }

        /// <summary>Resolution the active URP asset evaluates its LUTs at (only valid against that size).</summary>
        private static int TargetLutSize()
        {
            // Returns the URP asset's color grading LUT size, or 32 when there is no URP asset or
            // reading it throws.
            try
            {
                UniversalRenderPipelineAsset urp = UniversalRenderPipeline.asset;
                if (urp != null)
                    return urp.colorGradingLutSize;
            }
            catch (Exception) { }
            return 32;
        }

        /// <summary>
        /// Loads, resamples and builds a texture, or returns the cached one; Unity's null check
        /// skips cached entries that have been destroyed.
        /// </summary>
        private Texture2D GetLut(string path)
        {
            Texture2D cached;
            if (lutCache.TryGetValue(path, out cached) && cached != null) return cached;
            try
            {
                string file = Path.GetFileName(path);
                int n;
                float[] data = path.EndsWith(".cube", StringComparison.OrdinalIgnoreCase)
                    ? LoadCube(path, out n)
                    : LoadStrip(path, out n);
                if (data == null) return null;

                // A LUT whose size differs from the target is resampled either up or down, e.g. a
                // 33-point cube becomes 32 when the asset uses 32.
                int target = TargetLutSize();
                if (n != target)
                {
                    data = Resample(data, n, target);
                    MelonLogger.Msg("CineLab: " + file + " resampled from size " + n + " to " + target + " (URP asset LUT size).");
                }

                Texture2D tex = BuildStrip(data, target);
                // Bilinear filtering with clamped edges keeps lookups between texels from wrapping
                // into neighboring tiles at the strip edges.
                tex.filterMode = FilterMode.Bilinear;
                tex.wrapMode = TextureWrapMode.Clamp;
                tex.anisoLevel = 0;
                tex.hideFlags = HideFlags.HideAndDontSave;
                // Kept across scene loads so the cache stays valid.
                UnityEngine.Object.DontDestroyOnLoad(tex);
                lutCache[path] = tex;
                return tex;
            }
            catch (Exception ex)
            {
                // Failures are not cached, so the next selection of the same file tries to load it
                // again.
                MelonLogger.Warning("CineLab: failed to load LUT " + Path.GetFileName(path) + ": " + ex.Message);
                return null;
            }
        }

        // data layout: [n*n*n*3] floats, index = (r + n*(g + n*b)) * 3
        private static int Idx(int n, int r, int g, int b) { return (r + n * (g + n * b)) * 3; }
        /// <summary>Trilinear resample between LUT grid sizes, preserving the exact [0,1]->[0,1] domain mapping.</summary>
        private static float[] Resample(float[] src, int n, int t)
        {
            // Needs n and t of at least 2, since both appear as (size - 1) divisors and lerp
            // partners.
            float[] dst = new float[t * t * t * 3];
            // Maps target grid steps onto source grid steps so the end points line up. Example: n
            // 33, t 32 gives scale 32/31; rx 31 gives sx 32.0, the last source point.
            float scale = (n - 1f) / (t - 1f);
            for (int bz = 0; bz < t; bz++)
            for (int gy = 0; gy < t; gy++)
            for (int rx = 0; rx < t; rx++)
            {
                float sx = rx * scale, sy = gy * scale, sz = bz * scale;
                // Capping at n-2 keeps x1 inside the grid; at the last point fx then becomes 1,
                // which reads exactly the last source value.
                int x0 = Mathf.Min((int)sx, n - 2), y0 = Mathf.Min((int)sy, n - 2), z0 = Mathf.Min((int)sz, n - 2);
                int x1 = x0 + 1, y1 = y0 + 1, z1 = z0 + 1;
                float fx = sx - x0, fy = sy - y0, fz = sz - z0;
                for (int c = 0; c < 3; c++)
                {
                    // Trilinear interpolation: four lerps along red, then two along green, then
                    // one along blue.
                    float c00 = Mathf.Lerp(src[Idx(n, x0, y0, z0) + c], src[Idx(n, x1, y0, z0) + c], fx);
                    float c10 = Mathf.Lerp(src[Idx(n, x0, y1, z0) + c], src[Idx(n, x1, y1, z0) + c], fx);
                    float c01 = Mathf.Lerp(src[Idx(n, x0, y0, z1) + c], src[Idx(n, x1, y0, z1) + c], fx);
                    float c11 = Mathf.Lerp(src[Idx(n, x0, y1, z1) + c], src[Idx(n, x1, y1, z1) + c], fx);
                    dst[Idx(t, rx, gy, bz) + c] = Mathf.Lerp(Mathf.Lerp(c00, c10, fy), Mathf.Lerp(c01, c11, fy), fz);
                }
            }
            return dst;
        }

        /// <summary>Builds an N*N x N texture in Unity's Color Lookup strip format from normalized RGB data.</summary>
        private static Texture2D BuildStrip(float[] data, int size)
        {
            // Each blue slice becomes one size×size tile placed left to right; green selects the
            // row and red the column inside the tile.
            int width = size * size;
            int height = size;
            byte[] raw = new byte[width * height * 4];
            for (int b = 0; b < size; b++)
            for (int g = 0; g < size; g++)
            for (int r = 0; r < size; r++)
            {
                int i = Idx(size, r, g, b);
                // Example for size 32: r 5, g 2, b 3 gives o = (2·1024 + 3·32 + 5)·4 = 8596.
                int o = ((g * width) + (b * size + r)) * 4;
                raw[o + 0] = ToByte(data[i + 0]);
                raw[o + 1] = ToByte(data[i + 1]);
                raw[o + 2] = ToByte(data[i + 2]);
                // Alpha is always opaque; only RGB carries the lookup.
                raw[o + 3] = 255;
            }
            // Linear color space and no mipmaps, so the bytes are read back as written and no mip
            // level blends the tiles together.
            Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false, true);
            tex.LoadRawTextureData(raw);
            // Uploads without mipmaps and keeps the pixel data readable on the CPU.
            tex.Apply(false, false);
            return tex;
        }

        /// <summary>PNG/JPG strip (width == height*height, e.g. 1024x32).</summary>
        private float[] LoadStrip(string path, out int n)
        {
            // n stays 0 whenever null is returned.
            n = 0;
            byte[] bytes = File.ReadAllBytes(path);
            // The 2×2 size is temporary; LoadImage replaces it with the decoded image's size.
            Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, false, true);
            try
            {
                if (!ImageConversion.LoadImage(tex, bytes, false))
                {
                    MelonLogger.Warning("CineLab: could not decode image: " + Path.GetFileName(path)); return null;
                }
                // Only horizontal strips are accepted: 1024x32 passes (32·32 = 1024), while
                // 512x512 or a height below 2 is rejected.
                if (tex.height < 2 || tex.width != tex.height * tex.height)
                {
                    MelonLogger.Warning("CineLab: " + Path.GetFileName(path) + " is " + tex.width + "x" + tex.height
                        + ", not a LUT strip (width must equal height x height, e.g. 1024x32). Skipped.");
                    return null;
                }
                n = tex.height;
                int w = tex.width;
                // GetPixels32 starts at the bottom row, the same order BuildStrip writes in, so a
                // strip keeps its orientation through loading and rebuilding.
                var pixels = tex.GetPixels32();
                float[] data = new float[n * n * n * 3];
                for (int gy = 0; gy < n; gy++)
                for (int bz = 0; bz < n; bz++)
                for (int rx = 0; rx < n; rx++)
                {
                    // Reads the pixel at row green, column blue·n + red, the inverse of
                    // BuildStrip's layout.
                    Color32 c = pixels[gy * w + (bz * n + rx)];
                    int i = Idx(n, rx, gy, bz);
                    data[i + 0] = c.r / 255f;
                    data[i + 1] = c.g / 255f;
                    data[i + 2] = c.b / 255f;
                }
                return data;
            }
            finally { UnityEngine.Object.Destroy(tex); }
        }

        /// <summary>
        /// Parsing with the invariant culture reads "0.5" correctly whatever the system locale; bad
        /// text throws, and GetLut catches it.
        /// </summary>
        private static float ParseF(string s)
        {
            return float.Parse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Clamps before scaling, e.g. 1.2 becomes 255, -0.1 becomes 0 and 0.2 becomes 51.
        /// </summary>
        private static byte ToByte(float v)
        {
            return (byte)Mathf.RoundToInt(Mathf.Clamp01(v) * 255f);
        }

        private float[] LoadCube(string path, out int n)
        {
            // Reads the file line by line. Blank lines and lines starting with '#' are skipped,
            // lines starting with a letter are keywords, and any other line is a data row.
            n = 0;
            string file = Path.GetFileName(path);
            int size = 0;
            float[] data = null;
            int idx = 0;
            bool warnedDomain = false;
            foreach (var raw in File.ReadLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // A null separator array splits on any whitespace, and empty entries are dropped.
                string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);

                if (char.IsLetter(line[0]))
                {
                    // Keywords other than the ones below, such as a title line, are ignored.
                    string kw = parts[0].ToUpperInvariant();
                    if (kw == "LUT_3D_SIZE")
                    {
                        int s;
                        // Sizes outside 2..90 stop the whole file; a valid size allocates the full
                        // n³ RGB array, e.g. 33 gives 35,937 rows.
                        if (parts.Length < 2 || !int.TryParse(parts[1], out s) || s < 2 || s > 90)
                        {
                            MelonLogger.Warning("CineLab: " + file + " has an unsupported LUT_3D_SIZE (need 2-90). Skipped."); return null;
                        }
                        size = s;
                        data = new float[size * size * size * 3];
                    }
                    else if (kw == "LUT_1D_SIZE")
                    {
                        MelonLogger.Warning("CineLab: " + file + " is a 1D LUT, which is not supported. Skipped."); return null;
                    }
                    else if (kw == "DOMAIN_MIN" || kw == "DOMAIN_MAX")
                    {
                        // Only the first component is checked, and at most one warning is logged
                        // per file; the domain values themselves are never applied.
                        if (parts.Length >= 4 && !warnedDomain)
                        {
                            float expected = kw == "DOMAIN_MIN" ? 0f : 1f;
                            float got = ParseF(parts[1]);
                            if (Mathf.Abs(got - expected) > 0.001f)
                            {
                                warnedDomain = true;
                                MelonLogger.Warning("CineLab: " + file + " has a non-standard DOMAIN; it is ignored, so colors may look off.");
                            }
                        }
                    }
                    continue;
                }

                // Data rows are only accepted once a size line has allocated the array.
                if (data == null)
                {
                    MelonLogger.Warning("CineLab: " + file + " has data before LUT_3D_SIZE. Skipped."); return null;
                }
                // Rows with fewer than three values are skipped without a warning.
                if (parts.Length < 3) continue;
                // Rows beyond n³ are ignored, because reading stops at the first extra row.
                if (idx >= size * size * size) break;
                data[idx * 3 + 0] = ParseF(parts[0]);
                data[idx * 3 + 1] = ParseF(parts[1]);
                data[idx * 3 + 2] = ParseF(parts[2]);
                idx++;
            }

            // The row count must be exactly n³, or the file is rejected.
            if (data == null || idx != size * size * size)
            {
                MelonLogger.Warning("CineLab: " + file + " is incomplete (expected " + (size * size * size) + " rows, found " + idx + "). Skipped.");
                return null;
            }
            n = size;
            return data;
        }
        /// <summary>
        /// Both timers start at 0, so the first OnUpdate runs the volume check and Apply at once.
        /// </summary>
        bool loggedPipeline = false;
        float nextApply = 0f;
        float nextCamCheck = 0f;

    }
}
