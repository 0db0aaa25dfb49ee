// Stand-in for the game: scan nodes and the audio zones of a level (ScanNodeProperties,
// OccludeAudio, AudioReverbTrigger, AudioReverbPresets).
using GameNetcodeStuff;
using UnityEngine;

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public string subText;
    public int nodeType;
    public int minRange;
    public int maxRange;
    public bool requiresLineOfSight;
    public int creatureScanID = -1;
    public int scrapValue;
}

public class OccludeAudio : MonoBehaviour
{
    public bool useReverb;
    public bool overridingLowPass;
    public float lowPassOverride = 20000f;
}

public class AudioReverbTrigger : MonoBehaviour
{
    public bool elevatorTriggerForProps;

    public void ChangeAudioReverbForPlayer(PlayerControllerB pScript)
    {
    }
}

public class AudioReverbPresets : MonoBehaviour
{
    public AudioReverbTrigger[] audioPresets = new AudioReverbTrigger[0];
}
