using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
    private static GameObject Round(GameObject parent, string name, Vector3 at, Vector3 scale, PrimitiveType shape, Material mat,
        int layer)
    {
        GameObject go = GameObject.CreatePrimitive(shape);
        go.name = name;
        go.layer = layer;
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = at;
        go.transform.localScale = scale;
        // Primitives come with a collider. Removing it leaves the piece purely visual. Destroy is
        // deferred, so the collider still exists until the end of this frame.
        Destroy(go.GetComponent<Collider>());
        go.GetComponent<MeshRenderer>().sharedMaterial = mat;
        return go;
    }
    private void BuildCutEdges(GameObject open, int layer, float roomFace, float farFace, float centerZ, float width, float tall, int seed,
        Material edge = null)
    {
        EnsureCutEdge();
        Material edgeMat = edge ?? cutEdge;
        // The same seed always gives the same tufts and flaps, so every copy of this opening looks
        // alike. Each Range call takes the next number, so adding, removing or reordering calls
        // changes the whole layout.
        System.Random rng = new (seed);
        float doorLow = centerZ - width / 2f;
        float Range(float a, float h) { return a + (float)rng.NextDouble() * (h - a); }

        // A few little clumps racing down each side edge and along the top, hanging over the hole a little.
        void Fray(float x, bool side, float z, float into)
        {
            // The step is random, so the tuft count varies. It runs up the height for sides and
            // across the width for the top, and leaves a margin at both ends.
            for (float u = side ? tall : width, t = ScreamChance; t < u - ScreamChance; t += Range(FridgeWall, BulbRadius))
            {
                float shred = Range(PipingRadius, 0.022f);
                float long_ = Range(FlipFlopTop, 0.045f);
                // Side tufts shift by half their thickness into the hole: +1 from the low edge, -1
                // from the high edge. Top tufts hang down so their upper face meets the top edge,
                // and they run along z from the low edge.
                Vector3 at = side ? new Vector3(x, t, z + into * (shred / 2f)) : new Vector3(x, tall - shred / 2f, doorLow + t);
                Vector3 shape = side ? new Vector3(RugThick, long_, shred) : new Vector3(RugThick, shred, long_);
                GameObject lace = Block(open, "CutTuft", at, shape, edgeMat, layer);
                lace.transform.localRotation = Quaternion.Euler(Range(-25f, 25f), Range(-10f, 10f), Range(-20f, 20f));
                NoShadow(lace);
            }
        }

        float doorHigh = centerZ + width / 2f;
        foreach (float x in new[] { roomFace - 0.002f, farFace + 0.002f })
        {
            // This call order draws from the seeded sequence, so keep it as it is: both sides of
            // one face, then its top, then the other face.
            Fray(x, true, doorLow, 1f);
            Fray(x, true, doorHigh, -1f);
            Fray(x, false, 0f, 0f);
        }

        // ...and a few flaps left hanging in the doorway, like somebody cut them and walked off.
        foreach (float z in new[] { doorLow + 0.12f, centerZ - TubSide, centerZ + 0.2f, doorHigh - 0.1f })
        {
            float w = Range(0.06f, 0.12f);
            float h = Range(0.07f, DroneVolume);
            // y is the hanging flap's *centre*, so most of it drops below the hole's top edge.
            GameObject flap = Block(open, "TornFlap", new Vector3(roomFace - 0.008f, tall - h / 2f + ScreamChance, z), new Vector3(ScreamChance, h, w),
                edgeMat, layer);
            flap.transform.localRotation = Quaternion.Euler(Range(-12f, 12f), 0f, Range(8f, ThrowGravity));
            NoShadow(flap);
        }
    }

    /// <summary>The torn edges' material. Built once, shared by every room that's shown.</summary>
    private void EnsureCutEdge()
    {
        if (cutEdge != null)
        {
            return;
        }
        // A copy, so tinting it leaves the shared fabric untouched. The hide flags keep it out of
        // the scene, out of saving and out of unused-asset unloading.
        cutEdge = new Material(fabric) {
            name = "BagRoomCutEdge",
            hideFlags = HideFlags.HideAndDontSave
        };

        // A shade off the fabric, so the edges read against the wall around them.
        Color tone = new Color(0.62f, 0.62f, 0.68f);
        // Lit shaders using _BaseColor are handled first, and the legacy main colour otherwise.
        // The tint multiplies, so white fabric becomes (0.62, 0.62, 0.68).
        if (cutEdge.HasProperty("_BaseColor"))
        {
            cutEdge.SetColor("_BaseColor", cutEdge.GetColor("_BaseColor") * tone);
        }
        else
        {
            cutEdge.color *= tone;
        }
    }

    /// <summary>
    ///     The room's own picture of the hole, in dark dashes over its wall with the same coordinates as the
    ///     real opening: both sides and the top.
    /// </summary>
    private GameObject BuildDoorOutline(GameObject room, float face, float centerZ, float width, float tall, int layer)
    {
        // Not too dark, u dont have flashlight
        seam ??= NewMaterial(fabric.shader, "BagRoomSeam", null, new Color(DroneVolume, 0.2f, 0.3f), 0.10f);

        GameObject outline = new ("SecretOutline") { layer = layer };

        // Dashes evenly spaced along the edge
        void Dashes(Vector3 from, Vector3 to)
        {
            float length = Vector3.Distance(from, to);
            // At least one dash, so a very short edge still shows. Each dash sits centred in its
            // step (i + 0.5).
            int dashes = Mathf.Max(1, Mathf.RoundToInt(length / DialSpan));
            Vector3 step = (to - from) / dashes;
            bool vertical = Mathf.Abs(to.y - from.y) > Mathf.Abs(to.z - from.z);
            for (int i = 0; i < dashes; i++)
            {
                Vector3 at = from + (step * (i + 0.5f));
                Vector3 shape = vertical ? new Vector3(0.002f, SeamDash, SeamWidth) : new Vector3(0.002f, SeamWidth, SeamDash);
                NoShadow(Block(outline, "Dash", at, shape, seam, layer));
            }
        }

        outline.transform.SetParent(room.transform, false);
        float low = centerZ - width / 2f;
        float high = centerZ + width / 2f;
        Dashes(new Vector3(face, 0.02f, low), new Vector3(face, tall, low));
        Dashes(new Vector3(face, 0.02f, high), new Vector3(face, tall, high));
        Dashes(new Vector3(face, tall, low), new Vector3(face, tall, high));
        return outline;
    }

    /// <summary>
    ///     Swings at the same wall, within <see cref="CrackSeconds"/> of the first, that cut it open.
    /// </summary>
    private const int CrackSwings = 3;
    private const float CrackSeconds = 10f;

    /// <summary>
    ///     A knife swing landed. If the player is in a bag's room and looking at its closed wall (or, once that's
    ///     open, at the tunnel wall) close enough, the swing counts; enough swings in a row cut it open.
    /// </summary>
    internal void KnifeSwung(PlayerControllerB player)
    {
        if (visit == null || player.gameplayCamera == null)
        {
            return;
        }

        int slot = SlotOf(CurrentBag);
        // The player's own position picks the cell, not where the ray hits.
        int cell = CellAt(player.transform.position);
        if (slot < 0 || cell < 0 || !secrets.TryGetValue(cell, out Secret state) || state.Wall == null)
        {
            return;
        }

        Transform eye = player.gameplayCamera.transform;
        if (!Physics.Raycast(eye.position, eye.forward, out RaycastHit hit, CutReach, 1 << RoomLayer, QueryTriggerInteraction.Ignore))
        {
            return;
        }

        Vector3 local = hit.point - CellCenter(cell);
        int target;
        if (!SecretOpenNow(slot))
        {
            // The wall to the secret room, near where its door goes
            if (hit.collider.gameObject != state.Wall)
            {
                return;
            }

            // Hit point relative to the cell centre: the door sits at z = -0.95, and hits within
            // 0.5 of it and below DoorTall count.
            if (Mathf.Abs(local.z - DoorZ) > 0.5f || local.y > DoorTall)
            {
                return;
            }

            target = 0;
        }
        else
        {
            // Then the tunnel's wall, once the room is open
            if (NoProgression || TunnelOpen(slot) || state.TunnelWall == null || hit.collider.gameObject != state.TunnelWall)
            {
                return;
            }

            // The tunnel opening takes a slightly wider band (0.575) and a taller one (2.6).
            if (Mathf.Abs(local.z - DoorZ) > 0.575f || local.y > 2.6f)
            {
                return;
            }

            target = 1;
        }

        // A swing at something else, or too long after the first, starts the count over
        float now = Time.time;
        // Example: swings at 0 s, 4 s and 9 s cut the wall open. Swings at 0 s, 4 s and 11 s do
        // not, because the third one starts a new count at 1.
        if (cutSlot != slot || cutTarget != target || now - firstCut > CrackSeconds)
        {
            cuts = 0;
            cutSlot = slot;
            cutTarget = target;
            firstCut = now;
        }

        // Pre-increment, so the CrackSwings-th swing in the window is the one that cuts.
        if (++cuts < CrackSwings)
        {
            return;
        }

        cuts = 0;
        // -1 matches no slot, so the next swing always starts a fresh count.
        cutSlot = -1;
        if (target == 0)
        {
            SetSecret(slot, true);
        }
        else
        {
            SetTunnel(slot, true);
        }
    }

    /// <summary>
    ///     The ripping sound, where the wall was cut.
    /// </summary>
    private void Ripped(int cell, GameObject wall)
    {
        if (rippingClip == null || wall == null)
        {
            return;
        }

        Vector3 center = CellCenter(cell);
        Collider box = wall.GetComponent<Collider>();
        // A collider on an inactive object reports empty bounds, so an inactive wall falls back to
        // its transform position.
        float x = box != null && wall.activeInHierarchy ? box.bounds.center.x : wall.transform.position.x;
        PlayAt(new Vector3(x, center.y + 1.1f, center.z + DoorZ), rippingClip, 1f, 1f);
    }

    private void UpdateSecretRooms(HashSet<int> occupiedCells)
    {
        foreach (KeyValuePair<int, Secret> kv in secrets)
        {
            Secret state = kv.Value;
            if (state.Wall == null || state.OpenWall == null || state.Room == null)
            {
                continue;
            }

            // Forget what was shown when another bag takes this cell
            ulong theirs = kv.Key is >= 0 and < MaxRooms && slotUsed[kv.Key] ? bagInSlot[kv.Key] : 0;
            if (theirs != state.ShownFor)
            {
                state.ShownFor = theirs;
                // Null never equals true or false, so the next block re-applies the wall and room
                // state. Because null is not false, no rip plays for a bag that only just took the
                // cell.
                state.Shown = null;
                state.TunnelShown = null;
            }

            bool sesame = SecretOpenNow(kv.Key);

            // Show the secret room when it's open
            if (state.Shown != sesame)
            {
                // The rip only plays when it opens while shown closed, not when first built.
                if (sesame && state.Shown == false)
                {
                    Ripped(kv.Key, state.Wall);
                }

                state.Shown = sesame;
                state.Wall.SetActive(!sesame);
                if (state.Outline != null)
                {
                    state.Outline.SetActive(!sesame);
                }

                state.OpenWall.SetActive(sesame);
                state.Room.SetActive(sesame);
            }

            // The same for the tunnel
            if (state.TunnelWall != null && state.TunnelWay != null)
            {
                bool sesameTunnel = TunnelOpen(kv.Key);
                if (state.TunnelShown != sesameTunnel)
                {
                    // As with the room, the rip plays only on a change from shown shut to open.
                    if (sesameTunnel && state.TunnelShown == false)
                    {
                        Ripped(kv.Key, state.TunnelWall);
                    }

                    state.TunnelShown = sesameTunnel;
                    state.TunnelWall.SetActive(!sesameTunnel);
                    state.TunnelWay.SetActive(sesameTunnel);
                }

                // The tunnel's outline shows while it's shut, unless progression is off.
                if (state.TunnelOutline != null)
                {
                    bool want = !sesameTunnel && !NoProgression;
                    // SetActive is called only on a change, not every frame.
                    if (state.TunnelOutline.activeSelf != want)
                    {
                        state.TunnelOutline.SetActive(want);
                    }
                }
            }
        }

        // Tapes are hidden when lore is off.
        foreach (Tape tape in tapes.Values)
        {
            // activeSelf equal to NoLore means the tape is in the wrong state.
            if (tape.Root != null && tape.Root.gameObject.activeSelf == NoLore)
            {
                tape.Root.gameObject.SetActive(!NoLore);
            }
        }
    }

    private void BuildSecretChair(GameObject secret, float inner, int layer)
    {
        EnsureWood();

        // A small wooden chair, turned into the corner.
        Vector3 at = new (inner + SecretDepth - 0.36f, 0f, -1.69f);
        GameObject chair = Group(secret, "SmallChair", at, -45f, layer);

        float sx = 0.1925f;
        float sz = 0.1825f;
        Block(chair, "Seat", new Vector3(0f, 0.4325f, 0f), new Vector3(SmallChairWidth, 0.035f, SmallChairDepth), wood, layer);

        foreach (float side in new[] { -sx, sx })
        {
            Block(chair, "FrontLeg", new Vector3(side, 0.415f / 2f, sz), new Vector3(0.035f, 0.415f, 0.035f), wood, layer);
            Block(chair, "BackLeg", new Vector3(side, FridgeDepth, -sz), new Vector3(0.035f, SmallChairBackTop, 0.035f),
                wood, layer);
        }

        foreach (float z in new[] { -sz, sz })
        {
            Block(chair, "Rail", new Vector3(0f, 0.14f, z), new Vector3(0.385f, 0.022f, 0.022f), wood, layer);
        }

        foreach (float side in new[] { -sx, sx })
        {
            Block(chair, "Rail", new Vector3(side, 0.2f, 0f), new Vector3(0.022f, 0.022f, 0.365f), wood, layer);
        }

        Block(chair, "BackSlat", new Vector3(0f, 0.87f, -sz), new Vector3(0.385f, TubSide, 0.022f), wood, layer);
        Block(chair, "BackSlat", new Vector3(0f, TubFadeAt, -sz), new Vector3(0.385f, 0.05f, 0.022f), wood, layer);

        BoxCollider fit = chair.AddComponent<BoxCollider>();
        fit.center = new Vector3(0f, FridgeDepth, 0f);
        fit.size = new Vector3(SmallChairWidth, SmallChairBackTop, SmallChairDepth);
    }

    /// <summary>
    ///     The bag in the allocated room
    /// </summary>
    private BeltBagItem BagForCell(int cell)
    {
        if (cell < 0 || cell >= MaxRooms || !slotUsed[cell])
        {
            return null;
        }

        NetworkManager net = NetworkManager.Singleton;
        if (net == null || net.SpawnManager == null)
        {
            return null;
        }

        // The Unity null check also drops objects that were destroyed but are still listed.
        return net.SpawnManager.SpawnedObjects.TryGetValue(bagInSlot[cell], out NetworkObject no) && no != null
            ? no.GetComponent<BeltBagItem>()
            : null;
    }

    private void UpdateShaking(HashSet<int> occupiedCells)
    {
        // dt is zero while paused, and the divisions below would blow up.
        float dt = Time.deltaTime;
        // No time passed, nothing to measure
        if (dt <= 0)
        {
            return;
        }
        // The value is -1 when the local player isn't visiting, so no camera shake fires.
        int mine = visit != null && WheelController.LocalPlayer != null ? CellAt(WheelController.LocalPlayer.transform.position) : -1;
        foreach (int cell in occupiedCells)
        {
            BeltBagItem bag = BagForCell(cell);
            if (!motion.TryGetValue(cell, out BagMotion state))
            {
                motion[cell] = state = new BagMotion();
            }

            if (bag == null) // can't find the bag for this cell
            {
                state.Tracking = false;
                continue;
            }

            Vector3 pos = bag.transform.position;
            // The first frame, or a jump of more than 5 m (25 is 5 squared), counts as a teleport.
            // Tracking restarts with zero motion, so it never reads as a jolt.
            if (!state.Tracking || (pos - state.LastPosition).sqrMagnitude > 25f)
            {
                state.Tracking = true;
                state.LastPosition = pos;
                state.Acceleration = state.Velocity = Vector3.zero;
                continue;
            }

            // Velocity from the bag's movement since last frame, and how much it changed.
            Vector3 velocity = (pos - state.LastPosition) / dt;
            // This is the change in speed between two frames, in m/s. It is not divided by dt and
            // is compared directly against the jolt thresholds.
            Vector3 velocityChange = velocity - state.Velocity;
            float simVelocity = velocityChange.magnitude;

            // Acceleration, clamped and smoothed over a few frames.
            Vector3 measureAccel = Vector3.ClampMagnitude((velocity - state.Velocity) / dt, 150f);
            // A frame-rate-independent blend. At 60 fps, 1 - exp(-20/60) ≈ 0.28 of the gap closes
            // each frame.
            state.Acceleration = Vector3.Lerp(state.Acceleration, measureAccel, 1f - Mathf.Exp(-dt * 20f));
            state.LastPosition = pos;
            state.Velocity = velocity;

            // A damped pendulum, driven by the bag's horizontal acceleration and clamped to 0.6 rad.
            Vector2 downForce = new (state.Acceleration.x, state.Acceleration.z);
            // A damped pendulum with a 0.5 m arm: restoring g/0.5 times angle, damping 1.4 times
            // speed, driven against the horizontal acceleration. With g = 9.81 it swings at about
            // sqrt(19.6) ≈ 4.4 rad/s.
            state.SwingSpeed += (-(Physics.gravity.magnitude / SwingLength * state.Swing) - SwingDamping * state.SwingSpeed - downForce / SwingLength) * dt;
            state.Swing += state.SwingSpeed * dt;
            // 0.6 rad is about 34 degrees, the most the swing can reach.
            state.Swing = Vector2.ClampMagnitude(state.Swing, MaxSwing);

            if (bulbPivots.TryGetValue(cell, out Transform pivot) && pivot != null)
            {
                pivot.localRotation = Quaternion.Euler(-state.Swing.y * Mathf.Rad2Deg, 0f, state.Swing.x * Mathf.Rad2Deg);
            }

            // A held bag shakes less
            bool grabbed = bag.isHeld || bag.isPocketed || bag.playerHeldBy != null || bag.isHeldByEnemy;
            float mag = grabbed ? 0.4f : 1f;
            // Below 2 of acceleration there is no shake, and full shake comes at 27. Example: 14.5
            // gives 0.5, or 0.2 while held.
            float target = (Mathf.Clamp01((state.Acceleration.magnitude - 2f) / 25f) * mag);
            // The shake decays at 2 per second, so a full shake fades in 0.5 s. It never drops
            // below what the current acceleration asks for.
            state.Shake = Mathf.Max(target, Mathf.MoveTowards(state.Shake, 0f, dt * 2f));

            // A sudden change of speed while the bag isn't held is a jolt: full shake, a thud, and the
            // camera shakes for whoever is in this cell.
            if (!grabbed && simVelocity >= SmallJolt && Time.time >= state.NextJolt)
            {
                // A 0.35 s cooldown stops one bump from thudding on several frames in a row.
                state.NextJolt = Time.time + JoltCooldown;
                state.Shake = 1f;
                bool hard = simVelocity >= BigJolt;
                if (cell == mine && HUDManager.Instance != null)
                {
                    HUDManager.Instance.ShakeCamera(hard ? ScreenShakeType.Big : ScreenShakeType.Small);
                }

                Thump(cell, hard ? 0.7f : 0.4f);
            }
        }

        // Forget state when the bag is gone
        foreach (KeyValuePair<int, BagMotion> kv in motion)
        {
            // Cells without a bag keep their entry but are zeroed, and their bulb hangs straight
            // again.
            if (!occupiedCells.Contains(kv.Key))
            {
                kv.Value.Tracking = false;
                kv.Value.Shake = 0f;
                kv.Value.Swing = kv.Value.SwingSpeed = Vector2.zero;
                if (bulbPivots.TryGetValue(kv.Key, out Transform pivot) && pivot != null)
                {
                    pivot.localRotation = Quaternion.identity;
                }
            }
        }
    }

    /// <summary>
    ///     A small random offset while the cell's bag is shaking, in <paramref name="space" />'s frame.
    /// </summary>
    private Vector3 Rattle(int cell, Transform space)
    {
        if (!motion.TryGetValue(cell, out BagMotion state) || state.Shake < 0.05f)
        {
            return Vector3.zero;
        }

        // y only goes upward, so a rattled item lifts off its board and never sinks into it.
        Vector3 random = new (UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(0f, 1f), UnityEngine.Random.Range(-1f, 1f));
        Vector3 local = random * (FlipFlopTop * state.Shake);
        // Converted into the parent's frame, because the falling positions it is added to are in
        // that frame.
        return space != null ? space.InverseTransformVector(local) : local;
    }

    /// <summary>
    ///     A short synthesized thud at the cell. The clip is built once and shared by every thud there is.
    /// </summary>
    private void Thump(int cell, float volume)
    {
        if (thumpSound == null)
        {
            // The samples are laid out at 44100 per second, so 11025 of them span 0.25 s.
            const int n = 11025;
            float[] data = new float[n];
            float phase = 0f;
            for (int i = 0; i < n; i++)
            {
                // A low sine under a fast attack and an exponential decay.
                float t = (float)i / Rate;
                // The phase accumulates instead of using sin(2πft), so the pitch glide has no
                // jumps. t * 4 reaches 1 at the last sample.
                phase += 2f * Mathf.PI * Mathf.Lerp(65f, CellSize, t * 4f) / Rate;

                // The decay at the end is exp(-3.5), about 0.03, so the clip ends near silence.
                float a = Mathf.Clamp01(t / PipingRadius) * Mathf.Exp(-t * 14f);
                data[i] = Mathf.Sin(phase) * a * 0.8f;
            }

            thumpSound = AudioClip.Create("BagThump", n, 1, Rate, false);
            thumpSound.SetData(data, 0);
        }

        // Each thud gets its own object, destroyed after 0.6 s, which is longer than the 0.25 s
        // clip.
        GameObject go = new ("BagThump") { transform = { position = CellCenter(cell) + (Vector3.up * 1.2f) } };
        AudioSource source = go.AddComponent<AudioSource>();
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = 12f;
        if (sfxMixer != null)
        {
            source.outputAudioMixerGroup = sfxMixer;
        }

        source.PlayOneShot(thumpSound, volume);
        extraSounds.Add(source);
        Destroy(go, 0.6f);
    }

    /// <summary>The middle of the shelf's boards along x.</summary>
    private static float ShelfCenterX => -2.275f;

    private void BuildShelf(GameObject room, int cell, int layer)
    {
        EnsureWood();
        EnsurePaleWood();
        if (shelfBrass == null)
        {
            shelfBrass = NewMaterial(fabric.shader, "BagShelfBrass", null, new Color(0.55f, 0.45f, FridgeSignWidth), 0.45f);
            if (shelfBrass.HasProperty("_Metallic"))
            {
                shelfBrass.SetFloat("_Metallic", 0.7f);
            }
        }

        List<Collider> colliders = new ();

        float cx = ShelfCenterX;
        float top = BoardTops[^1];
        for (int i = 0; i < ShelfBoards; i++)
        {
            GameObject board = Block(room, $"ShelfBoard{i}", new Vector3(cx, BoardTops[i] - FridgeWall, 0f),
                new Vector3(ShelfDepth, BoardThickness, ShelfLength), wood, layer, true);
            colliders.Add(board.GetComponent<Collider>());
        }

        foreach (float z in new[] { -2.1f, DoorTall })
        {
            GameObject side = Block(room, "ShelfSide", new Vector3(cx, top / 2f, z), new Vector3(ShelfDepth, top, 0.05f), wood, layer,
                true);
            colliders.Add(side.GetComponent<Collider>());
        }

        ShelfDetail(room, top, layer);
        shelves[cell] = colliders;
    }

    /// <summary>
    ///     The shelf's smaller parts: a back panel with seams, a front edge with brass labels on every board, cleats and
    ///     braces under the upper boards, caps on the sides, a rail along the back and a base under the bottom board.
    /// </summary>
    private void ShelfDetail(GameObject room, float top, int layer)
    {
        void Quiet(GameObject shadow) { shadow.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off; }
        float x0 = -2.5f, x1 = x0 + ShelfDepth;
        float topZ = top, deep = 4.15f;

        // A back panel of the pale pine, with seams between its planks.
        Block(room, "ShelfBack", new Vector3(x0 + ScreamChance, topZ / 2f, 0f), new Vector3(0.02f, topZ, deep), paleWood, layer);
        for (int i = 1; i < 9; i++)
        {
            // Eight seams split the depth into nine equal planks.
            float z = -deep / 2f + deep * i / 9f;
            Quiet(Block(room, "ShelfBackSeam", new Vector3(x0 + 0.02f + 0.001f, topZ / 2f, z), new Vector3(0.002f, topZ, PipingRadius), wood,
                layer));
        }

        float pitch = 0.84f;

        // ---- Each board's front edge with a label per slot, and under the upper boards, cleats and braces. ----
        foreach (float topBoard in BoardTops)
        {
            Block(room, "ShelfEdge", new Vector3(x1 + 0.011f - FridgeDoorGap, topBoard - 0.04f, 0f),
                new Vector3(0.022f, TubSide, deep), wood, layer);
            for (int slot = 0; slot < SlotsPerBoard; slot++)
            {
                // Five slots of 0.84 span the 4.2 board exactly. These centres must match
                // SlotPosition.
                float z = -2.1f + (pitch * (slot + 0.5f));
                Quiet(Block(room, "ShelfLabel", new Vector3(x1 + 0.022f - 0.002f, topBoard - MugOuter, z), new Vector3(FridgeDoorGap, 0.028f, DialSpan),
                    shelfBrass, layer));
            }

            float below = topBoard - BoardThickness;
            // Cleats go only under boards above the lowest, on the four borders between slots.
            for (int slot = 1; slot < SlotsPerBoard && topBoard > BoardTops[0]; slot++)
            {
                float z = -2.1f + (pitch * slot);
                Block(room, "ShelfCleat", new Vector3(x0 + 0.02f + 0.015f, below - CushionThick, z), new Vector3(0.03f, 0.18f, 0.035f), wood, layer);

                // Braced diagonally underneath the cleat
                GameObject brace = Block(room, "ShelfBrace", new Vector3(x0 + 0.02f + DialSpan, below - 0.075f, z), new Vector3(0.2f, 0.028f, 0.03f),
                    wood, layer);
                brace.transform.localRotation = Quaternion.Euler(0f, 0f, CellSize);
                Quiet(brace);
            }
        }

        // ---- The tops of the sides are capped. ----
        foreach (float z in new[] { -2.1f, DoorTall })
        {
            Block(room, "ShelfSideCap", new Vector3(x0 + FridgeSignWidth, topZ + 0.015f, z), new Vector3(0.48f, 0.03f, CushionThick), wood, layer);
        }

        // ---- A rail along the back of the top. ----
        Block(room, "ShelfBackRail", new Vector3(x0 + 0.02f + 0.015f, topZ + 0.02f, 0f), new Vector3(0.03f, 0.04f, deep), wood, layer);

        // ---- A base filling the space under the bottom board. ----
        float bottom = BoardTops[0] - BoardThickness;
        Block(room, "ShelfBase", new Vector3((x0 + 0.02f + x1) / 2f, bottom / 2f, 0f), new Vector3(x1 - x0 - 0.02f, bottom, deep), wood,
            layer);
    }

    /// <summary>
    ///     Where a slot's item sits on the shelf: five slots across each board.
    /// </summary>
    private static Vector3 SlotPosition(int cell, int slot)
    {
        // Example: slot 7 is board 1, across 2, so z = -2.1 + 0.84 * 2.5 = 0.0 at that board's top
        // height.
        int board = slot / SlotsPerBoard;
        int across = slot - (board * SlotsPerBoard);
        float pitch = 0.84f; // 5 across along z
        float across0 = -2.1f + (pitch * (across + 0.5f));
        return CellCenter(cell) + new Vector3(ShelfCenterX, BoardTops[board], across0);
    }

    /// <summary>
    ///     Puts every occupied bag's items on the shelves of its room, and hides what's no longer shown.
    /// </summary>
    private void UpdateShelves(HashSet<int> occupiedCells)
    {
        bool wanted = Enabled && occupiedCells.Count > 0;

        // Rescan the bags when due, while anything is or was on show.
        if (wanted || displayed.Count > 0)
        {
            // Unscaled time, so rescans keep running while time scale is zero.
            if (Time.unscaledTime >= nextBagScan)
            {
                RescanBags();
            }
        }

        // These lists are reused every frame rather than allocated.
        keep.Clear();

        // The item the bag's hands are showing isn't shelved
        GrabbableObject skip = BagHands.Instance != null ? BagHands.Instance.HiddenItem : null;
        if (wanted)
        {
            foreach (BeltBagItem bag in allBags)
            {
                if (bag == null || bag.objectsInBag == null || bag.NetworkObject == null || !bag.NetworkObject.IsSpawned)
                {
                    continue;
                }

                int cell = SlotOf(bag);
                if (cell < 0 || !occupiedCells.Contains(cell) || !rooms.ContainsKey(cell))
                {
                    continue;
                }

                // Skipped items don't use up a slot. Past LiningTiles the rest go unshelved and
                // are hidden below. Keep LiningTiles at most 5 per board, or SlotPosition indexes
                // past BoardTops.
                int slot = 0;
                foreach (GrabbableObject item in bag.objectsInBag)
                {
                    if (item == null || item == skip || item.isHeld)
                    {
                        continue;
                    }

                    if (slot >= LiningTiles)
                    {
                        break;
                    }

                    Place(item, cell, slot++);
                    keep.Add(item);
                }
            }
        }

        // Hide whatever is no longer shelved
        stale.Clear();
        foreach (GrabbableObject item in displayed.Keys)
        {
            if (!keep.Contains(item))
            {
                stale.Add(item);
            }
        }

        foreach (GrabbableObject item in stale)
        {
            displayed.Remove(item);
            // Only items still in some bag and not held are hidden. Dropped or taken items are
            // left alone.
            if (item != null && !item.isHeld && InAnyBag(item))
            {
                Hide(item);
            }
        }
    }

    /// <summary>
    ///     Puts an item in a shelf slot of the cell.
    /// </summary>
    private void Place(GrabbableObject item, int cell, int slot)
    {
        PlaceAt(item, cell, SlotPosition(cell, slot));
    }

    private void PlaceAt(GrabbableObject item, int cell, Vector3 spot)
    {
        Item info = item.itemProperties;
        Vector3 want = spot + (Vector3.up * (info != null ? info.verticalOffset : 0.1f));
        // Falling positions are kept in the parent's local space when there is one.
        Vector3 local = item.transform.parent != null ? item.transform.parent.InverseTransformPoint(want) : want;

        // This runs on the first placement, or when the item moves to another cell's shelf.
        if (!displayed.TryGetValue(item, out int was) || was != cell)
        {
            displayed[item] = cell;
            item.EnablePhysics(true);
            item.floorYRot = LiesAcrossShelf(item) ? PocketStains : 0;
            item.reachedFloorTarget = false;
        }

        // Shake with the bag
        local += Rattle(cell, item.transform.parent);

        // Start and target are the same, so any fall between them ends on the shelf spot.
        item.hasHitGround = true;
        item.fallTime = 1f;
        item.startFallingPosition = local;
        item.targetFloorPosition = local;
    }

    /// <summary>
    ///     Whether the item, laid at its resting rotation, runs further along x than along z and further than a board is
    ///     deep, so it has to be turned to lie across the shelf.
    /// </summary>
    private static bool LiesAcrossShelf(GrabbableObject item)
    {
        Item info = item.itemProperties;
        if (info == null)
        {
            return false;
        }

        Quaternion rotation = Quaternion.Euler(info.restingRotation.x, info.floorYOffset + HomeArrivalYaw, info.restingRotation.z);
        Matrix4x4 from = item.transform.worldToLocalMatrix;
        Vector3 scale = item.transform.localScale;

        // Where are all of this object's meshes once placed
        float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
        foreach (MeshFilter mesh in item.GetComponentsInChildren<MeshFilter>())
        {
            if (mesh.sharedMesh == null)
            {
                continue;
            }

            MeshRenderer rend = mesh.GetComponent<MeshRenderer>();
            if (rend == null || !rend.enabled)
            {
                continue;
            }

            Bounds box = mesh.sharedMesh.bounds;
            // Mesh space to the item's own space, then the root scale and resting rotation are
            // applied.
            Matrix4x4 shape = from * mesh.transform.localToWorldMatrix;
            for (int c = 0; c < 8; c++)
            {
                // The three low bits of c pick the sign on each axis. Example: c = 5 gives (+, -,
                // +).
                Vector3 corner = box.center + Vector3.Scale(box.extents, new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                Vector3 placed = rotation * Vector3.Scale(scale, shape.MultiplyPoint3x4(corner));
                minX = Mathf.Min(minX, placed.x);
                maxX = Mathf.Max(maxX, placed.x);
                minZ = Mathf.Min(minZ, placed.z);
                maxZ = Mathf.Max(maxZ, placed.z);
            }
        }

        // Still inverted means no enabled mesh was found.
        if (minX > maxX)
        {
            return false;
        }

        float run = maxX - minX, wide = maxZ - minZ;
        // 0.45 is the boards' depth along x. Example: run 0.6 and wide 0.2 gets turned.
        return run > wide && run > 0.45f;
    }

    /// <summary>
    ///     Put the item somewhere that is never going to be walked through, and stop it acting the way a real one would.
    /// </summary>
    private static void Hide(GrabbableObject item)
    {
        item.EnablePhysics(false);
        // Both points are set the same, so the item stays there instead of falling.
        item.startFallingPosition = HiddenItemPosition;
        item.targetFloorPosition = HiddenItemPosition;
    }

    private static bool InAnyBag(GrabbableObject item)
    {
        foreach (BeltBagItem bag in allBags)
        {
            if (bag != null && bag.objectsInBag != null && bag.objectsInBag.Contains(item))
            {
                return true;
            }
        }

        return false;
    }
}
