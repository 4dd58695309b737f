/*
 * Gives the scene a color-graded look by driving URP post-processing overrides from one of six
 * presets. Start resolves a Volume (the inspector one, else the first found in the scene, else a
 * new global one), then GetOrCreateEffects caches five effect components from its profile, adding
 * any that are missing, and finally ApplyPreset writes the chosen preset's values. ApplyPreset
 * relies on those cached references, so calling it from another script before Start has run leaves
 * the fields null and throws. Apart from those references, the only state kept is the current
 * preset.
 */
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

public class HorrorAtmosphereURP : MonoBehaviour
{
    /// <summary>
    /// Unity serializes the preset field by the enum's underlying int, so reordering or inserting
    /// values changes which preset existing scenes load.
    /// </summary>
    public enum HorrorPreset { SwampHorror, ColdNight, Nightmare, ScorchedEarth, SunnyBeach, AbandonedCastle }

    [Header("=== ССЫЛКИ ===")]
    [SerializeField] private Volume postProcessVolume;

    [Header("=== ПРЕСЕТЫ ===")]
    [SerializeField] private HorrorPreset preset = HorrorPreset.SwampHorror;

    // URP Post-processing эффекты
    private ColorAdjustments colorAdjustments;
    private Vignette vignette;
    private FilmGrain filmGrain;
    private ChromaticAberration chromaticAberration;
    private LiftGammaGain liftGammaGain;

    void Start()
    {
        if (postProcessVolume == null)
            postProcessVolume = FindFirstObjectByType<Volume>();

        if (postProcessVolume == null)
        {
            // This fallback only runs when the scene has no Volume at all.
            CreateVolume();
        }

        GetOrCreateEffects();
        ApplyPreset(preset);
    }

    void CreateVolume()
    {
        GameObject volumeObj = new GameObject("Horror Post Process Volume");
        postProcessVolume = volumeObj.AddComponent<Volume>();
        // Global so the grade applies wherever the camera is, without needing a collider.
        postProcessVolume.isGlobal = true;
        // The new profile is empty, which makes GetOrCreateEffects add all five effects.
        postProcessVolume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
    }

    void GetOrCreateEffects()
    {
        // Reading profile rather than sharedProfile gives this Volume its own profile instance, so
        // the overrides below do not alter a shared profile asset.
        VolumeProfile profile = postProcessVolume.profile;

        // TryGet reuses an effect already on the profile, keeping its settings until ApplyPreset
        // overrides them; Add with false creates it with every parameter's override flag off, so
        // parameters never overridden keep URP defaults.
        if (!profile.TryGet(out colorAdjustments))
            colorAdjustments = profile.Add<ColorAdjustments>(false);

        if (!profile.TryGet(out vignette))
            vignette = profile.Add<Vignette>(false);

        if (!profile.TryGet(out filmGrain))
            filmGrain = profile.Add<FilmGrain>(false);

        if (!profile.TryGet(out chromaticAberration))
            chromaticAberration = profile.Add<ChromaticAberration>(false);

        if (!profile.TryGet(out liftGammaGain))
            liftGammaGain = profile.Add<LiftGammaGain>(false);
    }

