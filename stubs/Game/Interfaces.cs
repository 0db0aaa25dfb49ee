// Stand-in for the game: what a weapon can hit, what the zap gun can shock, and causes of death
// (IHittable, IShockableWithGun, CauseOfDeath).
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

public interface IHittable
{
    bool Hit(int force, Vector3 hitDirection, PlayerControllerB playerWhoHit = null, bool playHitSFX = false, int hitID = -1);
}

public interface IShockableWithGun
{
    bool CanBeShocked();

    float GetDifficultyMultiplier();

    NetworkObject GetNetworkObject();

    Vector3 GetShockablePosition();

    Transform GetShockableTransform();

    void ShockWithGun(PlayerControllerB shockedByPlayer);

    void StopShockingWithGun();
}

public enum CauseOfDeath
{
    Unknown,
    Bludgeoning,
    Gravity,
    Strangulation,
    Mauling
}
