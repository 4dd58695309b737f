// Stand-in for the Universal Render Pipeline package (UnityEngine.Rendering.Universal): the pipeline
// asset's quality settings, the per-camera data and the post-processing effects, as holders of the
// values set on them.
using System;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering.Universal
{
    public enum UpscalingFilterSelection { Auto = 0, Linear = 1, FSR = 3 }
    public enum AntialiasingMode { None = 0 }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        /// <summary>
        /// Any value is kept here, while URP's pipeline asset clamps renderScale to its allowed
        /// range of 0.1 to 2 when it is set.
        /// </summary>
        public float renderScale { get; set; } = 1f;
        public UpscalingFilterSelection upscalingFilter { get; set; } = UpscalingFilterSelection.Auto;
    }

    /// <summary>The pipeline's extra settings for one camera.</summary>
    [DisallowMultipleComponent]
    public class UniversalAdditionalCameraData : Behaviour
    {
        public bool renderPostProcessing { get; set; }
        public bool renderShadows { get; set; } = true;
        public LayerMask volumeLayerMask { get; set; } = 1;
        public AntialiasingMode antialiasing { get; set; }
    }

    public static class CameraExtensions
    {
        /// <summary>The camera's pipeline data, added to its object if missing (as URP does).</summary>
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            var data = camera.gameObject.GetComponent<UniversalAdditionalCameraData>();
            return data != null ? data : camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }

    public enum FilmGrainLookup { Thin1 = 0, Medium1 = 2, Medium3 = 4, Medium4 = 5, Large01 = 8 }

    [Serializable]
    public sealed class FilmGrainLookupParameter : VolumeParameter<FilmGrainLookup>
    {
        public FilmGrainLookupParameter(FilmGrainLookup value) : base(value) { }
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ColorParameter colorFilter = new ColorParameter(Color.white);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new ColorParameter(Color.black);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
        public ClampedFloatParameter smoothness = new ClampedFloatParameter(0.2f, 0.01f, 1f);
    }

    public sealed class FilmGrain : VolumeComponent
    {
        public FilmGrainLookupParameter type = new FilmGrainLookupParameter(FilmGrainLookup.Thin1);
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class LiftGammaGain : VolumeComponent
    {
        public Vector4Parameter lift = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gamma = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
        public Vector4Parameter gain = new Vector4Parameter(new Vector4(1f, 1f, 1f, 0f));
    }

    public sealed class LensDistortion : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, -1f, 1f);
        public ClampedFloatParameter scale = new ClampedFloatParameter(1f, 0.01f, 5f);
    }
}
