using System.Collections;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BagOfHolding;

internal sealed partial class PocketDimension
{
    /// <summary>Whether the rooms hold power, for the music code elsewhere.</summary>
    internal static bool RoomsPowered => Instance != null && Instance.roomPowered;

    /// <summary>
    ///     Whether a room holds power right now. For a few seconds after the generator starts,
    ///     each room flickers on independently.
    /// </summary>
    private bool PowerLive(int cell)
    {
        if (!roomPowered) return false;
        var t = Time.time - powerOnAt;
        // Flicker only between 0.7 s and 3.5 s after start; powerOnAt of -99 makes a room fully
        // lit at once.
        if (t >= PowerFlicker) return true;
        if (t < PowerSpinUp) return false;
        // The threshold climbs from 0 at 0.7 s to MouthWidth at 3.5 s (at 2.1 s it is half of
        // MouthWidth), so lit moments grow commoner. The cell term gives each room its own noise
        // row.
        return Mathf.PerlinNoise(t * 9f, cell * 3.7f + 0.5f) <
               Mathf.InverseLerp(PowerSpinUp, PowerFlicker, t) * MouthWidth;
    }

    /// <summary>Starts every bag cold.</summary>
    private void ResetPower()
    {
        roomPowered = false;
        powerOnAt = -99;
        // Null forces UpdatePower to reread the save on the next host frame.
        powerLoadedFor = null;
    }

    /// <summary>The generator catches, here or on the host's side, with its start-up roar.</summary>
    private void PowerCameOn(bool live)
    {
        // Guards against a second roar when the host's relay reaches the guest who plugged in.
        if (roomPowered) return;
        roomPowered = true;
        // Power that is not live, such as power restored from a save, comes on fully with no
        // flicker, roar or log.
        powerOnAt = live ? Time.time : -99;
        if (!live) return;

        Plugin.Log.LogInfo("The bag's generator's been plugged in: the rooms have power.");
        foreach (var pair in banks)
            if (pair.Value.Root != null && occupied.Contains(pair.Key))
                PlayAt(pair.Value.Root.transform.position + Vector3.up * 0.3f,
                    GeneratorStartClip(), 0.8f, 1);
    }

    /// <summary>On the host: deal with the save, write it down, and tell the guests.</summary>
    private void SetPowered(bool on, bool live)
    {
        if (on) PowerCameOn(live);
        else { roomPowered = false; powerOnAt = -99; }

        if (!IsRoomHost) return;
        GeneratorSave.Set(on);
        // Bit 0 is on and bit 1 is live; plugged in live sends 3, loaded from a save sends 1, off
        // sends 0.
        RelayEvent(RoomMessage.PowerState, (on ? 1UL : 0UL) | (live ? 2UL : 0UL), ulong.MaxValue);
    }

    /// <summary>
    /// Carries no live bit, so a guest receiving it comes on without flicker or roar.
    /// </summary>
    private ulong PowerStatePayload => roomPowered ? 1UL : 0UL;

    /// <summary>On a guest: follow the host's word for it.</summary>
    private void ReceivePowerState(ulong payload)
    {
        var on = (payload & 1) != 0;
        var live = (payload & 2) != 0;
        if (on) PowerCameOn(live);
        else { roomPowered = false; powerOnAt = -99; }
    }

    /// <summary>
    ///     Host-only: follow the saved generator state whenever the save changes, and while the rooms
    ///     are dark keep a mini apparatus on the sleeping bag.
    /// </summary>
    private void UpdatePower()
    {
        var manager = network;
        if (manager == null || !manager.IsServer) return;
        var file = GeneratorSave.File;
        // A different save file means the stored power state must be reread; that state is applied
        // as not live.
        if (file != powerLoadedFor)
        {
            powerLoadedFor = file;
            var powered = GeneratorSave.Powered();
            if (powered != roomPowered) SetPowered(powered, false);
        }

        // Without power, a mini apparatus belongs in the rooms: one out of place is taken back,
        // and if there's none, one is spawned on the bed.
        if (roomPowered || !HostSpawnsLoot || MiniApparatusItem.Properties == null
            || Time.unscaledTime < nextApparatusCheck) return;
        // Checked at most every 2 s of unscaled time, so game time scaling doesn't affect it.
        nextApparatusCheck = Time.unscaledTime + 2f;
        var found = false;
        foreach (var apparatus in Object.FindObjectsOfType<MiniApparatusItem>())
        {
            if (apparatus == null || apparatus.Removing
                || apparatus.NetworkObject == null || !apparatus.NetworkObject.IsSpawned) continue;
            // Only one is kept: once one counts, any others are taken back.
            if (!found && ApparatusInPlace(apparatus))
            {
                // A spell out of place ends once it is back, so strikes start again from zero.
                apparatus.Strikes = 0;
                found = true;
                continue;
            }

            // Two strikes: one short sight of it out of place shouldn't send it back.
            // Packed up in a bag, it goes back at once.
            if (!found && !apparatus.InABag && ++apparatus.Strikes < 2)
            {
                found = true;
                continue;
            }

            // Reached by any extra apparatus once one is kept, by a second strike, or at once when
            // it is in a bag.
            HostTakeBackApparatus(apparatus);
        }

        // The first occupied room that has been built.
        var cell = -1;
        foreach (var candidate in occupied)
            if (rooms.TryGetValue(candidate, out var candidateRoom) && candidateRoom != null)
            {
                cell = candidate;
                break;
            }

        // Nothing is spawned until an occupied room has been built, nor while one is kept.
        if (cell < 0 || found) return;
        SpawnLoot(MiniApparatusItem.Properties, CellCenter(cell) + ApparatusOnBed, 0);
    }

