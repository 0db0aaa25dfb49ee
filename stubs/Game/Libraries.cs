// Stand-in for the game's small libraries the plug-in names: Dissonance (a voice's player state),
// DunGen (the dungeon generator) and DigitalRuby.ThunderAndLightning (the storm's lightning). The
// plug-in imports the last two namespaces; one type each keeps them.
namespace Dissonance
{
    public class VoicePlayerState
    {
        public float Volume { get; set; } = 1f;
    }
}

namespace DunGen
{
    public class Tile : UnityEngine.MonoBehaviour
    {
    }
}

namespace DigitalRuby.ThunderAndLightning
{
    public class LightningBoltPrefabScript : UnityEngine.MonoBehaviour
    {
    }
}
