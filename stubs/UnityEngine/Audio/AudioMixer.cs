// Stand-in for the Unity engine: audio mixer groups, written from the game's calls. Nothing is mixed.
namespace UnityEngine.Audio
{
    public partial class AudioMixerGroup : Object { }
}
