// Stand-in for UnityEngine.Audio.AudioMixerGroup: a named mixer channel a source sends its sound to.
namespace UnityEngine.Audio;

public class AudioMixerGroup : Object
{
}
