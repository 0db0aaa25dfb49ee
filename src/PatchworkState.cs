using UnityEngine;

namespace BagOfHolding;

/// <summary>
/// Where a Patchwork stands and what it has in mind, as the host sends it ten times a second.
/// PatchworkNet writes and reads it field by field; each walker captures and mirrors it.
/// </summary>
internal struct PatchworkState
{
    public Vector3 Pos;
    public float Yaw;
    public float Heading;
    /// <summary>The walker's Mind, as a byte.</summary>
    public byte Mind;
    /// <summary>The prey's player index; 255 for nobody.</summary>
    public byte Prey;
    public float MindTime;
    public float StepTime;
    public float HoldMin;
    public float HoldMax;
    public float Stride;
    public float TurnRate;
    /// <summary>Seconds into a survey, or below zero when none runs.</summary>
    public float SurveyT;
    public bool WantsToStep;
    public bool StunShot;
    public bool Leaving;
    /// <summary>0 to 1 each; they travel in eight bits.</summary>
    public float Chest;
    public float Grin;
    public float Reach;
}
