/*
 * Builds and runs the secret parts of a bag's interior room and the shelf that shows the bag's
 * contents. Cut edges, dashed outlines and a chair are built once. KnifeSwung counts hits to open
 * a doorway or the tunnel wall behind it, and UpdateSecretRooms shows the matching walls each
 * frame. UpdateShaking follows each occupied cell's bag from frame to frame to swing its bulb,
 * rattle shelf items and play thumps. UpdateShelves steers bag items onto shelf slots. Most state
 * is kept per cell index (0 to 7 for bag slots), and ShelfLook must run before HandleShelfInteract
 * because interact reads the flags that look sets.
 */
using System;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// Adds frayed tufts along both jambs and the lintel on two faces of an opening, plus four
        /// torn flaps hanging from the lintel on the room face; all use the shared cutEdge
        /// material.
        /// </summary>
        private void BuildCutEdges(GameObject open, int layer,
                                   float roomFace, float farFace, float centerZ, float width, float tall,
                                   int seed)
        {
            // cutEdge must exist before any Block call below uses it.
            EnsureCutEdge();
            // A fixed seed gives the same tuft sizes, spacing and tilts every time the opening is
            // rebuilt with that seed.
            System.Random rng = new System.Random(seed);

            float doorLow = centerZ - width / 2f;

            // Uniform value from a up to b, drawn from the seeded generator so the order of calls
            // decides every value.
            float Range(float a, float b) => a + (float)rng.NextDouble() * (b - a);

            // With sideEdge, tufts climb a jamb at z, offset by half their thickness in the
            // direction of into; otherwise they run along the lintel at height tall from doorLow
            // across width, and z and into are ignored.
            void Fray(float x, bool sideEdge, float z, float into)
            {
                float length = sideEdge ? tall : width;
                // Steps of 2.5 to 5.5 cm, so a jamb about 2 m tall gets roughly 36 to 79 tufts,
                // with 1 cm left bare at each end.
                for (float d = 0.01f; d < length - 0.01f; d += Range(0.025f, 0.055f))
                {
                    float thick = Range(0.006f, 0.022f);
                    float reach = Range(0.018f, 0.045f);
                    Vector3 at = sideEdge
                        ? new Vector3(x, d, z + into * thick / 2f)
                        : new Vector3(x, tall - thick / 2f, doorLow + d);
                    // The tuft is thin in x (RugThick) and long across the edge it sticks out
                    // from: reach runs vertical on a jamb and along z on the lintel.
                    Vector3 size = sideEdge ? new Vector3(RugThick, reach, thick) : new Vector3(RugThick, thick, reach);

                    GameObject tuft = Block(open, "CutTuft", at, size, cutEdge, layer, false);
                    tuft.transform.localRotation = Quaternion.Euler(Range(-25f, 25f), Range(-10f, 10f), Range(-20f, 20f));
                    NoShadow(tuft);
                }
            }

            float top = centerZ + width / 2f;
            // Each face is moved 2 mm in opposite directions so the tufts stand just off the two
            // wall surfaces.
            foreach (float face in new[] { roomFace - 0.002f, farFace + 0.002f })
            {
                // into is 1 at the low jamb and -1 at the high one, so both rows lean toward the
                // middle of the opening.
                Fray(face, true, doorLow, 1f);
                Fray(face, true, top, -1f);
                Fray(face, false, 0f, 0f);
            }

            // Fixed z positions spread across the opening, from near the low jamb to near the high
            // one.
            foreach (float z in new[] { doorLow + 0.12f, centerZ - 0.08f, centerZ + 0.20f, top - 0.10f })
            {
                float hang = Range(0.06f, 0.12f);
                float reach = Range(0.07f, 0.16f);
                // Centering at tall - reach/2 + 0.01 puts each flap's top edge 1 cm above the
                // lintel so it hangs down from it.
                GameObject run = Block(open, "TornFlap",
                    new Vector3(roomFace - 0.008f, tall - reach / 2f + 0.01f, z),
                    new Vector3(0.01f, reach, hang), cutEdge, layer, false);
                run.transform.localRotation = Quaternion.Euler(Range(-12f, 12f), 0f, Range(8f, 22f));
                NoShadow(run);
            }
        }

        // One shared material, copied from the wallpaper and made a little darker.
        private void EnsureCutEdge()
        {
            // Built once and reused for every opening.
            if (cutEdge != null) return;

            // The copy leaves the wallpaper material itself untouched.
            cutEdge = new Material(fabric) { name = "BagRoomCutEdge", hideFlags = HideFlags.HideAndDontSave };
            Color deeper = new Color(0.62f, 0.62f, 0.68f);
            // Shaders with _BaseColor are tinted through that property, others through the main
            // color; white becomes (0.62, 0.62, 0.68), slightly bluer as well as darker.
            if (cutEdge.HasProperty("_BaseColor")) cutEdge.SetColor("_BaseColor", cutEdge.GetColor("_BaseColor") * deeper);
            else cutEdge.color *= deeper;
        }

        /// <summary>
        /// Draws three sides of a door (two jambs and the lintel, no sill) as dashes on the plane x
        /// = face, under a new object parented to the room, and returns that object so the caller
        /// can show or hide it.
        /// </summary>
        private GameObject BuildDoorOutline(GameObject room, float face, float centerZ, float width, float tall, int layer)
        {
            // The seam material is created on first use and shared by every outline.
            if (seam is null)
                seam = NewMaterial(fabric.shader, "BagRoomSeam", null, new Color(0.16f, 0.20f, 0.30f), 0.10f);

            GameObject outline = new GameObject("SecretOutline") { layer = layer };

            // A dashed line, not a solid one.
            void Dashes(Vector3 from, Vector3 to)
            {
                const float dash = 0.085f;
                float length = Vector3.Distance(from, to);
                // Dashes are spaced about 8.5 cm apart; a 1.98 m jamb gives round(23.3) = 23
                // dashes, and a very short line still gets one.
                int count = Mathf.Max(1, Mathf.RoundToInt(length / dash));
                Vector3 step = (to - from) / count;
                // Each dash is 5 cm long along the line and SeamWidth across it, so the
                // orientation follows whichever of y and z changes more.
                bool vertical = Mathf.Abs(to.y - from.y) > Mathf.Abs(to.z - from.z);
                for (int i = 0; i < count; i++)
                {
                    // Each dash sits at the middle of its segment, so the ends of the line are
                    // left slightly short.
                    Vector3 at = from + step * (i + 0.5f);
                    Vector3 size = vertical
                        ? new Vector3(0.002f, 0.05f, SeamWidth)
                        : new Vector3(0.002f, SeamWidth, 0.05f);
                    GameObject dashPiece = Block(outline, "Dash", at, size, seam, layer, false);
                    NoShadow(dashPiece);
                }
            }

            // Parented without keeping world position, so the outline takes its place from the
            // room's transform.
            outline.transform.SetParent(room.transform, false);
            float left = centerZ - width / 2f;
            float right = centerZ + width / 2f;
            // The jambs start 2 cm above the floor.
            Dashes(new Vector3(face, 0.02f, left), new Vector3(face, tall, left));
            Dashes(new Vector3(face, 0.02f, right), new Vector3(face, tall, right));
            Dashes(new Vector3(face, tall, left), new Vector3(face, tall, right));

            return outline;
        }

        /// <summary>
        /// Three knife hits on the same target within 10 seconds open the doorway, or, once that is
        /// open, the tunnel wall behind it.
        /// </summary>
        internal void KnifeSwung(PlayerControllerB player)
        {
            // Only while visiting a room and with a camera to aim from.
            if (visit == null || player.gameplayCamera == null) return;

            int slot = SlotOf(CurrentBag);
            int cell = CellAt(player.transform.position);
            Secret secret;
            // The player must stand in the cell of a bag in a used slot that has a secret wall.
            if (slot < 0 || cell < 0 || !secrets.TryGetValue(cell, out secret) || secret.Wall == null) return;

            Transform look = player.gameplayCamera.transform;
            // A 1.6 m ray from the camera that only hits the RoomLayer and ignores triggers.
            if (!Physics.Raycast(look.position, look.forward, out RaycastHit hit, 1.6f,
                                 1 << RoomLayer, QueryTriggerInteraction.Ignore)) return;

            // Hit position relative to the cell centre, used for the size checks below.
            Vector3 local = hit.point - CellCenter(cell);
            int target;

            if (!SecretOpenNow(slot))
            {
                // The doorway.
                if (hit.collider.gameObject != secret.Wall) return;
                // The hit must lie within 0.5 m in z of -0.95 and no higher than DoorTall, which
                // is the doorway's area.
                if (Mathf.Abs(local.z - (-0.95f)) > 0.5f || local.y > DoorTall) return;
                target = 0;
            }
            else
            {
                // The tunnel wall behind the opened doorway.
                if (NoLore || TunnelOpen(slot) || secret.TunnelWall == null || hit.collider.gameObject != secret.TunnelWall) return;
                // The tunnel mouth is checked the same way, a bit wider (0.575 m) and up to
                // MouthTall.
                if (Mathf.Abs(local.z - (-0.95f)) > 0.575f || local.y > MouthTall) return;
                target = 1;
            }

            // CUT THREE TIMES
            float now = Time.time;
            // The count restarts when the slot or target changes or 10 s have passed since the
            // first cut; cuts at 0, 4 and 9 s open, but cuts at 0, 4 and 11 s leave the count at
            // 1.
            if (cutSlot != slot || cutTarget != target || now - firstCut > 10f)
            { cuts = 0; cutSlot = slot; cutTarget = target; firstCut = now; }

            if (++cuts < 3) return;

            // Setting cutSlot to -1 makes the next swing start a fresh count.
            cuts = 0; cutSlot = -1;
            if (target == 0) SetSecret(slot, true);
            else SetTunnel(slot, true);
        }

        /// <summary>
        /// Plays the ripping clip at the wall's face, 1.1 m above the cell centre and at z -0.95
        /// from it.
        /// </summary>
        private void Ripped(int cell, GameObject wall)
        {
            if (rippingClip == null || wall == null) return;
            Vector3 c = CellCenter(cell);
            Collider collider = wall.GetComponent<Collider>();
            // Uses the collider bounds only while the wall is active in the hierarchy; otherwise
            // it uses the wall transform's x.
            float faceX = collider != null && wall.activeInHierarchy
                ? collider.bounds.center.x
                : wall.transform.position.x;
            PlayAt(new Vector3(faceX, c.y + 1.1f, c.z + -0.95f), rippingClip);
        }

        /// <summary>
        /// Runs every frame to match each secret's walls, outlines and room to whether its doorway
        /// and tunnel are open.
        /// </summary>
        private void UpdateSecretRooms(HashSet<int> occupiedCells)
        {
            foreach (KeyValuePair<int, Secret> pair in secrets)
            {
                Secret secret = pair.Value;
                if (secret.Wall == null || secret.OpenWall == null || secret.Room == null) continue;

                // The key counts as a bag slot only in 0 to 7 and while that slot is used;
                // otherwise the id is 0.
                ulong forBag = pair.Key >= 0 && pair.Key < 8 && slotUsed[pair.Key] ? bagInSlot[pair.Key] : 0;
                // A different bag in the slot sets both shown states back to null, so the next
                // checks apply the state again without a ripping sound.
                if (forBag != secret.ShownFor)
                {
                    secret.ShownFor = forBag;
                    secret.Shown = secret.TunnelShown = null;
                }

                bool isOpen = SecretOpenNow(pair.Key);
                if (secret.Shown != isOpen)
                {
                    // The sound plays only on a change from known-closed to open, not on the first
                    // sync or after a bag change.
                    if (isOpen && secret.Shown == false) Ripped(pair.Key, secret.Wall);
                    secret.Shown = isOpen;
                    // The closed wall and its outline are the reverse of the open wall and the
                    // secret room.
                    secret.Wall.SetActive(!isOpen);
                    if (secret.Outline != null) secret.Outline.SetActive(!isOpen);
                    secret.OpenWall.SetActive(isOpen);
                    secret.Room.SetActive(isOpen);
                }

                if (secret.TunnelWall != null && secret.TunnelWay != null)
                {
                    bool falls = TunnelOpen(pair.Key);
                    if (secret.TunnelShown != falls)
                    {
                        // Same rule as for the doorway: sound only when a known-closed tunnel
                        // opens.
                        if (falls && secret.TunnelShown == false) Ripped(pair.Key, secret.TunnelWall);
                        secret.TunnelShown = falls;
                        secret.TunnelWall.SetActive(!falls);
                        secret.TunnelWay.SetActive(falls);
                    }

                    // The tunnel outline shows only while the tunnel is closed and NoLore is off;
                    // it is set only when it differs.
                    if (secret.TunnelOutline != null)
                        if (secret.TunnelOutline.activeSelf != (!falls && !NoLore))
                            secret.TunnelOutline.SetActive(!falls && !NoLore);
                }
            }

            // activeSelf equal to NoLore means the tape is in the wrong state, so it is shown when
            // lore is on and hidden when it is off.
            foreach (Tape t in tapes.Values)
                if (t.Root != null && t.Root.gameObject.activeSelf == NoLore) t.Root.gameObject.SetActive(!NoLore);
        }

        /// <summary>
        /// Builds a small wooden chair in the secret room, turned -45 degrees, near the far corner
        /// from inner.
        /// </summary>
        private void BuildSecretChair(GameObject secret, float inner, int layer)
        {
            EnsureWood();
            Vector3 chairClear = new Vector3(inner + 2.00f - 0.36f, 0f, -1.69f);
            GameObject chair = Group(secret, "SmallChair", chairClear, -45f, layer);

            // rail is the legs' x offset from the middle and rim their z offset; the back legs and
            // back slats sit at -rim.
            float rail = 0.1925f, rim = 0.1825f;

            Block(chair, "Seat", new Vector3(0, 0.4325f, 0), new Vector3(SmallChairWidth, 0.035f, 0.4f), wood, layer);
            foreach (float x in new[] { -rail, rail })
            {
                Block(chair, "FrontLeg", new Vector3(x, 0.2075f, rim), new Vector3(0.035f, 0.415f, 0.035f), wood, layer);
                Block(chair, "BackLeg", new Vector3(x, 0.46f, -rim), new Vector3(0.035f, SmallChairBackTop, 0.035f), wood, layer);
            }
            foreach (float z in new[] { -rim, rim })
                Block(chair, "Rail", new Vector3(0, 0.14f, z), new Vector3(0.385f, 0.022f, 0.022f), wood, layer);
            foreach (float x in new[] { -rail, rail })
                Block(chair, "Rail", new Vector3(x, 0.2f, 0), new Vector3(0.022f, 0.022f, 0.365f), wood, layer);
            Block(chair, "BackSlat", new Vector3(0, 0.87f, -rim), new Vector3(0.385f, 0.08f, 0.022f), wood, layer);
            Block(chair, "BackSlat", new Vector3(0, 0.65f, -rim), new Vector3(0.385f, 0.05f, 0.022f), wood, layer);

            // One box over the seat's width, SmallChairBackTop high and 0.4 deep gives the whole
            // chair a single simple collider.
            BoxCollider body = chair.AddComponent<BoxCollider>();
            body.center = new Vector3(0f, 0.46f, 0f);
            body.size = new Vector3(SmallChairWidth, SmallChairBackTop, 0.4f);
        }

        /// <summary>
        /// Looks up the spawned network object whose id is stored for the cell; null for a cell
        /// outside 0 to 7, an unused slot, no network manager, or an id that is not spawned.
        /// </summary>
        private BeltBagItem BagForCell(int cell)
        {
            if (cell < 0 || cell >= 8 || !slotUsed[cell]) return null;
            NetworkManager net = NetworkManager.Singleton;
            if (net == null || net.SpawnManager == null) return null;
            if (!net.SpawnManager.SpawnedObjects.TryGetValue(bagInSlot[cell], out NetworkObject no) || no == null) return null;
            return no.GetComponent<BeltBagItem>();
        }

        // ---------------------------------------------------------------------
        //  REACTIONS TO THE BAG ITSELF
        // ---------------------------------------------------------------------
        private void UpdateShaking(HashSet<int> occupiedCells)
        {
            // A zero frame time, such as when paused, would divide by zero below.
            float dt = Time.deltaTime;
            if (dt <= 0f) return;

            // The local player's cell, only while visiting; used to shake the camera only for
            // whoever stands in that bag's room.
            int present = visit != null && WheelController.LocalPlayer != null
                        ? CellAt(WheelController.LocalPlayer.transform.position)
                        : -1;

            foreach (int cell in occupiedCells)
            {
                BeltBagItem bag = BagForCell(cell);
                // Motion state is made per cell the first time it is needed.
                if (!motion.TryGetValue(cell, out BagMotion m)) motion[cell] = m = new BagMotion();

                // Without a bag the tracking stops, so the next frame that finds it starts over
                // with no speed.
                if (bag == null) { m.Tracking = false; continue; }

                Vector3 now = bag.transform.position;

                // A bag that jumps a long way in one frame is picked up again from where it now is.
                if (!m.Tracking || (now - m.LastPosition).sqrMagnitude > 25f)
                {
                    m.Tracking = true;
                    m.LastPosition = now;
                    m.Velocity = Vector3.zero;
                    m.Acceleration = Vector3.zero;
                    continue;
                }
                // Speed is the change in position over this frame.
                Vector3 velocity = (now - m.LastPosition) / dt;

                // jolt is the change in speed per second; step is the raw speed change in m/s,
                // used for thumps.
                Vector3 jolt = (velocity - m.Velocity) / dt;
                float step = (velocity - m.Velocity).magnitude;
                // Limited to 150 m/s² before smoothing.
                Vector3 rawAcceleration = Vector3.ClampMagnitude(jolt, 150f);
                // Smoothing at rate 20 per second does not depend on frame rate: at 60 fps, dt is
                // about 0.0167 and each frame moves 1 - e^-0.333, about 28%, toward the new value.
                m.Acceleration = Vector3.Lerp(m.Acceleration, rawAcceleration, 1f - Mathf.Exp(-dt * 20f));

                m.LastPosition = now;
                m.Velocity = velocity;

                // The hanging bulb swings as a damped pendulum driven by the bag's sideways acceleration.
                Vector2 lateral = new Vector2(m.Acceleration.x, m.Acceleration.z);
                // A pendulum 0.5 m long: the restoring term is g/0.5, about 19.6 per radian (a
                // swing of roughly 1.4 s), damping is 1.4, and the bag's sideways acceleration
                // pushes it the other way; speed is updated before the angle.
                m.SwingSpeed += (-(Physics.gravity.magnitude / 0.5f) * m.Swing
                               - 1.4f * m.SwingSpeed
                               - lateral / 0.5f) * dt;
                m.Swing += m.SwingSpeed * dt;
                // The swing is held within 0.6 rad, about 34 degrees.
                m.Swing = Vector2.ClampMagnitude(m.Swing, 0.6f);

                // Swing x tilts about the z axis and swing y, negated, about the x axis.
                if (bulbPivots.TryGetValue(cell, out Transform pivot) && pivot != null)
                    pivot.localRotation = Quaternion.Euler(-m.Swing.y * Mathf.Rad2Deg, 0f, m.Swing.x * Mathf.Rad2Deg);

                // Being carried waggles it, a LITTLE.
                bool held = bag.isHeld || bag.isPocketed || bag.playerHeldBy != null || bag.isHeldByEnemy;
                // 0 at 2 m/s² or less, full at 27 m/s²; 14.5 m/s² gives 0.5, or 0.2 while the bag
                // is carried.
                float carried = Mathf.Clamp01((m.Acceleration.magnitude - 2f) / 25f) * (held ? 0.4f : 1f);

                // Shake fades by 2 per second but never drops below the carried level.
                m.Shake = Mathf.Max(carried, Mathf.MoveTowards(m.Shake, 0f, dt * 2f));

                // Only a sudden speed change of 2.5 m/s or more while nobody holds the bag counts
                // as a knock.
                bool somethingMoved = !held && step >= 2.5f;
                // Knocks are limited to one every 0.35 s; each sets shake to full.
                if (somethingMoved && Time.time >= m.NextJolt)
                {
                    m.NextJolt = Time.time + 0.35f;
                    m.Shake = 1f;
                    // A change of 6 m/s or more is hard and thumps at 0.7 instead of 0.4.
                    bool hard = step >= 6f;
                    if (cell == present && HUDManager.Instance != null)
                        HUDManager.Instance.ShakeCamera(hard ? ScreenShakeType.Small : ScreenShakeType.Big);
                    Thump(cell, hard ? 0.7f : 0.4f);
                }
            }

            // Cells no longer occupied are reset and their bulb hangs straight, so a later visit
            // starts from rest.
            foreach (KeyValuePair<int, BagMotion> pair in motion)
                if (!occupiedCells.Contains(pair.Key))
                {
                    pair.Value.Tracking = false;
                    pair.Value.Shake = 0f;
                    pair.Value.Swing = pair.Value.SwingSpeed = Vector2.zero;
                    if (bulbPivots.TryGetValue(pair.Key, out Transform p) && p != null) p.localRotation = Quaternion.identity;
                }
        }

        /// <summary>
        /// Random offset up to 1.8 cm per axis, scaled by the cell's shake and only upward in y;
        /// nothing below shake 0.05.
        /// </summary>
        private Vector3 Rattle(int cell, Transform space)
        {
            if (!motion.TryGetValue(cell, out BagMotion m) || m.Shake < 0.05f) return Vector3.zero;

            Vector3 world = new Vector3(UnityEngine.Random.Range(-1f, 1f), UnityEngine.Random.Range(0f, 1f), UnityEngine.Random.Range(-1f, 1f))
                          * (0.018f * m.Shake);
            // Turned into a vector in the given transform's space, because Place works in the item
            // parent's space.
            return space != null ? space.InverseTransformVector(world) : world;
        }

        private void Thump(int cell, float volume)
        {
            // The clip is made once: a quarter second of mono samples at Rate.
            if (thumpSound == null)
            {
                int length = (int)(Rate * 0.25f);
                float[] data = new float[length];
                float phase = 0f;
                for (int i = 0; i < length; i++)
                {
                    float t = i / (float)Rate;
                    // Pitch falls from 65 to 40 Hz over the clip (t*4 reaches 1 at 0.25 s); adding
                    // to the phase keeps the wave continuous while the pitch changes.
                    phase += 2f * Mathf.PI * Mathf.Lerp(65f, 40f, t * 4f) / Rate;
                    // Rises over 6 ms, then decays by e^-14t, so the end of the clip is near
                    // silent.
                    float env = Mathf.Clamp01(t / 0.006f) * Mathf.Exp(-t * 14f);
                    data[i] = Mathf.Sin(phase) * env * 0.8f;
                }
                thumpSound = AudioClip.Create("BagThump", length, 1, Rate, false);
                thumpSound.SetData(data, 0);
            }

            // Each thump gets its own source 1.2 m above the cell centre, destroyed after 0.6 s,
            // after the 0.25 s clip ends.
            GameObject small = new GameObject("BagThump");
            small.transform.position = CellCenter(cell) + Vector3.up * 1.2f;
            AudioSource source = small.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            // Linear rolloff: full volume within 2 m, fading to nothing at 12 m.
            source.minDistance = 2f;
            source.maxDistance = 12f;
            if (sfxMixer != null) source.outputAudioMixerGroup = sfxMixer;
            source.PlayOneShot(thumpSound, volume);
            extraSounds.Add(source);
            Destroy(small, 0.6f);
        }

        // ---------------------------------------------------------------------
        //  THE BAG'S CONTENTS
        // ---------------------------------------------------------------------

        private static float ShelfCenterX => -2.275f;

        /// <summary>
        /// Builds three solid boards and two end sides at x ShelfCenterX, and keeps their colliders
        /// per cell so ShelfLook can tell when the crosshair is on this shelf.
        /// </summary>
        private void BuildShelf(GameObject room, int cell, int layer)
        {
            EnsureWood();

            var list = new List<Collider>();
            float cx = ShelfCenterX;

            // The sides reach the top board's height; BoardTops needs at least three entries for
            // the loop below.
            float height = BoardTops[BoardTops.Length - 1];
            for (int i = 0; i < 3; i++)
            {
                GameObject plank = Block(room, $"ShelfBoard{i}", new Vector3(cx, BoardTops[i] - FridgeWall, 0f),
                                         new Vector3(0.45f, 0.05f, 4.2f), wood, layer, solid: true);
                list.Add(plank.GetComponent<Collider>());
            }

            // The two sides, standing at both ends of the boards.
            foreach (float z in new[] { -2.1f, 2.1f })
            {
                // Each side is 10 cm taller than the top board, centered at half that height so it
                // stands on the floor.
                GameObject side = Block(room, "ShelfSide", new Vector3(cx, (height + 0.1f) / 2f, z),
                                        new Vector3(0.45f, height + 0.1f, 0.05f), wood, layer, solid: true);
                list.Add(side.GetComponent<Collider>());
            }

            // Replaces any earlier collider list for this cell.
            shelves[cell] = list;
        }

        /// <summary>
        /// Five slots per row and one row per board; pitch 0.84 fills the 4.2 m board, so column 0
        /// is at z -1.68 and column 4 at 1.68, and slot 7 is row 1, column 2, at z 0.
        /// </summary>
        private static Vector3 SlotPosition(int cell, int slot)
        {
            int row = slot / 5, col = slot % 5;

            float pitch = 0.84f;

            float z = -2.1f + pitch * (col + 0.5f);
            return CellCenter(cell) + new Vector3(ShelfCenterX, BoardTops[row], z);
        }

        // What goes on the shelves, kept in step with the bag every frame.
        private void UpdateShelves(HashSet<int> occupiedCells)
        {
            // Shelves are filled only while enabled and someone is in a room.
            bool playing = Enabled && occupiedCells.Count > 0;

            // Bags are scanned again once nextBagScan is reached, also while items are still
            // displayed so they can be cleared.
            if (playing || displayed.Count > 0)
                if (Time.unscaledTime >= nextBagScan) RescanBags();

            // keep is rebuilt each frame from the items placed this frame.
            keep.Clear();

            // Whatever BagHands is holding back belongs to a bag in hand, not to the rooms.
            GrabbableObject hidden = BagHands.Instance != null ? BagHands.Instance.HiddenItem : null;

            if (playing)
                foreach (BeltBagItem bag in allBags)
                {
                    if (bag == null || bag.objectsInBag == null) continue;
                    // Bags whose network object is missing or not spawned are skipped.
                    if (bag.NetworkObject == null || !bag.NetworkObject.IsSpawned) continue;

                    int cell = SlotOf(bag);
                    if (cell < 0 || !occupiedCells.Contains(cell)) continue;
                    if (!rooms.ContainsKey(cell)) continue;

                    // The slot number counts only placed items, so gaps close up; 15 matches three
                    // rows of five.
                    int slot = 0;
                    foreach (GrabbableObject item in bag.objectsInBag)
                    {
                        if (item == null || item == hidden || item.isHeld) continue;
                        if (slot >= 15) break;

                        Place(item, cell, slot++);
                        keep.Add(item);
                    }
                }

            // Items displayed but not placed this frame are dropped from the display.
            stale.Clear();
            foreach (GrabbableObject item in displayed.Keys)
                if (!keep.Contains(item)) stale.Add(item);

            foreach (GrabbableObject item in stale)
            {
                displayed.Remove(item);
                // Only items still in some bag and not held are hidden; an item taken out of its
                // bag is left where it is.
                if (item != null && !item.isHeld && InAnyBag(item)) Hide(item);
            }
        }

        // Moves an item on to the shelf by changing where it is falling to, not by forcing it there.
        private void Place(GrabbableObject item, int cell, int slot)
        {
            Item props = item.itemProperties;

            // The item's verticalOffset lifts it to rest on the board; 0.1 is used when it has no
            // properties.
            Vector3 floor = SlotPosition(cell, slot) + Vector3.up * (props != null ? props.verticalOffset : 0.1f);

            // In the parent's space.
            Vector3 toward = item.transform.parent != null ? item.transform.parent.InverseTransformPoint(floor) : floor;

            // Re-laid only when it actually moves: this is called every frame.
            if (!displayed.TryGetValue(item, out int was) || was != cell)
            {
                displayed[item] = cell;
                item.EnablePhysics(true);
                item.floorYRot = LiesAcrossShelf(item) ? 90 : 0;
                item.reachedFloorTarget = false;
            }

            // The rattle is added every frame after that, so a shaking bag jiggles its items.
            toward += Rattle(cell, item.transform.parent);

            // Settled, not fallen.
            item.hasHitGround = true;
            item.fallTime = 1f;
            item.startFallingPosition = toward;
            item.targetFloorPosition = toward;
        }

        /// <summary>
        /// True when the item, turned as it rests plus 90 degrees of yaw, is longer in x than in z
        /// and more than 0.45 m long in x, which is the board's depth.
        /// </summary>
        private static bool LiesAcrossShelf(GrabbableObject item)
        {
            Item props = item.itemProperties;
            if (props == null) return false;

            Quaternion rotation = Quaternion.Euler(props.restingRotation.x, props.floorYOffset + 90f, props.restingRotation.z);

            // Every renderer, not just the first.
            Matrix4x4 toLocal = item.transform.worldToLocalMatrix;
            // Corners are scaled by the item's own scale.
            Vector3 ownScale = item.transform.localScale;

            // With no usable mesh the bounds stay inverted, and the minX <= maxX check returns
            // false.
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;

            foreach (MeshFilter filter in item.GetComponentsInChildren<MeshFilter>())
            {
                if (filter.sharedMesh == null) continue;
                MeshRenderer mr = filter.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled) continue;

                Bounds bounds = filter.sharedMesh.bounds;
                // Maps mesh-local points into the item's local space.
                Matrix4x4 meshInItem = toLocal * filter.transform.localToWorldMatrix;

                for (int c = 0; c < 8; c++)
                {
                    // Bits 1, 2 and 4 of c pick the sign on x, y and z; c = 5 gives the corner (+,
                    // -, +).
                    Vector3 corner = bounds.center + Vector3.Scale(bounds.extents,
                        new Vector3((c & 1) == 0 ? -1 : 1, (c & 2) == 0 ? -1 : 1, (c & 4) == 0 ? -1 : 1));
                    Vector3 p = rotation * Vector3.Scale(ownScale, meshInItem.MultiplyPoint3x4(corner));

                    minX = Mathf.Min(minX, p.x);
                    maxX = Mathf.Max(maxX, p.x);
                    minZ = Mathf.Min(minZ, p.z);
                    maxZ = Mathf.Max(maxZ, p.z);
                }
            }

            // An item on its side turns 90 degrees so its long side runs along the shelf.
            return (minX <= maxX) && (maxX - minX > maxZ - minZ) && (maxX - minX > 0.45f);
        }
        /// <summary>
        /// Turns physics off and parks the item at HiddenItemPosition by setting its fall targets
        /// there.
        /// </summary>
        private static void Hide(GrabbableObject item)
        {
            item.EnablePhysics(false);
            item.startFallingPosition = HiddenItemPosition;
            item.targetFloorPosition = HiddenItemPosition;
        }
        /// <summary>
        /// Searches every known bag's contents in turn.
        /// </summary>
        private static bool InAnyBag(GrabbableObject item)
        {
            foreach (BeltBagItem bag in allBags)
                if (bag != null && bag.objectsInBag != null && bag.objectsInBag.Contains(item))
                    return true;
            return false;
        }
        /// <summary>
        /// Hides every displayed item still in a bag and forgets both the displayed items and the
        /// shelf colliders.
        /// </summary>
        private void RestoreAllShelfItems()
        {
            foreach (GrabbableObject item in displayed.Keys)
                if (item != null && !item.isHeld && InAnyBag(item)) Hide(item);
            displayed.Clear();
            shelves.Clear();
        }

        // ---------------------------------------------------------------------
        //  THE MOUSE, IN THE ROOM
        // ---------------------------------------------------------------------
        private BeltBagItem CurrentBag => visit?.Bag;

        /// <summary>
        /// Clears both look flags, then sets one of them and a cursor tip for a displayed item of
        /// the current bag or for a shelf board while holding something.
        /// </summary>
        private void ShelfLook(PlayerControllerB player)
        {
            lookedAtItem = null;
            lookingAtShelf = false;

            BeltBagItem bag = CurrentBag;
            if (bag == null) return;

            Transform look = player.gameplayCamera.transform;
            // 3.5 m ray against GrabMask, ignoring triggers.
            if (!Physics.Raycast(look.position, look.forward, out RaycastHit hit, 3.5f,
                                 GrabMask, QueryTriggerInteraction.Ignore)) return;

            GrabbableObject item = hit.collider.GetComponentInParent<GrabbableObject>();
            // The item must be both displayed and in the visited bag.
            if (item != null && displayed.ContainsKey(item) && bag.objectsInBag.Contains(item))
            {
                lookedAtItem = item;
                player.cursorTip.text = "Take out " + BagRetrieval.ItemName(item) + " : [" + InteractKey() + "]";
                return;
            }

            int cell = SlotOf(bag);
            // The board must belong to the shelf in the visited bag's cell.
            if (!shelves.TryGetValue(cell, out List<Collider> planks) || !planks.Contains(hit.collider)) return;

            GrabbableObject held = player.currentlyHeldObjectServer;
            // Holding nothing, or the visited bag itself, gives no shelf prompt.
            if (held == null || held == bag) return;

            lookingAtShelf = true;
            string problem = BagRetrieval.CannotStore(held, inPocket: false);
            // A reason from CannotStore comes first, then a full bag at 15 items, then the store
            // prompt.
            player.cursorTip.text = problem ?? (bag.objectsInBag.Count >= 15 ? "The bag is full."
                                                                             : "Put " + BagRetrieval.ItemName(held) + " on shelf : [" + InteractKey() + "]");
        }

        // "Use" in the room works on whatever the crosshair is on.
        private bool HandleShelfInteract(PlayerControllerB player)
        {
            // Returns true when it used the press, so the caller can skip its usual handling.
            BeltBagItem bag = CurrentBag;
            BagHands grip = BagHands.Instance;
            if (bag == null || grip == null) return false;

            // Taking out comes before storing; bag contents are checked again because they may
            // have changed since the look.
            if (lookedAtItem != null && bag.objectsInBag.Contains(lookedAtItem))
            {
                ShowTip(grip.TakeOut(player, new BagEntry(bag, lookedAtItem)));
                return true;
            }

            if (lookingAtShelf && player.currentlyHeldObjectServer != null)
            {
                ShowTip(grip.StoreInto(player, bag));
                return true;
            }

            return false;
        }

        private static void ShowTip(string problem)
        {
            // A null result means no problem, so no tip is shown.
            if (problem != null && HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Belt Bag", problem);
        }
    }
}
