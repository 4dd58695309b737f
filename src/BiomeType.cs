/*
 * Names the biomes and groups per-biome visual values: exposure, contrast, saturation, lift, gamma
 * and gain grading, vignette, grain, chromatic aberration and fog.
 */
using UnityEngine;

public enum BiomeType
{
    Outskirts,
    Underpass,
    BackwaterTown,
    AridDesert,
    LowlandMarsh,
    Southshore
}

public struct BiomeVisualSettings
{
    public float exposure;
    public float contrast;
    public float saturation;
    public Color colorFilter;
    public Vector4 lift;
    public Vector4 gamma;
    public Vector4 gain;
    public float vignetteIntensity;
    public float grainIntensity;
    public float chromaticIntensity;
    public Color fogColor;
    public float fogDensity;
}
