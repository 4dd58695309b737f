// Stand-in for Unity's audio mixer (UnityEngine.Audio): a group is an asset that sources route to.
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
