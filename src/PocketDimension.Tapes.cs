using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.IO;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using GameNetcodeStuff;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    // Someone stabbed Patchwork Man: if he is carrying a player off close by, he lets go.
    internal void PatchworkStabbed(PlayerControllerB by)
    {
        // Applied here first, then passed on; the host relays it to everyone, a client goes
        // through the host.
        ThrowIfHeldNear(by.transform.position);
        ulong payload = by.playerClientId;
        if (IsRoomHost) RelayEvent(RoomMessage.PatchworkStab, payload, ulong.MaxValue);
        else SendToHost(RoomMessage.PatchworkStab, payload);
    }

    private void PatchworkStabHeard(ulong payload)
    {
        // Only the low byte of the client id is read, so an id is taken modulo 256.
        var by = PlayerAt((int)(payload & 0xFF));
        if (by != null) ThrowIfHeldNear(by.transform.position);
    }

    private void ThrowIfHeldNear(Vector3 from)
    {
        // `throwOff` is only set here and never cleared in this method, so further stabs during
        // the same carry do nothing more.
        if (!swallowing || throwOff || swallowedBy == null || swallowedBy.Dying) return;
        // The reach scales with size: at Bigness 1.5 a stab counts from up to 12 m away.
        if (Vector3.Distance(from, swallowedBy.transform.position) > 8f * swallowedBy.Bigness) return;
        throwOff = true;
    }

    // The nearest hit along `way` that isn't part of Patchwork Man himself (a sphere cast, or a
    // plain ray when the radius is zero).
    private static bool ThrowCast(PatchworkBody walk, Vector3 from, float radius, Vector3 way, float length, int mask, out RaycastHit nearest)
    {
        nearest = default;
        var hits = radius > 0f
            ? Physics.SphereCastAll(from, radius, way, length, mask, QueryTriggerInteraction.Ignore)
            : Physics.RaycastAll(from, way, length, mask, QueryTriggerInteraction.Ignore);
        bool found = false;
        foreach (var hit in hits)
        {
            if (hit.collider == null) continue;
            if (walk != null && hit.collider.transform.IsChildOf(walk.transform)) continue;   // his own body
            // Unity reports a sweep that starts already overlapping a collider with distance 0 and
            // point zero; counting those would stop every throw at its first step.
            if (hit.distance <= 0f && hit.point == Vector3.zero) continue;                     // the cast started inside it
            // The *CastAll queries return hits in no set order, so the nearest is picked by hand.
            if (!found || hit.distance < nearest.distance)
            {
                nearest = hit;
                found = true;
            }
        }
        return found;
    }

    // Patchwork Man lets go mid-carry: the player is flung the way he was facing, stops against
    // walls and ceilings, lands on the first floor below, then takes a bit of damage.
    private IEnumerator ThrownOff(PatchworkBody walk, PlayerControllerB player, Action release)
    {
        Plugin.Log.LogInfo("Stabbed Patchwork while it had hold: thrown off.");
        walk.Thrown(player);
        Vector3 way = walk.transform.forward;
        way.y = 0f;
        // Facing almost straight up or down leaves under 0.1 m of horizontal length, so the throw
        // goes away from him instead.
        if (way.sqrMagnitude < 0.01f) way = player.transform.position - walk.transform.position;
        way.y = 0f;
        // Still no horizontal length (player right on top of him): fall back to world forward.
        way = way.sqrMagnitude > 0.0001f ? way.normalized : Vector3.forward;
        // The horizontal speed grows with the square root of size: Bigness 4 throws twice as fast
        // as Bigness 1, plus 7 m/s upward either way.
        Vector3 velocity = way * ThrowSpeed * Mathf.Sqrt(walk.Bigness) + Vector3.up * ThrowLift;
        if (HUDManager.Instance != null) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
        int mask = HoldMask(walk);
        Vector3 pos = player.transform.position;
        Vector3 thrownFrom = pos;
        float flown = 0f;
        string stopped = "time";
        for (float t = 0f; t < ThrowFor && player != null && !player.isPlayerDead; t += Time.deltaTime)
        {
            flown = t;
            // Each step is capped at 0.05 s so one long frame can't carry the player through a
            // thin wall, while `t` still counts real time toward the 2 s limit.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            velocity.y -= ThrowGravity * dt;
            Vector3 step = velocity * dt;
            Vector3 flat = new Vector3(step.x, 0f, step.z);
            // The wall check runs 1 m up so the floor and low steps don't count as walls; the
            // extra 0.05 m keeps a small gap.
            if (flat.sqrMagnitude > 1e-8f && ThrowCast(walk, pos + Vector3.up * 1f, 0.35f, flat.normalized, flat.magnitude + 0.05f, mask, out var wall))
            {
                flat = flat.normalized * Mathf.Max(0f, wall.distance - 0.05f);
                // Hitting a wall keeps 15% of the sideways speed, so the player slides down it
                // rather than stopping dead.
                velocity.x *= 0.15f;
                velocity.z *= 0.15f;
                if (HUDManager.Instance != null) HUDManager.Instance.ShakeCamera(ScreenShakeType.Small);
                Plugin.Log.LogDebug($"Thrown into {wall.collider.name}.");
            }
            pos += flat;
            bool landed = false;
            // A ceiling only cancels the upward speed; the height doesn't change on the frame it
            // is hit.
            if (step.y > 0f && ThrowCast(walk, pos + Vector3.up * 1.5f, 0.3f, Vector3.up, step.y + 0.1f, mask, out _))
            {
                velocity.y = 0f;
            }
            else if (step.y < 0f && ThrowCast(walk, pos + Vector3.up * 0.3f, 0f, Vector3.down, -step.y + 0.3f, mask, out var ground))
            {
                pos.y = ground.point.y;
                landed = true;
                stopped = ground.collider.name;
            }
            else
            {
                pos.y += step.y;
            }
            player.transform.position = pos;
            // Cleared every frame so the game's own fall damage never adds to the flight; the only
            // damage is ThrowDamage once the player is down.
            player.fallValue = player.fallValueUncapped = 0f;
            if (landed) break;
            yield return null;
        }
        // Written again in case the loop ended on the time limit rather than a landing.
        if (player != null) player.transform.position = pos;
        Plugin.Log.LogInfo($"Thrown {Vector3.Distance(thrownFrom, pos):0.0} m in {flown:0.00} s (came down on {stopped}).");
        // Pushes the new position into physics before `release` runs, so whatever release does
        // sees where the player ended up.
        Physics.SyncTransforms();
        // Called however the flight ended, even if the player died or is gone.
        release();
        if (player != null && !player.isPlayerDead)
        {
            player.fallValue = player.fallValueUncapped = 0f;
            if (HUDManager.Instance != null) HUDManager.Instance.ShakeCamera(ScreenShakeType.Big);
            player.DamagePlayer(ThrowDamage, true, true, CauseOfDeath.Gravity, 0, false, default);
        }
    }

    // Whether Patchwork Man is carrying someone or stands within 25 m of the player; shows a
    // warning tip at most every 3 seconds while he is.
    private bool PatchworkNear(PlayerControllerB player)
    {
        // Being carried always counts as near, wherever the bodies are.
        bool near = swallowing;
        foreach (var body in PatchworkBody.All)
        {
            if (body != null && body.isActiveAndEnabled && !body.Dying && Vector3.Distance(body.transform.position, player.transform.position) < NoLeavingWithin)
                near = true;
        }
        // The tip is limited to once every 3 seconds; the result is returned regardless.
        if (near && Time.time - noLeavingTipAt > 3f && HUDManager.Instance != null)
        {
            noLeavingTipAt = Time.time;
            HUDManager.Instance.DisplayTip("There's something close...", "", true, false, "LC_Tip1");
        }
        return near;
    }

    // Which way Patchwork Man can hold the player out at arm's reach: the first of twelve
    // directions, straight ahead first, that is clear for the whole reach - otherwise the one
    // that needs the least backing off, provided there is room behind him to back into.
    private static (Vector3 Way, float Back) RoomToHold(PatchworkBody walk, PlayerControllerB player, float reach)
    {
        int mask = HoldMask(walk);
        Vector3 there = player.transform.position - walk.transform.position;
        there.y = 0f;
        // With the player within 0.1 m horizontally, his own facing is used instead.
        Vector3 hold = there.sqrMagnitude > 0.01f ? there.normalized : FlatWay(walk.transform.forward);
        Vector3 from = walk.ChestPoint;
        // Example: reach 1.5 at Bigness 2 needs 1.5 + 1.4 = 2.9 m clear.
        float wanted = reach + 0.7f * walk.Bigness;
        // The probe radius stays 0.35 m up to Bigness 1.67, then grows: Bigness 3 gives 0.63 m.
        float roomStep = 0.35f * Mathf.Max(1f, walk.Bigness * 0.6f);
        var fit = (Way: hold, Back: float.MaxValue);
        // Look forward first and only go further round if the way ahead is blocked.
        foreach (float turn in new[] { 0f, 30f, -30f, 60f, -60f, HomeArrivalYaw, -90f, 120f, -120f, 150f, -150f, 180f })
        {
            Vector3 way = Quaternion.Euler(0f, turn, 0f) * hold;
            float far = ThrowCast(walk, from, roomStep, way, wanted, mask, out var hit) ? hit.distance : wanted;
            // The first fully clear direction wins at once, even if a later one is also clear.
            if (far >= wanted) return (way, 0f);
            float fits = wanted - far;
            // Only a strictly smaller backing off replaces the best so far, so ties keep the
            // earlier direction.
            if (fits >= fit.Back) continue;
            // Backing off by `fits` must be clear behind him, and there must be room to stand there.
            float clearance = 0.45f * walk.Bigness;
            if (ThrowCast(walk, from, roomStep, -way, fits + clearance, mask, out _)) continue;
            Vector3 atAlong = walk.transform.position - way * fits;
            // A capsule from 0.5 to 2.6 times his size at the backed-off spot must be empty for
            // him to stand there.
            if (Physics.CheckCapsule(atAlong + Vector3.up * (0.5f * walk.Bigness), atAlong + Vector3.up * (2.6f * walk.Bigness), clearance, mask, QueryTriggerInteraction.Ignore)) continue;
            fit = (way, fits);
        }
        if (fit.Back < float.MaxValue) return fit;
        // No direction has room behind it: just aim it along where he's facing.
        return (FlatWay(walk.transform.forward), 0f);
    }

    private static CanvasGroup StrangleDark()
    {
        var dark = BlackCard("BagStrangleDark", out var card);
        card.AddComponent<StrangleDarkness>().Group = dark;
        return dark;
    }

    // What a walk carrying the player is blocked by: the body's own wall mask, or the room
    // layer when it has none.
    private static int HoldMask(PatchworkBody walk)
    {
        // A WallMask of 0 means the body has none of its own.
        if (walk == null || walk.WallMask == 0) return 1 << RoomLayer;
        return walk.WallMask;
    }

    private static Vector3 FlatWay(Vector3 v)
    {
        v.y = 0f;
        // A vertical vector has no horizontal way, so world forward is used.
        return v.sqrMagnitude > 0.0001f ? v.normalized : Vector3.forward;
    }

    // Whether this kind's recording has been found.
    internal bool TapeFound(int kind) => kind >= 0 && kind < TapeKinds && tapeFound[kind];

    /// <summary>
    /// Unique per pair while kind stays in 0-8: cell 2, kind 4 gives 22.
    /// </summary>
    private static int TapeKey(int cell, int kind) => cell * TapeKinds + kind;

    private void BuildTape(GameObject secret, int cell, float inner, int layer)
    {
        var mesh = RecorderMesh();
        if (mesh == null) return;
        var where = Group(secret, "TapeRecorder", new Vector3(inner + SmallChairWidth, 0f, -2.05f + RecorderFoot(mesh)), 0f, layer);
        BuildRecorder(where, cell, SecretTape, layer);
    }

    private void BuildChairTape(GameObject chair, int cell, float postOuter, int layer)
    {
        var mesh = RecorderMesh();
        if (mesh == null) return;
        var where = Group(chair, "TapeRecorder", new Vector3(-postOuter - RecorderFoot(mesh), 0f, 0.03f), -90f, layer);
        BuildRecorder(where, cell, ChairTape, layer);
    }

    private void BuildClosetTape(GameObject chair, int cell, int layer)
    {
        if (RecorderMesh() == null) return;
        var where = Group(chair, "TapeRecorder", new Vector3(0f, 0.4725f, 0.03f), 200f, layer);
        BuildRecorder(where, cell, ClosetTape, layer, flat: true);
    }

    // On the pool lounger, with a glowstick lying beside it.
    private void BuildPoolTape(GameObject lounger, int cell, int layer)
    {
        if (RecorderMesh() == null) return;
        // Only fills the slot when no recording is assigned, so the pool recorder always has
        // something to play.
        tapeClips[PoolTape] ??= MakeTapeStatic();
        var where = Group(lounger, "TapeRecorder", new Vector3(0.02f, 0.39f, 0.28f), 12f, layer);
        BuildRecorder(where, cell, PoolTape, layer, flat: true);
        var glowstick = Group(lounger, "Glowstick", new Vector3(-0.1f, 0.39f, 0.62f), 35f, layer);
        glowstick.transform.localScale = Vector3.one * 1.43f;
        Glowstick(glowstick, layer);
    }

    private void BuildHomeTape(GameObject wardrobe, int cell, float front, int layer)
    {
        var mesh = RecorderMesh();
        if (mesh == null) return;
        // The foot is divided by 1.43 to undo the room's 1.43 scale, so the gap matches the
        // recorder brought back to real size.
        var where = Group(wardrobe, "TapeRecorder", new Vector3(0.12f, 0f, front + 0.02f + RecorderFoot(mesh) / 1.43f), 7f, layer);
        where.transform.localScale = Vector3.one / 1.43f;   // back to its real scale - the room group it's in is scaled up 1.43
        BuildRecorder(where, cell, HomeTape, layer);
    }

    // Leaning against the tunnel's sloped face, moved out along the slope by its leaning height.
    private void BuildTunnelTape(GameObject tunnel, int cell, float x, float face, float slope, float yaw, int layer)
    {
        var mesh = RecorderMesh();
        if (mesh == null) return;
        // 16 degrees in radians, the same lean BuildRecorder gives the recorder.
        const float slant = 0.27925268f;
        float rest = mesh.bounds.size.y * Mathf.Cos(slant);   // the leaning recorder's height
        // The foot is subtracted because it lies the other way from the slope's outward lean.
        var where = Group(tunnel, "TapeRecorder", new Vector3(x, 0f, face + slope * rest - RecorderFoot(mesh)), 180f + yaw, layer);
        BuildRecorder(where, cell, TunnelTape, layer);
    }

    private void BuildPocketFloorTape(GameObject pocket, int cell, Vector3 at, int layer)
    {
        if (RecorderMesh() == null) return;
        var where = Group(pocket, "TapeRecorder", at, 200f, layer);
        BuildRecorder(where, cell, PocketFloorTape, layer, flat: true);
    }

    private void BuildPocketRoomTape(GameObject sleepingBag, int cell, int layer)
    {
        if (RecorderMesh() == null) return;
        var where = Group(sleepingBag, "TapeRecorder", new Vector3(0.06f, 0.152f, -0.32f), 155f, layer);
        BuildRecorder(where, cell, PocketRoomTape, layer, flat: true);
    }

    private void BuildDiningTape(GameObject table, int cell, int layer)
    {
        if (RecorderMesh() == null) return;
        var where = Group(table, "TapeRecorder", new Vector3(-0.5f, TubWide, 0.14f), 165f, layer);
        where.transform.localScale = Vector3.one / 1.43f;   // back to its real scale - the room group it's in is scaled up 1.43
        BuildRecorder(where, cell, DiningTape, layer, flat: true);
    }

    // 10 s of generated tape hiss with a low wobbling rumble and the odd crackle, faded in and out.
    private static AudioClip MakeTapeStatic()
    {
        int count = Rate * 10;
        var data = new float[count];
        // A fixed seed makes the same static on every player's machine.
        var rng = new System.Random(303);
        float level = 0f, tone = 0f, crackleLevel = 0f;
        for (int i = 0; i < count; i++)
        {
            float t = i / (float)Rate;
            float hiss = (float)rng.NextDouble() * 2f - 1f;
            level += (hiss - level) * 0.6f;
            tone += (level - tone) * 0.01f;                 // a steady low rumble for the hiss to ride on
            float bed = (level - tone) * (0.8f + 0.2f * Mathf.Sin(1.4f * Mathf.PI * t));   // the rumble wobbles up and down a little
            // A chance of 0.0004 per sample means a crackle about every 2,500 samples on average.
            if (rng.NextDouble() < 0.0004) crackleLevel = 0.8f + (float)rng.NextDouble() * 0.6f; // a sudden crackle every few thousand samples
            float crackle = crackleLevel * hiss;
            // Decays by 3% a sample, falling to about 5% after 100 samples.
            crackleLevel *= 0.97f;
            // Fades in over the first 0.15 s and out over the last 0.3 s.
            float fade = Mathf.Clamp01(t / 0.15f) * Mathf.Clamp01((10f - t) / 0.3f);
            data[i] = (bed * 0.5f + crackle) * fade;
        }
        // Starting at 0.001 avoids dividing by zero if every sample were silent.
        float peak = 0.001f;
        foreach (float v in data) peak = Mathf.Max(peak, Mathf.Abs(v));
        // Scaled so the loudest sample equals PocketDroneVolume.
        for (int i = 0; i < count; i++) data[i] *= PocketDroneVolume / peak;
        var clip = AudioClip.Create("BagTapeStatic", count, 1, Rate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // How far the bottom of the leaning recorder reaches out, plus a small gap.
    private static float RecorderFoot(Mesh mesh) => mesh.bounds.size.y * Mathf.Sin(0.27925268f) + FridgeDoorGap;

    // A cassette recorder with its cassette and indicator light, leaned back 16 degrees - or, when
    // `flat`, lying on its back. Registers its collider as the press-to-play target for cell/kind.
    private void BuildRecorder(GameObject root, int cell, int kind, int layer, bool flat = false)
    {
        var mesh = RecorderMesh();
        if (recorderMaterial == null)
        {
            recorderMaterial = NewMaterial(fabric.shader, "BagRoomTapeRecorder", LoadEmbeddedImage("BagOfHolding.loretape.png"), new Color(0.7f, 0.7f, 0.7f), SmallChairWidth);
            if (recorderMaterial.HasProperty("_Metallic")) recorderMaterial.SetFloat("_Metallic", 0.59f);
        }
        var tape = new Tape { Root = root.transform };
        var b = mesh.bounds;
        var lean = new GameObject("Lean") { layer = layer };
        lean.transform.SetParent(root.transform, false);
        lean.transform.localRotation = Quaternion.Euler(flat ? -90f : -RecorderLean, 0f, 0f);
        if (flat) lean.transform.localPosition = new Vector3(0f, 0f, b.size.y / 2f);
        var inner = new GameObject("Recorder") { layer = layer };
        inner.transform.SetParent(lean.transform, false);
        // Puts the mesh's bottom back edge, centred left to right, on the Lean pivot, so it rests
        // on the surface and leans back about that edge.
        inner.transform.localPosition = new Vector3(-b.center.x, -b.min.y, -b.min.z);
        inner.AddComponent<MeshFilter>().sharedMesh = mesh;
        inner.AddComponent<MeshRenderer>().sharedMaterial = recorderMaterial;
        BuildCassette(inner, layer);
        BuildTapeLight(root, inner, b, kind, layer);
        var box = inner.AddComponent<BoxCollider>();
        // The collider is padded beyond the mesh (0.06 wide, 0.12 deep) to make the recorder
        // easier to look at.
        box.center = b.center; box.size = b.size + new Vector3(0.06f, TubSide, 0.12f);
        tape.Colliders.Add(box);
        // One recorder per cell and kind; building the same pair again replaces the earlier entry.
        tapes[TapeKey(cell, kind)] = tape;
    }

    // A small green indicator light near the recorder's top edge, with a point light that is
    // switched on while the recording plays.
    private void BuildTapeLight(GameObject root, GameObject body, Bounds b, int kind, int layer)
    {
        if (tapeLedOn == null)
        {
            var shader = fabric.shader;
            tapeLedOff = NewMaterial(shader, "BagRoomTapeLedOff", null, new Color(0.04f, 0.1f, 0.05f), 0.7f);
            tapeLedOn = NewMaterial(shader, "BagRoomTapeLedOn", null, new Color(0.3f, 1f, 0.4f), 0.7f);
            if (tapeLedOn.HasProperty("_EmissiveColor"))
            {
                // HDRP materials need validating after their emissive is changed at runtime.
                tapeLedOn.SetColor("_EmissiveColor", new Color(0.3f, 1f, 0.4f) * 30f);
                // A failed validation is only logged; the light is still built.
                try { HDMaterial.ValidateMaterial(tapeLedOn); }
                catch (Exception e) { Plugin.Log.LogDebug($"Couldn't validate the tape light's material: {e.Message}"); }
            }
            // The Standard shader's own emissive.
            if (tapeLedOn.HasProperty("_EmissionColor"))
            {
                tapeLedOn.EnableKeyword("_EMISSION");
                tapeLedOn.SetColor("_EmissionColor", new Color(0.3f, 1f, 0.4f) * 1.5f);
            }
        }
        var led = Round(body, "TapeLight", new Vector3(b.max.x - FlipFlopTop, b.max.y - 0.014f, b.max.z + 0.001f), new Vector3(0.009f, 0.009f, PipingRadius), PrimitiveType.Sphere, tapeLedOff, layer);
        NoShadow(led);
        var glow = new GameObject("TapeGlow") { layer = layer };
        // Parented beside the sphere, not under it, so the sphere's tiny scale doesn't shrink the
        // light.
        glow.transform.SetParent(led.transform.parent, false);
        glow.transform.localPosition = led.transform.localPosition + new Vector3(0f, 0f, 0.03f);   // just out in front of the light
        var light = glow.AddComponent<Light>();
        light.type = LightType.Point; light.color = new Color(0.3f, 1f, 0.4f); light.range = TapeGlowReach; light.shadows = LightShadows.None;
        var hd = glow.AddComponent<HDAdditionalLightData>();
        hd.SetIntensity(TapeGlowLumens, LightUnit.Lumen);
        hd.range = TapeGlowReach;
        light.enabled = false;
        root.AddComponent<TapeBlink>().Init(this, kind, led.GetComponent<MeshRenderer>(), light, tapeLedOn, tapeLedOff);
    }

    // A cassette in the recorder's window: shell, label with a line, dark window and two spools with hubs.
    private void BuildCassette(GameObject body, int layer)
    {
        if (cassetteShell == null)
        {
            var shader = fabric.shader;
            cassetteShell = NewMaterial(shader, "BagRoomCassetteShell", null, new Color(0.13f, 0.13f, 0.14f), 0.6f);
            cassetteLabel = NewMaterial(shader, "BagRoomCassetteLabel", null, new Color(0.84f, 0.79f, 0.64f), 0.15f);
            cassetteTape = NewMaterial(shader, "BagRoomCassetteTape", null, new Color(0.16f, 0.09f, 0.05f), 0.7f);
            cassetteHub = NewMaterial(shader, "BagRoomCassetteHub", null, new Color(0.88f, 0.88f, 0.86f), 0.35f);
            cassetteWindow = NewMaterial(shader, "BagRoomCassetteWindow", null, new Color(0.03f, 0.03f, 0.035f), 0.85f);
        }
        Vector3 at = CassetteAt;
        NoShadow(Block(body, "Cassette", at + new Vector3(0f, 0f, 0.002f), new Vector3(0.1f, 0.044f, FridgeDoorGap), cassetteShell, layer));
        NoShadow(Block(body, "CassetteLabel", at + new Vector3(0f, 0.0135f, 0.0043f), new Vector3(CushionThick, 0.012f, 0.0006f), cassetteLabel, layer));
        NoShadow(Block(body, "CassetteLabelLine", at + new Vector3(0f, 0.0105f, 0.0047f), new Vector3(0.088f, 0.0012f, 0.0004f), cassetteTape, layer));
        NoShadow(Block(body, "CassetteWindow", at + new Vector3(0f, -0.004f, 0.0042f), new Vector3(0.052f, 0.017f, 0.0004f), cassetteWindow, layer));
        foreach (float side in new[] { -1f, 1f })
        {
            var spool = Round(body, "CassetteSpool", at + new Vector3(side * 0.017f, -0.004f, 0.0046f), new Vector3(0.016f, 0.0003f, 0.016f), PrimitiveType.Cylinder, cassetteTape, layer);
            spool.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
            NoShadow(spool);
            var hub = Round(body, "CassetteHub", at + new Vector3(side * 0.017f, -0.004f, SeamWidth), new Vector3(0.008f, 0.0003f, 0.008f), PrimitiveType.Cylinder, cassetteHub, layer);
            hub.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
            NoShadow(hub);
        }
    }

    // The tape recorder's mesh, read once from the embedded text file ("v" lines with position,
    // normal and texture coordinates, "f" lines with triangle indices). Null if it is missing or
    // can't be read.
    private static Mesh RecorderMesh()
    {
        // `recorderTried` stops a failed load being retried: after one failure this returns null
        // for the rest of the session and every builder skips its recorder.
        if (recorderMesh != null || recorderTried) return recorderMesh;
        recorderTried = true;
        try
        {
            using var source = typeof(PocketDimension).Assembly.GetManifestResourceStream("BagOfHolding.loretape.mesh");
            if (source == null) { Plugin.Log.LogWarning("The tape recorder's model is missing from the mod."); return null; }
            using var read = new StreamReader(source);
            var pos = new List<Vector3>(); var nor = new List<Vector3>(); var uv = new List<Vector2>(); var tri = new List<int>();
            string line;
            var inv = CultureInfo.InvariantCulture;
            while ((line = read.ReadLine()) != null)
            {
                var p = line.Split(' ');
                // Invariant culture so decimal points parse the same on every system locale.
                float F(int i) => float.Parse(p[i], inv);
                // Lines that aren't "v" or "f", or are too short, are skipped.
                if (p[0] == "v" && p.Length >= 9)   // position, then normal, then texture coords
                { pos.Add(new Vector3(F(1), F(2), F(3))); nor.Add(new Vector3(F(4), F(5), F(6))); uv.Add(new Vector2(F(7), F(8))); }
                else if (p[0] == "f" && p.Length >= 4) { tri.Add(int.Parse(p[1], inv)); tri.Add(int.Parse(p[2], inv)); tri.Add(int.Parse(p[3], inv)); }   // and the triangles
            }
            // HideAndDontSave keeps the cached mesh out of scene saving and asset unloading.
            var tapeMesh = new Mesh { name = "BagRoomTapeRecorder", hideFlags = HideFlags.HideAndDontSave };
            tapeMesh.SetVertices(pos); tapeMesh.SetNormals(nor); tapeMesh.SetUVs(0, uv); tapeMesh.SetTriangles(tri, 0);
            // Tangents are computed from the normals and UVs, so these must be set first.
            tapeMesh.RecalculateBounds(); tapeMesh.RecalculateTangents();
            recorderMesh = tapeMesh;
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't read the tape recorder's model: {e.Message}"); }
        return recorderMesh;
    }

    // Runs on the looking player every frame: looking at a recorder in the player's room shows
    // the play hint, unless its recording was already heard, is playing or has no clip.
    private bool TapeLook(PlayerControllerB player, Collider looked)
    {
        // Cleared every frame, so a press after looking away finds no recorder.
        lookingAtTape = -1;
        int cell = CellAt(player.transform.position);
        if (cell < 0) return false;
        for (int kind = 0; kind < TapeKinds; kind++)
        {
            if (tapes.TryGetValue(TapeKey(cell, kind), out var tape) && tape.Colliders.Contains(looked))
            {
                lookingAtTape = kind;
                bool playingNow = tape.PlayingUntil > Time.time;
                // An empty tip hides the hint but still claims the look, so other hints don't show
                // over the recorder.
                player.cursorTip.text = (tapeHeard[kind] || playingNow || tapeClips[kind] == null) ? "" : $"Play tape : [{InteractKey()}]";
                return true;
            }
        }
        return false;
    }

    // A press on the looked-at recorder: plays it here and sends it to everyone else; returns
    // whether a recorder is what's being looked at.
    private bool HandleTapeInteract(PlayerControllerB player)
    {
        if (lookingAtTape < 0) return false;
        int kind = lookingAtTape;
        int cell = CellAt(player.transform.position);
        // Returns true even when nothing plays, so the press is still used up by the recorder.
        if (cell < 0 || tapeHeard[kind] || tapeClips[kind] == null || !tapes.TryGetValue(TapeKey(cell, kind), out var tape) || tape.PlayingUntil > Time.time) return true;
        // `tapeHeard` is indexed by kind only, so hearing a kind in one cell stops its hint and
        // press in every cell.
        tapeHeard[kind] = true;
        PlayTape(cell, kind);
        // cell in the low byte, kind in the next one
        ulong payload = (uint)cell | ((ulong)(uint)kind << 8);
        if (IsRoomHost) RelayEvent(RoomMessage.Tape, payload, ulong.MaxValue);
        else SendToHost(RoomMessage.Tape, payload);
        return true;
    }

    // Marks the kind found (the host saves it) and plays its recording at the recorder, unless
    // it is already playing.
    private void PlayTape(int cell, int kind)
    {
        // Kinds come over the network too, so anything outside 0-8 is ignored before indexing.
        if (kind < 0 || kind >= TapeKinds) return;
        // Marked found even when there is no clip or no recorder in this cell; only the sound
        // needs those.
        tapeFound[kind] = true;
        // Only the host writes the save.
        if (IsRoomHost) TapeSave.Found(kind);
        var clip = tapeClips[kind];
        if (clip == null || !tapes.TryGetValue(TapeKey(cell, kind), out var tape) || tape.Root == null || tape.PlayingUntil > Time.time) return;
        tape.PlayingUntil = Time.time + clip.length;   // pressing again while it's already going does nothing
        Click(tape.Root.position);
        PlayAt(tape.Root.position + Vector3.up * 0.15f, clip, 1f, 1f);
    }

    /// <summary>
    /// Reverses the packing: 1283 gives cell 1283 &amp; 0xFF = 3 and kind 1283 &gt;&gt; 8 = 5.
    /// </summary>
    private void PlayTape(ulong payload) => PlayTape((int)(payload & 0xFF), (int)(payload >> 8 & 0xFF));
}
