/*
 * Keeps the crosshair look in shared static fields, loading and saving them through
 * EconomyManager's profile while the damage-number toggle lives separately in PlayerPrefs. Load
 * and Save each load the profile first if none is present and do nothing if it is still missing.
 * Cycling presets replaces only the RGB of both colors, keeps each color's alpha, and saves at
 * once.
 */
using UnityEngine;

public static class CrosshairSettings
{
    public struct ColorPreset
    {
        public string name;
        public Color color;
    }

    public static readonly ColorPreset[] Presets = new ColorPreset[]
    {
        new ColorPreset { name = "WHITE", color = new Color(1f, 1f, 1f) },
        new ColorPreset { name = "YELLOW (TACTICAL)", color = new Color(0.98f, 0.82f, 0.25f) },
        new ColorPreset { name = "RED", color = new Color(0.95f, 0.25f, 0.25f) },
        new ColorPreset { name = "BLUE", color = new Color(0.2f, 0.6f, 1f) },
        new ColorPreset { name = "GREEN", color = new Color(0.3f, 0.98f, 0.4f) }
    };

    /// <summary>
    /// Load recomputes this from DotColor, so the starting value only holds until then.
    /// </summary>
    public static int CurrentColorIndex = 1; // Default to Yellow Tactical
    public static bool ShowRing = true;
    public static Color DotColor = new Color(0.98f, 0.82f, 0.25f, 0.95f);
    public static Color RingColor = new Color(0.98f, 0.82f, 0.25f, 0.42f);
    public static bool ShowDamageNumbers = false;

    public static void Load()
    {
        if (EconomyManager.Profile == null)
        {
            EconomyManager.LoadProfile();
        }

        if (EconomyManager.Profile != null)
        {
            ShowRing = EconomyManager.Profile.crosshairShowRing;
            ShowDamageNumbers = PlayerPrefs.GetInt("Crosshair_ShowDamageNumbers", 0) == 1;
            DotColor = EconomyManager.Profile.crosshairDotColor;
            RingColor = EconomyManager.Profile.crosshairRingColor;

            // A fully transparent black color is read as never set and replaced by the default, so
            // (0,0,0,0) becomes the yellow dot.
            if (DotColor.a <= 0.001f && DotColor.r == 0f && DotColor.g == 0f && DotColor.b == 0f)
            {
                DotColor = new Color(0.98f, 0.82f, 0.25f, 0.95f);
            }

            if (RingColor.a <= 0.001f && RingColor.r == 0f && RingColor.g == 0f && RingColor.b == 0f)
            {
                RingColor = new Color(0.98f, 0.82f, 0.25f, 0.42f);
            }

            // The index is matched from the loaded color, so a custom color still lets cycling
            // start from its nearest preset.
            CurrentColorIndex = GetClosestPresetIndex(DotColor);
        }
    }

    public static void Save()
    {
        if (EconomyManager.Profile == null)
        {
            EconomyManager.LoadProfile();
        }

        if (EconomyManager.Profile != null)
        {
            EconomyManager.Profile.crosshairShowRing = ShowRing;
            EconomyManager.Profile.crosshairDotColor = DotColor;
            EconomyManager.Profile.crosshairRingColor = RingColor;
            PlayerPrefs.SetInt("Crosshair_ShowDamageNumbers", ShowDamageNumbers ? 1 : 0);
            PlayerPrefs.Save();

            EconomyManager.SaveProfile();
        }
    }

    public static void CycleNext()
    {
        CurrentColorIndex = (CurrentColorIndex + 1) % Presets.Length;
        ApplyPreset(CurrentColorIndex);
    }

    public static void CyclePrev()
    {
        // Adding Presets.Length before the modulo keeps the index non-negative: from 0 with five
        // presets, (0 - 1 + 5) % 5 = 4.
        CurrentColorIndex = (CurrentColorIndex - 1 + Presets.Length) % Presets.Length;
        ApplyPreset(CurrentColorIndex);
    }

    private static void ApplyPreset(int index)
    {
        Color selected = Presets[index].color;
        // Alpha comes from the current color, so user transparency survives a preset change.
        DotColor = new Color(selected.r, selected.g, selected.b, DotColor.a);
        RingColor = new Color(selected.r, selected.g, selected.b, RingColor.a);
        Save();
    }

    private static int GetClosestPresetIndex(Color col)
    {
        int bestIdx = 1;
        float minDist = float.MaxValue;

        for (int i = 0; i < Presets.Length; i++)
        {
            // The distance sums RGB differences and ignores alpha. For example, (0.9, 0.8, 0.3) is
            // 0.08 + 0.02 + 0.05 = 0.15 from yellow, and 1.0 from white.
            float dist = Mathf.Abs(Presets[i].color.r - col.r) +
                         Mathf.Abs(Presets[i].color.g - col.g) +
                         Mathf.Abs(Presets[i].color.b - col.b);

            // The comparison is strict, so a tie keeps the earlier preset.
            if (dist < minDist)
            {
                minDist = dist;
                bestIdx = i;
            }
        }
        return bestIdx;
    }
}
