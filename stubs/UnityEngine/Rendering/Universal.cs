// Stand-in for the Unity engine: the Universal Render Pipeline settings the game sets. Values are kept; nothing is drawn.
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.Universal
{
    public static class UniversalRenderPipeline
    {
        /// <summary>
        /// One asset made here and never null, unlike Unity, where this is the active pipeline
        /// asset, or null when URP is not in use.
        /// </summary>
        public static UniversalRenderPipelineAsset asset { get; } = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
    }

    public class UniversalRenderPipelineAsset : ScriptableObject
    {
        public float renderScale { get; set; } = 1f;
        public UpscalingFilterSelection upscalingFilter { get; set; }
    }

    public class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera) =>
            camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter intensity { get; } = new MinFloatParameter(0f, 0f);
        public BoolParameter highQualityFiltering { get; } = new BoolParameter(false);
    }

    public enum UpscalingFilterSelection
    {
        Auto = 0,
        Linear = 1,
        Point = 2,
        FSR = 3
    }

    public enum AntialiasingMode
    {
        None = 0,
        FastApproximateAntialiasing = 1,
        SubpixelMorphologicalAntiAliasing = 2
    }

    public enum AntialiasingQuality
    {
        Low = 0,
        Medium = 1,
        High = 2
    }
}
