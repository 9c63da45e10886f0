// Stand-in for Unity's Universal Render Pipeline (UnityEngine.Rendering.Universal): the URP
// asset, camera data and the post-processing components that CineLab sets, as plain data.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.Universal
{
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        /// <summary>URP's default LUT size.</summary>
        public int colorGradingLutSize = 32;
    }

    public static class UniversalRenderPipeline
    {
        public static UniversalRenderPipelineAsset asset => GraphicsSettings.currentRenderPipeline as UniversalRenderPipelineAsset;
    }

    public sealed class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        /// <summary>
        /// URP limits contrast and saturation to -100..100 with clamped float parameters, but these
        /// plain parameters keep any value assigned to them.
        /// </summary>
        public VolumeParameter<float> postExposure = new(), contrast = new(), saturation = new();
        public VolumeParameter<Color> colorFilter = new();
    }

    public sealed class WhiteBalance : VolumeComponent
    {
        public VolumeParameter<float> temperature = new();
    }

    public sealed class LiftGammaGain : VolumeComponent
    {
        public VolumeParameter<Vector4> lift = new();
    }

    public sealed class SplitToning : VolumeComponent
    {
        public VolumeParameter<Color> shadows = new(), highlights = new();
        public VolumeParameter<float> balance = new();
    }

    public sealed class ColorLookup : VolumeComponent
    {
        public VolumeParameter<Texture2D> texture = new();
        public VolumeParameter<float> contribution = new();

        public override bool IsActive() => active && texture.value != null && contribution.value > 0f;
    }

    public enum TonemappingMode { None, Neutral, ACES }

    public sealed class Tonemapping : VolumeComponent
    {
        public VolumeParameter<TonemappingMode> mode = new();
    }

    public sealed class Bloom : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(), threshold = new(), scatter = new();
    }

    public sealed class Vignette : VolumeComponent
    {
        public VolumeParameter<float> intensity = new(), smoothness = new();
    }

    /// <summary>
    /// URP's FilmGrainLookup offers several thin, medium and large grain lookups plus a custom one,
    /// while this stub defines only Medium1.
    /// </summary>
    public enum FilmGrainLookup { Medium1 }

    public sealed class FilmGrain : VolumeComponent
    {
        public VolumeParameter<FilmGrainLookup> type = new();
        public VolumeParameter<float> intensity = new(), response = new();
    }
}