    /// <summary>
    ///     Whether the mini apparatus is in a room, or held by someone who is; packed up in a bag
    ///     it isn't.
    /// </summary>
    private static bool ApparatusInPlace(MiniApparatusItem apparatus)
    {
        // Packed up in a bag, it's never "in place".
        if (apparatus.InABag) return false;
        var held = apparatus.isHeld && apparatus.playerHeldBy != null;
        var at = held ? apparatus.playerHeldBy.transform.position
            : apparatus.transform.position;
        // Lying in a pocket below the rooms doesn't count.
        if (!apparatus.isHeld && PocketAt(at) >= 0 && at.y < 1414f) return false;
        return CellAt(at) >= 0;
    }

    /// <summary>Takes a displaced mini apparatus back and despawns it.</summary>
    private void HostTakeBackApparatus(MiniApparatusItem apparatus)
    {
        // Set first so later scans skip it during the 0.3 s before it despawns.
        apparatus.Removing = true;
        Plugin.Log.LogInfo("The mini apparatus is out of place; putting it back on the sleeping bag.");

        // Relayed while still spawned, so guests can find it by its network id.
        RelayEvent(RoomMessage.ApparatusGone, apparatus.NetworkObjectId, ulong.MaxValue);
        MiniApparatusItem.TakeBack(apparatus);
        StartCoroutine(DespawnApparatusSoon(apparatus));
        // A touch of respite, so the grab has settled before we look again.
        nextApparatusCheck = Time.unscaledTime + 1f;
    }

    /// <summary>Despawns the apparatus just after the grab has landed, so everyone sees it go.</summary>
    private static IEnumerator DespawnApparatusSoon(MiniApparatusItem apparatus)
    {
        yield return new WaitForSeconds(0.3f);
        // It may already be gone after the wait.
        if (apparatus != null && apparatus.NetworkObject != null && apparatus.NetworkObject.IsSpawned)
            apparatus.NetworkObject.Despawn();
    }

    /// <summary>On a client: take back the apparatus with that network id.</summary>
    private void ApparatusTakenBack(ulong id)
    {
        var manager = network;
        if (manager == null || manager.SpawnManager == null) return;
        // An id that has already despawned is ignored.
        if (!manager.SpawnManager.SpawnedObjects.TryGetValue(id, out var spawn) || spawn == null) return;
        var apparatus = spawn.GetComponent<MiniApparatusItem>();
        if (apparatus != null) MiniApparatusItem.TakeBack(apparatus);
    }

    /// <summary>Where a restored mini apparatus goes: on the bed.</summary>
    private static Vector3 ApparatusOnBed => new(-0.25f, 0.15f, -2f);

    /// <summary>
    ///     Looks at the bag's batteries while the power's off: a held mini apparatus plugs into
    ///     them and brings the rooms' lights on.
    /// </summary>
    private bool GeneratorLook(PlayerControllerB player, Collider looked)
    {
        var slot = SlotOf(CurrentBag);
        // Only the carried bag's batteries count, and only while the rooms are dark.
        if (roomPowered || slot < 0 || !banks.TryGetValue(slot, out var bank)
            || !bank.Colliders.Contains(looked)) return false;

        lookingAtGenerator = true;
        player.cursorTip.text = player.currentlyHeldObjectServer is MiniApparatusItem
            ? $"Plug in Mini apparatus : [{InteractKey()}]" : "It needs a power source.";
        return true;
    }

    /// <summary>Using the interact key while looking at the batteries plugs the held mini apparatus in.</summary>
    private bool HandleGeneratorInteract(PlayerControllerB player)
    {
        if (!lookingAtGenerator) return false;
        // Still handled while busy, so the press isn't passed on to other interactions.
        if (roomPowered || !(player.currentlyHeldObjectServer is MiniApparatusItem)
            || player.isGrabbingObjectAnimation || GameAccess.ThrowingObject(player)
            || player.activatingItem || player.inSpecialInteractAnimation) return true;

        var slot = SlotOf(CurrentBag);
        // The held apparatus is used up before the power comes on.
        player.DespawnHeldObject();
        if (banks.TryGetValue(slot, out var bank) && bank.Root != null)
            Click(bank.Root.transform.position + Vector3.up * 0.4f);

        if (IsRoomHost) SetPowered(true, true);
        else
        {
            // The guest lights up at once; the host's relay then arrives and PowerCameOn ignores
            // it.
            PowerCameOn(true);
            SendToHost(RoomMessage.PowerPlug, 0);
        }

        return true;
    }

    /// <summary>A guest plugged the generator in: the host sets the save and tells everyone.</summary>
    private void HostPowerPlugged()
    {
        // Ignores a second plug-in from another guest.
        if (Enabled && !roomPowered) SetPowered(true, true);
    }

    /// <summary>
    ///     Once per round, while it stays dark: a little after arriving, a hint that the room
    ///     needs power.
    /// </summary>
    private void PowerHintOnArrival(PlayerControllerB player)
    {
        var start = StartOfRound.Instance;
        // Keyed on the StartOfRound instance, so the hint shows once per round.
        if (roomPowered || start == null || powerHintFor == start
            || player != WheelController.LocalPlayer) return;
        powerHintFor = start;
        StartCoroutine(PowerHintLater(player));
    }

    private IEnumerator PowerHintLater(PlayerControllerB player)
    {
        yield return new WaitForSeconds(PowerHintAfter);
        // Rechecked after the wait, since power or the visit may have changed.
        if (roomPowered || visit == null || player == null) yield break;
        ShowHomeMessage("This room needs power...", PowerColour,
            player.cursorTip != null ? player.cursorTip.font : null, 3f, 1.2f);
    }
}
