/*
 * Plays a first-person tea break in the cabin and builds the cabin's quota calendar. The TeaInView
 * coroutine hangs a temporary mug, kettle and pour stream off the player's camera and moves them
 * along a fixed timeline measured from Time.time. It steers the right-arm rig target onto the mug,
 * plays file or synthesized pour and sip sounds, and starts TeaBuff on the first sip. Its finally
 * block restores the rig, destroys the temporary objects and re-shows the cabin's own mug and
 * kettle, however the coroutine ends. The mug mesh, tea material and sound clips are built on
 * first use and kept in fields. BuildCalendar lays out TextMeshPro labels and boxes per cell, and
 * UpdateCalendar rewrites them only when the quota figures it reads have changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using Object = UnityEngine.Object;
using Vector3 = UnityEngine.Vector3;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    // ----- getting out -----

    private IEnumerator TeaInView(PlayerControllerB player, Cabin cabin)
    {
        // Set before any exit path, and cleared only in the finally block, so it stays true for
        // the coroutine's whole life, early exits included.
        drinkingTea = true;
        EnsureCabinMaterials();
        EnsureCabinDetailMaterials();
        var camera = player.gameplayCamera != null ? player.gameplayCamera.transform : null;
        GameObject mug = null, kettle = null, stream = null;
        var rig = player.rightArmProceduralRig;
        var target = rig != null ? rig.data.target : null;
        // The rig weight and the target's local pose are captured here so the finally block can
        // put the arm back exactly as it was.
        float weightBefore = rig != null ? rig.weight : 0f;
        Vector3 targetLocal = target != null ? target.localPosition : Vector3.zero;
        Quaternion targetRotation = target != null ? target.localRotation : Quaternion.identity;
        // The hand's rotation relative to the camera, reapplied each frame on top of the mug's
        // tilt so the grip keeps its original orientation.
        Quaternion hand = camera != null && target != null
            ? Quaternion.Inverse(camera.rotation) * target.rotation : Quaternion.identity;
        bool warmed = false;
        bool poured = false;
        int sipped = 0;
        try
        {
            // A yield break inside the try still runs the finally block, which re-enables the
            // counter mug and kettle model and clears drinkingTea.
            if (camera == null) yield break;

            // The cup moves from the cabin's counter to her hand, and is
            // found in the same spot coming home. The kettle pours first
            // and steps out of the way.
            if (cabin.CounterMug != null) cabin.CounterMug.SetActive(false);
            // The mug is a child of the camera, so every MugKey position below is in camera-local
            // space.
            mug = MakeTeaMug(camera.gameObject, RoomLayer, cabinRug);
            mug.transform.localScale = Vector3.one * TeaMugScale;
            var tea = mug.transform.Find("Tea");

            kettle = new GameObject("TeaKettle") { layer = RoomLayer };
            kettle.transform.SetParent(camera, false);
            MakeCabinKettle(kettle, RoomLayer);
            kettle.transform.localScale = Vector3.one * TeaKettleScale;
            foreach (var r in kettle.GetComponentsInChildren<MeshRenderer>()) r.receiveShadows = false;
            kettle.SetActive(false);

            stream = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            stream.name = "TeaStream";
            stream.layer = RoomLayer;
            // The collider is removed so the stream cylinder never blocks or pushes anything.
            Destroy(stream.GetComponent<Collider>());
            stream.transform.SetParent(camera, false);
            var streamRenderer = stream.GetComponent<MeshRenderer>();
            streamRenderer.sharedMaterial = cabinTea;
            streamRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            stream.SetActive(false);

            // The pour length comes from the loaded clip minus the three fixed kettle moves (0.3 s
            // tip, 0.3 s untip, 0.35 s away), clamped to 1 to 4 s. For example, a 5 s clip gives 5
            // − 0.95 = 4.05, which is clamped to 4. Without a clip, TeaPour is used.
            float pour = teaFileClip != null ? Mathf.Clamp(teaFileClip.length - 0.3f - 0.3f - 0.35f, 1f, 4f) : TeaPour;
            // Timeline: the mug rises for 0.45 s and the kettle approaches for 0.35 s, so tipAt =
            // 0.8, pourAt = 1.1 and untipAt = 1.1 + pour. With a 2 s pour, outAt = 3.4 and drinkAt
            // = 3.75.
            float tipAt = 0.45f + 0.35f;
            float pourAt = tipAt + 0.3f;
            float untipAt = pourAt + pour;
            float outAt = untipAt + 0.3f;
            float drinkAt = outAt + 0.35f;

            // After end, the mug hides over 0.5 s and the loop breaks at end + 0.5.
            float end = drinkAt + TeaDrinking;
            var pourTilt = Quaternion.Euler(0f, 0f, KettleTip);
            Vector3 mugHome = MugHold.At + Vector3.up * 0.095f;
            // Subtracting the tilted, scaled spout offset places the kettle origin so that its
            // spout mouth lands TubSide above the mug's raised hold point while tipped.
            Vector3 kettlePour = mugHome + new Vector3(0f, TubSide, 0f)
                                 - pourTilt * (KettleSpoutTip * TeaKettleScale);
            Vector3 kettleReady = kettlePour + new Vector3(-0.04f, -0.06f, 0f);
            Vector3 kettleAway = kettleReady + new Vector3(ChairBackZ, ChairBackZ, 0f);
            float start = Time.time;

            while (true)
            {
                // Re-checked every frame, so any interruption ends the animation through the
                // finally block.
                if (!StillHavingTea(player) || camera == null) yield break;

                float t = Time.time - start;
                MugKey from, to;
                float blend;

                if (t < 0.45f)
                {
                    from = MugHidden; to = MugHold; blend = t / 0.45f;
                }
                else if (t < drinkAt)
                {
                    from = MugHold; to = MugHold; blend = 1f;
                }
                else if (t >= end)
                {
                    // This is tested before the drinking branch, so once end is reached the mug
                    // always heads to hidden.
                    from = MugRest; to = MugHidden; blend = (t - end) / 0.5f;
                }
                else
                {
                    // Drinking begins with 0.4 s moving to rest, followed by sip cycles every
                    // TeaSipEvery seconds.
                    float d = t - drinkAt;
                    if (d < 0.4f)
                    {
                        from = MugHold; to = MugRest; blend = d / 0.4f;
                    }
                    else
                    {
                        d -= 0.4f;
                        // The sip index is capped at 2, so there are at most three sips. After the
                        // third, withIn keeps growing and stays in the rest branch. Each cycle is
                        // 0.45 s up to the lips, 0.9 s sipping and 0.45 s back, ending at 1.8 s,
                        // then rest.
                        int sip = Mathf.Min(2, Mathf.FloorToInt(d / TeaSipEvery));
                        float withIn = d - sip * TeaSipEvery;
                        if (withIn < 0.45f) // from rest up to the lips
                        {
                            from = MugRest; to = MugLips; blend = withIn / 0.45f;
                        }
                        else if (withIn < 0.45f + 0.9f) // a sip, held a beat
                        {
                            from = MugLips; to = MugSip; blend = (withIn - 0.45f) / 0.9f;
                        }
                        else if (withIn < 1.8f)
                        {
                            from = MugSip; to = MugRest; blend = (withIn - 0.45f - 0.9f) / 0.45f;
                        }
                        else
                        {
                            from = MugRest; to = MugRest; blend = 1f;
                        }

                        // A sip is when the cup first gets to the lips.
                        if (withIn >= 0.45f && sipped <= sip)
                        {
                            // sipped holds one past the last sip heard, so each sip index plays
                            // its sound once, at the moment the cup reaches the lips.
                            sipped = sip + 1;
                            // A loaded clip wins; otherwise the synthesized clip is built once and
                            // cached in sipClip.
                            var sound = sipFileClip != null ? sipFileClip : sipClip ?? (sipClip = MakeSip());
                            PlayAt(camera.position + camera.forward * 0.15f, sound, 0.8f, UnityEngine.Random.Range(0.95f, 1.05f));
                            // The buff and the tip are started only on the first sip.
                            if (!warmed)
                            {
                                warmed = true;
                                TeaBuff.Begin();
                                if (HUDManager.Instance != null)
                                    HUDManager.Instance.DisplayTip("A cup of tea",
                                        "Warm right through. Your stamina comes back faster for the next five minutes.",
                                        false, false, "LC_Tip1");
                            }
                        }
                    }
                }

                // Clamping keeps the phase fractions within 0..1 before SmoothStep eases the
                // motion in and out.
                blend = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(blend));
                // Only the pitch tilt is interpolated; yaw and roll stay zero.
                var tilt = Quaternion.Euler(Mathf.Lerp(from.Tilt, to.Tilt, blend), 0f, 0f);
                mug.transform.localPosition = Vector3.Lerp(from.At, to.At, blend);
                mug.transform.localRotation = tilt;

                // The kettle comes up, tips into the mug, is set back.
                bool pouring = t >= 0.45f && t < drinkAt;
                // The temporary kettle shows only between 0.45 s and drinkAt, and the cabin's
                // kettle model is hidden for that same window so only one kettle is ever visible.
                kettle.SetActive(pouring);
                if (cabin.KettleModel != null) cabin.KettleModel.SetActive(!pouring);
                if (pouring)
                {
                    Vector3 spot;
                    float tilted;
                    // Kettle phases: it glides in upright, moves and tips together, holds full
                    // tilt for the pour, untips while backing off, then glides away upright.
                    if (t < tipAt)
                    {
                        float s = Mathf.SmoothStep(0f, 1f, (t - 0.45f) / 0.35f);
                        spot = Vector3.Lerp(kettleAway, kettleReady, s);
                        tilted = 0f;
                    }
                    else if (t < pourAt)
                    {
                        float s = Mathf.SmoothStep(0f, 1f, (t - tipAt) / 0.3f);
                        spot = Vector3.Lerp(kettleReady, kettlePour, s);
                        tilted = KettleTip * s;
                    }
                    else if (t < untipAt)
                    {
                        spot = kettlePour;
                        tilted = KettleTip;
                    }
                    else if (t < outAt)
                    {
                        float s = Mathf.SmoothStep(0f, 1f, (t - untipAt) / 0.3f);
                        spot = Vector3.Lerp(kettlePour, kettleReady, s);
                        tilted = KettleTip * (1f - s);
                    }
                    else
                    {
                        float s = Mathf.SmoothStep(0f, 1f, (t - outAt) / 0.35f);
                        spot = Vector3.Lerp(kettleReady, kettleAway, s);
                        tilted = 0f;
                    }
                    kettle.transform.localPosition = spot;
                    kettle.transform.localRotation = Quaternion.Euler(0f, 0f, tilted);
                }

                // The pouring sound, once, as the kettle tips.
                if (t >= tipAt && !poured)
                {
                    poured = true;
                    var at = camera.position + camera.forward * 0.4f;
                    PlayAt(at, teaFileClip != null ? teaFileClip : pourClip ?? (pourClip = MakePour()),
                        0.8f, 1f);
                }

                // The stream is shown only while the kettle is fully tipped.
                bool pourHot = t >= pourAt && t < untipAt;
                stream.SetActive(pourHot);
                // The level rises linearly from 0 to 1 during the pour, then drops 0.28 per sip.
                // One sip leaves 0.72, and three sips leave 0.16.
                float level = t < pourAt ? 0f : t < untipAt ? (t - pourAt) / pour
                            : 1f - 0.28f * sipped; // the cup empties as she drinks
                if (tea != null)
                {
                    // The disc is hidden when nearly empty, and its height is lerped between
                    // MugFloor and 0.04.
                    tea.gameObject.SetActive(level > 0.02f);
                    tea.localPosition = new Vector3(0f, Mathf.Lerp(MugFloor, 0.04f, level), 0f);
                }
                if (pourHot)
                {
                    // The stream runs between the spout mouth and the cup,
                    // and wavers.
                    Vector3 mouth = kettle.transform.TransformPoint(KettleSpoutTip);
                    Vector3 cup = mug.transform.TransformPoint(new Vector3(0f, tea != null ? tea.localPosition.y : 0f, 0f));
                    Vector3 seg = cup - mouth;
                    stream.transform.position = (mouth + cup) / 2f;
                    // The cylinder's up axis is aimed along the segment, falling back to straight
                    // down if the ends coincide. Unity's primitive cylinder is 2 units tall, so a
                    // y scale of half the length spans it exactly.
                    stream.transform.up = seg.sqrMagnitude > 1e-6f ? seg.normalized : Vector3.down;
                    // The width flickers up to 15% above CordRadius over time.
                    float wave = CordRadius * (1f + 0.15f * Mathf.Sin(t * CellSize));
                    stream.transform.localScale = new Vector3(wave, seg.magnitude / 2f, wave);
                }

                // Her hand on it: to where the mug is and turned as it is;
                // eased in as it comes up, let go as it goes away.
                if (rig != null && target != null)
                {
                    // The hand target follows the mug's wrist point, turned by the mug's tilt, in
                    // world space. Weight ramps in over the first 0.45 s and out over 0.5 s after
                    // end.
                    target.position = camera.TransformPoint(mug.transform.localPosition + tilt * (MugWrist * TeaMugScale));
                    target.rotation = camera.rotation * tilt * hand;
                    rig.weight = t < 0.45f ? Mathf.Clamp01(t / 0.45f)
                               : t > end ? 1f - Mathf.Clamp01((t - end) / 0.5f) : 1f;
                }

                // Leaving the loop here also runs the finally block.
                if (t >= end + 0.5f) break;
                yield return null;
            }
        }
        finally
        {
            if (rig != null) rig.weight = weightBefore;
            if (target != null)
            {
                target.localPosition = targetLocal;
                target.localRotation = targetRotation;
            }
            if (mug != null) Destroy(mug);
            if (kettle != null) Destroy(kettle);
            if (stream != null) Destroy(stream);
            // The counter mug and cabin kettle are re-shown whether the tea finished or was cut
            // short.
            if (cabin.CounterMug != null) cabin.CounterMug.SetActive(true);
            if (cabin.KettleModel != null) cabin.KettleModel.SetActive(true);
            drinkingTea = false;
        }
    }

    /// <summary>
    /// Polled every frame by TeaInView; any false result ends the tea through its finally block.
    /// </summary>
    private bool StillHavingTea(PlayerControllerB player)
    {
        // Dying, losing control, picking something up or leaving the visit
        // all stop it.
        return player != null && !player.isPlayerDead && player.isPlayerControlled &&
               player.currentlyHeldObjectServer == null && visit != null && !squeezing;
    }

    // A kettle of primitives: foot, body, dome, band, lid and knob, the
    // spout out to the right and a handle over the top. A child of the
    // camera just like the mug.
    private void MakeCabinKettle(GameObject g, int layer)
    {
        // Every part is built with shadows turned off, matching the camera-held mug.
        var copper = cabinCopper;
        NoShadow(Round(g, "Foot", new Vector3(0f, FridgeDoorGap, 0f), new Vector3(0.19f, FridgeDoorGap, 0.19f), PrimitiveType.Cylinder, copper, layer));
        NoShadow(Round(g, "Body", new Vector3(0f, 0.056f, 0f), new Vector3(0.2f, 0.05f, 0.2f), PrimitiveType.Cylinder, copper, layer));
        NoShadow(Round(g, "Dome", new Vector3(0f, 0.105f, 0f), new Vector3(0.2f, CushionThick, 0.2f), PrimitiveType.Sphere, copper, layer));
        NoShadow(Round(g, "Band", new Vector3(0f, 0.1f, 0f), new Vector3(0.204f, FridgeDoorGap, 0.204f), PrimitiveType.Cylinder, cabinIron, layer));
        NoShadow(Round(g, "Lid", new Vector3(0f, 0.148f, 0f), new Vector3(CushionThick, SeamWidth, CushionThick), PrimitiveType.Cylinder, copper, layer));
        NoShadow(Round(g, "Knob", new Vector3(0f, 0.162f, 0f), Vector3.one * 0.028f, PrimitiveType.Sphere, cabinLogDark, layer));
        // The spout is tilted by KettleTip about z, and its tip and lip turn back by −40° to form
        // the bend.
        var spout = Round(g, "Spout", new Vector3(DialSpan, 0.06f, 0f), new Vector3(0.036f, 0.04f, 0.036f), PrimitiveType.Cylinder, copper, layer);
        spout.transform.localRotation = Quaternion.Euler(0f, 0f, KettleTip);
        NoShadow(spout);
        var tip = Round(g, "SpoutTip", new Vector3(0.139f, 0.113f, 0f), new Vector3(0.026f, 0.035f, 0.026f), PrimitiveType.Cylinder, copper, layer);
        tip.transform.localRotation = Quaternion.Euler(0f, 0f, -40f);
        NoShadow(tip);
        // The lip sits at KettleSpoutTip, which TeaInView also uses for the kettle's pour position
        // and the stream's start, so moving it moves the whole pour.
        var lip = Round(g, "SpoutLip", KettleSpoutTip, new Vector3(0.031f, FridgeDoorInset, 0.031f), PrimitiveType.Cylinder, copper, layer);
        lip.transform.localRotation = Quaternion.Euler(0f, 0f, -40f);
        NoShadow(lip);
        // Two handle posts, each leaning 8° inward toward the grip above them.
        foreach (float side in new[] { -0.058f, 0.048f })
        {
            var post = Block(g, "HandlePost", new Vector3(side, 0.18f, 0f), new Vector3(RugThick, DialSpan, 0.014f), cabinIron, layer, false);
            post.transform.localRotation = Quaternion.Euler(0f, 0f, side < 0f ? 8f : -8f);
            NoShadow(post);
        }
        var grip = Round(g, "HandleGrip", new Vector3(-0.005f, 0.226f, 0f), new Vector3(0.026f, 0.062f, 0.026f), PrimitiveType.Cylinder, cabinLogDark, layer);
        grip.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
        NoShadow(grip);
    }

    // The mug's body as one mesh: the outside as one submesh, the inside
    // down to its floor as the other.
    private static Mesh MakeMugMesh()
    {
        // Each profile point becomes a ring of W = 8 vertices around the y axis.
        const int W = 8;
        // The outside up to the lip, then the inside down to the floor.
        var outside = new[] { (0f, -0.05f), (MugOuter, -0.05f), (MugOuter, 0.05f), (MugInner, 0.05f) };
        var inside = new[] { (MugInner, 0.05f), (MugInner, MugFloor), (0f, MugFloor) };

        var verts = new List<Vector3>();
        var wall = new List<int>();
        var bottom = new List<int>();
        void ring(IList<(float, float)> s, List<int> tris)
        {
            int start = verts.Count;
            for (int k = 0; k < s.Count; k++)
            {
                var (r, h) = s[k];
                for (int j = 0; j < W; j++)
                {
                    float a = 2f * Mathf.PI * j / W;
                    verts.Add(new Vector3(r * Mathf.Sin(a), h, r * Mathf.Cos(a)));
                }
            }
            // last is the stride between consecutive rings, since each ring holds W vertices.
            int last = W;
            // Each pair of adjacent rings is stitched with two triangles per segment, and c wraps
            // back to 0 to close the ring.
            for (int k = 0; k + 1 < s.Count; k++, start += W)
            for (int j = 0; j < W; j++)
            {
                int c = j == W - 1 ? 0 : j + 1;
                tris.Add(start + j); tris.Add(start + c); tris.Add(start + last + c);
                tris.Add(start + j); tris.Add(start + last + c); tris.Add(start + last + j);
                // Quads that pass this test get a second pair of triangles with the opposite
                // winding, so they render from both sides.
                if (j >= 4 || verts[start + j].x > 0f) continue; // the handle is one side
                tris.Add(start + j); tris.Add(start + last + j); tris.Add(start + last + c);
                tris.Add(start + j); tris.Add(start + last + c); tris.Add(start + c);
            }
        }
        ring(outside, wall);
        ring(inside, bottom);

        var mesh = new Mesh();
        mesh.name = "BagCabinMug";
        // HideAndDontSave keeps the shared mesh out of scene saving and out of unloads.
        mesh.hideFlags = HideFlags.HideAndDontSave;
        mesh.SetVertices(verts);
        mesh.subMeshCount = 2;
        // Submesh 0 takes the first material in MakeTeaMug and submesh 1 takes the second.
        mesh.SetTriangles(wall, 0);
        mesh.SetTriangles(bottom, 1);
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    // Her mug, made fresh for the visit: the given material outside, the
    // cabin's mug or linen inside, and a disc of tea.
    private GameObject MakeTeaMug(GameObject parent, int layer, Material body)
    {
        EnsureCabinDetailMaterials();
        // The tea material is created on first use and reused for the stream as well.
        if (cabinTea is null)
            cabinTea = NewMaterial(fabric.shader, "BagCabinTea", null, new Color(0.36f, 0.52f, DroneVolume), 0.85f);
        var g = new GameObject("TeaMug") { layer = layer };
        g.transform.SetParent(parent.transform, false);
        var houseMug = new GameObject("Body") { layer = layer };
        houseMug.transform.SetParent(g.transform, false);
        // The mesh is built once and shared by every mug.
        houseMug.AddComponent<MeshFilter>().sharedMesh = mugMesh ?? (mugMesh = MakeMugMesh());

        var mr = houseMug.AddComponent<MeshRenderer>();
        // The inside is linen when the body uses the cabin mug material, otherwise the cabin mug
        // material, so the inside always differs from the outside.
        mr.sharedMaterials = new[] { body, body == cabinMug ? cabinLinen : cabinMug };

        // TeaInView looks this disc up by the name "Tea", so renaming it stops the level and
        // stream from following the tea.
        Round(g, "Tea", new Vector3(0f, 0.04f, 0f), new Vector3(0.077f, 0.002f, 0.077f), PrimitiveType.Cylinder, cabinTea, layer);
        // The handle in the body's material.
        Round(g, "Grip", new Vector3(0.058f, 0f, 0f), new Vector3(RugThick, 0.062f, 0.016f), PrimitiveType.Cube, body, layer);
        foreach (var z in new[] { -0.026f, 0.026f })
            Round(g, "Arm", new Vector3(0.05f, z, 0f), new Vector3(0.022f, RugThick, 0.016f), PrimitiveType.Cube, body, layer);
        // All of the mug's renderers are unshadowed, including the tea disc and the handle pieces.
        foreach (var r in g.GetComponentsInChildren<MeshRenderer>())
        { r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows = false; }
        return g;
    }

    // The cabin's own noises, synthesized here.
    private static AudioClip MakePour()
    {
        // Water into a cup: filtered noise rising in pitch as it fills,
        // throbbing at 7 Hz.
        const int n = 39690;
        // With t counted at 22050 samples per second, 39690 samples span 1.8 s.
        var data = new float[n];
        // A fixed seed makes every generated pour identical.
        var random = new System.Random(55);
        float lp = 0f, l2 = 0f, peak = 0.0001f;
        for (int i = 0; i < n; i++)
        {
            float t = i / 22050f;
            float blend = t / TeaPour;
            // The filter cutoff climbs from 650 to 1700 Hz across TeaPour and wobbles by 6%.
            float fc = Mathf.Lerp(650f, 1700f, blend) * (1f + 0.06f * Mathf.Sin(t * 2f * Mathf.PI * ThrowSpeed));
            float c = 2f * Mathf.Sin(Mathf.PI * fc / CabinRate);
            float x = (float)random.NextDouble() * 2f - 1f;
            // A state-variable filter with damping 1/6, taking its band output l2 from white
            // noise.
            lp += c * l2; l2 += c * (x - lp - l2 / 6f);
            // The sound fades in over TubSide seconds and out over the last 0.15 s before TeaPour;
            // past TeaPour the envelope is zero.
            float env = Mathf.Clamp01(t / TubSide) * Mathf.Clamp01((TeaPour - t) / 0.15f);
            float thud = 1f + 0.4f * Mathf.Max(0f, Mathf.Sin(t * 2f * Mathf.PI * 7f));
            data[i] = l2 * env * thud;
            peak = Mathf.Max(peak, Mathf.Abs(data[i]));
        }
        // Normalised to a peak of 0.7; starting peak at 0.0001 avoids dividing by zero on silence.
        for (int i = 0; i < n; i++) data[i] *= 0.7f / peak;
        var clip = AudioClip.Create("BagCabinPour", n, 1, CabinRate, false);
        clip.SetData(data, 0);
        return clip;
    }

    // A sip: a short falling slurp, then a softer noise after a pause.
    private static AudioClip MakeSip()
    {
        // 16537 samples, about 0.75 s at 22050 per second.
        const int n = 16537;
        var data = new float[n];
        var random = new System.Random(77);
        float lp = 0f, l2 = 0f, peak = 0.0001f;
        for (int i = 0; i < n; i++)
        {
            float t = i / 22050f;
            float x = (float)random.NextDouble() * 2f - 1f;
            float v;
            // For the first 0.35 s, band-filtered noise sweeps from 2600 to 1200 Hz under a
            // half-sine. From 0.35 to 0.45 s, u is negative, so the output is silent.
            if (t < 0.35f)
            {
                float fc = Mathf.Lerp(2600f, 1200f, t / 0.35f);
                float c = 2f * Mathf.Sin(Mathf.PI * fc / CabinRate);
                lp += c * l2; l2 += c * (x - lp - l2 / 4f);
                v = l2 * Mathf.Sin(Mathf.PI * t / 0.35f);
            }
            else
            {
                float u = (t - 0.45f) / 0.3f;
                // A one-pole low-pass on the noise, windowed by a half-sine from 0.45 to 0.75 s at
                // 0.35 gain.
                lp += (x - lp) * TubSide;
                v = u > 0f && u < 1f ? lp * 0.35f * Mathf.Sin(Mathf.PI * u) : 0f;
            }
            data[i] = v;
            peak = Mathf.Max(peak, Mathf.Abs(v));
        }
        // Normalised so the loudest sample is 0.6.
        for (int i = 0; i < n; i++) data[i] *= 0.6f / peak;
        var clip = AudioClip.Create("BagCabinSip", n, 1, CabinRate, false);
        clip.SetData(data, 0);
        return clip;
    }

    private void BuildCalendar(GameObject room, int cell, int layer)
    {
        EnsureCalendarMaterials();
        var home = new GameObject("QuotaCalendar") { layer = layer };
        home.transform.SetParent(room.transform, false);
        home.transform.localPosition = new Vector3(CalendarX, CalendarHeight, -2.5f);
        home.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);

        // The local player's tip font is used when available; otherwise TextMeshPro keeps its
        // default font.
        var font = WheelController.LocalPlayer != null && WheelController.LocalPlayer.cursorTip != null
            ? WheelController.LocalPlayer.cursorTip.font : null;
        float top = 0.29f;

        Block(home, "Paper", new Vector3(0f, 0f, -0.002f), new Vector3(CalendarWidth, CalendarTall, FridgeDoorGap), paper, layer, false);
        Block(home, "Nail", new Vector3(0f, top + 0.015f, -0.006f), Vector3.one * RugThick, metal, layer, false);
        Block(home, "Header", new Vector3(0f, top - 0.05f, -0.0045f), new Vector3(0.41f, DialSpan, 0.001f), paperHeader, layer, false);
        Text(home, "Heading", new Vector3(0f, top - 0.05f), new Vector2(ShrinkSeconds, ButtonPull), "QUOTA", Color.white, font, layer);
        var title = Text(home, "Title", new Vector3(0f, top - 0.12f), new Vector2(ShrinkSeconds, 0.035f), "", Ink, font, layer);

        // One box per deadline day plus a final SELL box.
        int slots = QuotaDays();
        // Rows round up: 5 slots need 3 rows.
        int rows = (slots + 1) / 2;
        float width = 0.19f;
        // Boxes share 0.32 of height with 0.02 gaps, capped at 0.13. Four slots give (0.32 − 0.02)
        // / 2 = 0.15, capped to 0.13; eight slots give (0.32 − 0.06) / 4 = 0.065.
        float height = Mathf.Min(0.13f, (0.32f - 0.02f * (rows - 1)) / rows);
        var boxes = new Renderer[slots];
        var crosses = new GameObject[slots];
        for (int i = 0; i < slots; i++)
        {
            // Two columns, left then right in each row; a lone last one
            // sits in the middle.
            int row = i / 2;
            int column = i % 2;
            // The columns sit at ±(0.19 + 0.02) / 2 = ±0.105, and an odd final box is centred.
            float x = i == slots - 1 && slots % 2 == 1 ? 0f : (column == 0 ? -1f : 1f) * (width + 0.02f) / 2;
            float y = 0.13f - height / 2 - row * (height + 0.02f);
            var box = Block(home, "Day", new Vector3(x, y, -0.0045f), new Vector3(width, height, 0.001f), paperBox, layer, false);
            boxes[i] = box.GetComponent<Renderer>();

            // The last box is always the sell day.
            var label = i == slots - 1 ? "SELL" : $"DAY {i + 1}";
            Text(home, "Label", new Vector3(x, y + height * PocketDroneVolume), new Vector2(width - 0.03f, height * 0.32f), label, Ink, font, layer);

            // A cross of two strokes, shown once the day is past.
            var cross = new GameObject("Cross") { layer = layer };
            cross.transform.SetParent(home.transform, false);
            cross.transform.localPosition = new Vector3(x, y - height * TubSide, -0.0065f);
            float strokeLength = Mathf.Min(width, height) * 0.75f;
            foreach (float a in new[] { CellSize, -40f })
            {
                var stroke = Block(cross, "Stroke", Vector3.zero, new Vector3(RugThick, strokeLength, 0.001f), inkRed, layer, false);
                stroke.transform.localRotation = Quaternion.Euler(0f, 0f, a);
            }
            // The crosses start hidden; UpdateCalendar shows them for past days.
            cross.SetActive(false);
            crosses[i] = cross;
        }

        var footer = Text(home, "Footer", new Vector3(0f, -top + 0.05f), new Vector2(0.39f, 0.07f), "", Ink, font, layer);
        footer.enableWordWrapping = false;

        // Stored per cell and filled straight away so the calendar never shows blank text.
        calendars[cell] = new Calendar { Boxes = boxes, Crosses = crosses, Title = title, Footer = footer };
        UpdateCalendar(calendars[cell]);
    }
    /// <summary>
    /// All text sits at z −0.008, in front of the paper, header and boxes; auto-sizing fits it
    /// within size, between 0.05 and 2.
    /// </summary>
    private static TextMeshPro Text(GameObject parent, string name, Vector3 at, Vector2 size, string text, Color color, TMP_FontAsset font, int layer)
    {
        var g = new GameObject(name) { layer = layer };
        g.transform.SetParent(parent.transform, false);
        g.transform.localPosition = new Vector3(at.x, at.y, -0.008f);
        var tmp = g.AddComponent<TextMeshPro>();
        if (font != null) tmp.font = font;
        tmp.rectTransform.sizeDelta = size;
        tmp.alignment = TextAlignmentOptions.Center;
        tmp.enableAutoSizing = true;
        tmp.fontSizeMin = 0.05f;
        tmp.fontSizeMax = 2f;
        tmp.color = color;
        tmp.text = text;
        return tmp;
    }

    private static int QuotaDays()
    {
        var t = TimeOfDay.Instance;
        // The deadline day count plus the sell day, clamped to 2..8. Without TimeOfDay data, 3
        // days give 4 slots.
        return Mathf.Clamp((t != null && t.quotaVariables != null ? t.quotaVariables.deadlineDaysAmount : 3) + 1, 2, 8);
    }

    private void UpdateCalendar(Calendar calendar)
    {
        TimeOfDay t = TimeOfDay.Instance;
        int slots = calendar.Boxes.Length;
        int left = t != null ? t.daysUntilDeadline : slots - 1;
        // With 4 slots and 3 days left, elapsed is 0, so the first box is today. With 0 left,
        // elapsed is 3 and the SELL box is today. Without TimeOfDay, left is slots − 1, so elapsed
        // is 0.
        int elapsed = Mathf.Clamp(slots - 1 - left, 0, slots - 1);
        int earned = t != null ? t.quotaFulfilled : 0;
        int goal = t != null ? t.profitQuota : 0;
        int number = t != null ? t.timesFulfilledQuota + 1 : 1;

        var shown = $"{elapsed}|{earned}|{goal}|{number}|{left}";
        // The summary string gates the update, so repeated calls with unchanged figures leave the
        // text and materials alone.
        if (shown == calendar.Shown) return;
        calendar.Shown = shown;

        calendar.Title.text = $"Quota #{number}";
        // Zero or negative days read as sell today, and a single day uses the singular form.
        string deadline = left <= 0 ? "Sell today!" : left == 1 ? "1 day left" : $"{left} days left";
        calendar.Footer.text = $"${earned} / ${goal}\n<size=70%>{deadline}</size>";
        for (int i = 0; i < slots; i++)
        {
            // Only today's box gets paperToday, and every earlier box shows its cross.
            if (calendar.Boxes[i] != null) calendar.Boxes[i].sharedMaterial = i == elapsed ? paperToday : paperBox;
            if (calendar.Crosses[i] != null) calendar.Crosses[i].SetActive(i < elapsed);
        }
    }
}
