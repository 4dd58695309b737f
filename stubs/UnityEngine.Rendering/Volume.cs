// Stand-in for Unity's scriptable render pipeline core (UnityEngine.Rendering): the render pipeline
// setting, post-processing volumes, their profiles and the effect parameters. Nothing is rendered;
// a profile keeps the effects added to it and each parameter keeps its value.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>The render pipeline in use (set by the host; none by default).</summary>
        public static RenderPipelineAsset defaultRenderPipeline { get; set; }
        public static RenderPipelineAsset currentRenderPipeline => defaultRenderPipeline;
    }

    /// <summary>A post-processing volume: a profile applied everywhere (global) or inside its colliders.</summary>
    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
        /// <summary>The profile this volume uses (in the stand-in, the shared one).</summary>
        public VolumeProfile profile { get => sharedProfile; set => sharedProfile = value; }
    }

    /// <summary>A set of effects (volume components).</summary>
    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components) if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }
        public bool Has<T>() where T : VolumeComponent => TryGet<T>(out _);

        /// <summary>Adds an effect (the stand-in keeps no override state, so <paramref name="overrides"/> changes nothing).</summary>
        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (Has<T>()) throw new InvalidOperationException("Component already exists in the volume");
            var c = CreateInstance<T>();
            components.Add(c);
            return c;
        }
    }

    /// <summary>An effect in a profile: switched on by active, tuned by its parameters.</summary>
    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    [Serializable]
    public class VolumeParameter<T>
    {
        protected T m_Value;
        public VolumeParameter() { }
        public VolumeParameter(T value) { m_Value = value; }
        public virtual T value { get => m_Value; set => m_Value = value; }
        public void Override(T x) { value = x; }
    }

    [Serializable]
    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value) : base(value) { }
    }

    [Serializable]
    public class ClampedFloatParameter : FloatParameter
    {
        public float min, max;
        public ClampedFloatParameter(float value, float min, float max) : base(value) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Mathf.Clamp(value, min, max); }
    }

    [Serializable]
    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value) : base(value) { }
    }

    [Serializable]
    public class Vector4Parameter : VolumeParameter<Vector4>
    {
        public Vector4Parameter(Vector4 value) : base(value) { }
    }
}
