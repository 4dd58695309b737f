/*
 * Serializable pairing of a layer mask with impact clips, so hits on the matching layers can use
 * their own sounds.
 */
using System;
using UnityEngine;

[Serializable]
public class LayerImpactSound
{
    [Tooltip("Слой или несколько слоёв, при попадании в которые сработает этот звук")]
    public LayerMask layerMask;
    
    [Tooltip("Массив звуков попадания пули по данному слою (выбирается случайный)")]
    public AudioClip[] impactClips;
}