    public void ApplyPreset(HorrorPreset newPreset)
    {
        // Stored even if the value matches no case below, in which case no effect is changed.
        preset = newPreset;

        // Each case sets the same parameters on all five effects, so switching presets fully
        // replaces the previous look; the only exception is AbandonedCastle's vignette.
        switch (newPreset)
        {
            case HorrorPreset.SwampHorror:
                colorAdjustments.active = true;
                // postExposure is in EV stops: -0.4 scales brightness by 2^-0.4, about 0.76, while
                // SunnyBeach's 0.35 gives about 1.27.
                colorAdjustments.postExposure.Override(-0.4f);
                colorAdjustments.contrast.Override(20f);
                colorAdjustments.saturation.Override(-25f);
                // colorFilter multiplies each channel, so (0.85, 0.95, 0.9) cuts red by 15% and
                // blue by 10%, leaving a greenish cast.
                colorAdjustments.colorFilter.Override(new Color(0.85f, 0.95f, 0.9f));

                liftGammaGain.active = true;
                // Lift and gamma take RGB shifts in x, y, z and an overall offset in w; w stays 0
                // in every preset, so only the tint changes.
                liftGammaGain.lift.Override(new Vector4(0f, 0.05f, 0f, 0f));
                liftGammaGain.gamma.Override(new Vector4(-0.05f, 0f, 0.05f, 0f));

                vignette.active = true;
                vignette.intensity.Override(0.45f);
                vignette.smoothness.Override(0.4f);
                vignette.color.Override(new Color(0f, 0.1f, 0.05f));

                filmGrain.active = true;
                filmGrain.intensity.Override(0.35f);
                // FilmGrainLookup picks one of URP's built-in grain textures, so the presets
                // differ in grain size as well as intensity.
                filmGrain.type.Override(FilmGrainLookup.Medium3);

                chromaticAberration.active = true;
                chromaticAberration.intensity.Override(0.15f);
                break;

            case HorrorPreset.ColdNight:
                colorAdjustments.active = true;
                colorAdjustments.postExposure.Override(-0.6f);
                colorAdjustments.contrast.Override(25f);
                colorAdjustments.saturation.Override(-40f);
                colorAdjustments.colorFilter.Override(new Color(0.8f, 0.85f, 1f));

                liftGammaGain.active = true;
                liftGammaGain.lift.Override(new Vector4(-0.05f, -0.02f, 0.1f, 0f));
                liftGammaGain.gamma.Override(new Vector4(-0.05f, 0f, 0.08f, 0f));

                vignette.active = true;
                vignette.intensity.Override(0.5f);
                vignette.smoothness.Override(0.35f);
                vignette.color.Override(new Color(0f, 0.02f, 0.08f));

                filmGrain.active = true;
                filmGrain.intensity.Override(0.25f);
                filmGrain.type.Override(FilmGrainLookup.Thin1);

                chromaticAberration.active = true;
                chromaticAberration.intensity.Override(0.1f);
                break;

            case HorrorPreset.Nightmare:
                colorAdjustments.active = true;
                colorAdjustments.postExposure.Override(-0.8f);
                colorAdjustments.contrast.Override(35f);
                colorAdjustments.saturation.Override(-50f);
                colorAdjustments.colorFilter.Override(new Color(0.9f, 0.8f, 0.95f));

                liftGammaGain.active = true;
                liftGammaGain.lift.Override(new Vector4(0.05f, -0.05f, 0.05f, 0f));
                liftGammaGain.gamma.Override(new Vector4(0f, -0.05f, 0.05f, 0f));

                vignette.active = true;
                vignette.intensity.Override(0.6f);
                vignette.smoothness.Override(0.3f);
                vignette.color.Override(new Color(0.05f, 0f, 0.05f));

                filmGrain.active = true;
                filmGrain.intensity.Override(0.5f);
                filmGrain.type.Override(FilmGrainLookup.Large01);

                chromaticAberration.active = true;
                chromaticAberration.intensity.Override(0.25f);
                break;

            case HorrorPreset.ScorchedEarth:
                colorAdjustments.active = true;
                colorAdjustments.postExposure.Override(-0.15f);
                colorAdjustments.contrast.Override(25f);
                colorAdjustments.saturation.Override(-35f);
                colorAdjustments.colorFilter.Override(new Color(0.95f, 0.82f, 0.65f));

                liftGammaGain.active = true;
                liftGammaGain.lift.Override(new Vector4(0.04f, 0.01f, -0.03f, 0f));
                liftGammaGain.gamma.Override(new Vector4(0.03f, 0.01f, -0.02f, 0f));

                vignette.active = true;
                vignette.intensity.Override(0.45f);
                vignette.smoothness.Override(0.45f);
                vignette.color.Override(new Color(0.08f, 0.04f, 0.01f));

                filmGrain.active = true;
                filmGrain.intensity.Override(0.4f);
                filmGrain.type.Override(FilmGrainLookup.Medium4);

                chromaticAberration.active = true;
                chromaticAberration.intensity.Override(0.2f);
                break;

            case HorrorPreset.SunnyBeach:
                colorAdjustments.active = true;
                colorAdjustments.postExposure.Override(0.35f);
                colorAdjustments.contrast.Override(15f);
                colorAdjustments.saturation.Override(35f);
                colorAdjustments.colorFilter.Override(new Color(1f, 0.98f, 0.9f));

                liftGammaGain.active = true;
                liftGammaGain.lift.Override(new Vector4(-0.02f, 0f, 0.04f, 0f));
                liftGammaGain.gamma.Override(new Vector4(0.03f, 0.02f, -0.02f, 0f));

                vignette.active = true;
                vignette.intensity.Override(0.2f);
                vignette.smoothness.Override(0.6f);
                vignette.color.Override(new Color(0.3f, 0.15f, 0f));

                filmGrain.active = true;
                filmGrain.intensity.Override(0.05f);
                filmGrain.type.Override(FilmGrainLookup.Thin1);

                chromaticAberration.active = true;
                chromaticAberration.intensity.Override(0.05f);
                break;

            case HorrorPreset.AbandonedCastle:
                colorAdjustments.active = true;
                colorAdjustments.postExposure.Override(0.15f);
                colorAdjustments.contrast.Override(18f);
                colorAdjustments.saturation.Override(-35f);
                colorAdjustments.colorFilter.Override(new Color(0.95f, 0.95f, 0.85f));

                liftGammaGain.active = true;
                liftGammaGain.lift.Override(new Vector4(-0.06f, -0.04f, 0.08f, 0f));
                liftGammaGain.gamma.Override(new Vector4(0.04f, 0.04f, -0.02f, 0f));

                // Only the vignette is switched off here; its intensity, smoothness and color from
                // the previous preset stay stored but unused, since every other preset sets all
                // three when it reactivates the vignette.
                vignette.active = false;

                filmGrain.active = true;
                filmGrain.intensity.Override(0.35f);
                filmGrain.type.Override(FilmGrainLookup.Large01);

                chromaticAberration.active = true;
                chromaticAberration.intensity.Override(0.15f);
                break;
        }
    }
}
