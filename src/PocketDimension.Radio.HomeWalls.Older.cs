using GameNetcodeStuff;
using System.Collections.Generic;
using UnityEngine;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// Per frame. Turns each radio on/off to match the cells with a body in
        /// them, swaps clips when the station changes, then applies the current
        /// volumes. Pausing rather than stopping is what lets a radio resume
        /// where it left off instead of restarting its clip.
        /// </summary>
        private void UpdateRadios(HashSet<int> occupiedCells)
        {
            foreach (KeyValuePair<int, AudioSource> r in radios)
            {
                AudioSource radio = r.Value;
                if (radio == null) continue;

                bool occupied = occupiedCells.Contains(r.Key);
                bool switchedOn = RadioOn(r.Key);

                // Clicks on a change of state, and only when someone is there
                // to hear it.
                if (radioWasOn.TryGetValue(r.Key, out bool was)
                    && was != switchedOn && occupied)
                {
                    Click(radio);
                }
                // Recorded every frame, so a radio seen for the first time has no earlier state
                // and never clicks.
                radioWasOn[r.Key] = switchedOn;

                int station = RadioStation(r.Key);
                // RadioStation must return an index inside stationClips.
                AudioClip clip = stationClips[station];
                if (radio.clip != clip)
                {
                    // Turning the dial reads as a station change; tuning in
                    // for the first time does not.
                    bool retuned = radioTuned.TryGetValue(r.Key, out int was_)
                                   && was_ != station;
                    // Stop rather than Pause, so the new station begins at position zero instead
                    // of carrying over the old clip's time.
                    radio.Stop();
                    radio.clip = clip;
                    if (retuned && occupied)
                    {
                        // Static between the two.
                        PlayAt(radio.transform.position, StaticClip(),
                               SitInFrontOfBack, 1f);
                    }
                }
                // Updated even when the clip is unchanged, so the next retune compares against the
                // last station in use.
                radioTuned[r.Key] = station;

                // The state above is still recorded for a station with no clip; such a radio stays
                // silent but keeps its on/off and tuning history.
                if (clip == null) continue;

                bool shouldPlay = occupied && switchedOn;
                if (shouldPlay && !radio.isPlaying)
                {
                    // A paused source keeps a position above zero and resumes from it; one that
                    // has never played, or was stopped when its clip was swapped, starts from the
                    // top.
                    if (radio.time > 0f) radio.UnPause();
                    else radio.Play();
                }
                else if (!shouldPlay && radio.isPlaying)
                {
                    radio.Pause();
                }
            }
        }

        /// <summary>
        /// Steps to the next station when the tuning key is pressed while
        /// looking at a switched-on radio.
        /// </summary>
        private void UpdateRadioTuning(PlayerControllerB player)
        {
            // Ignored while typing chat or in the terminal, so the key does nothing there.
            if (!lookingAtRadio || player == null || visit == null
                || player.isTypingChat || player.inTerminalMenu) return;

            UnityEngine.InputSystem.Keyboard keyboard =
                UnityEngine.InputSystem.Keyboard.current;
            if (keyboard == null
                || !keyboard[(UnityEngine.InputSystem.Key)VaultSegments].wasPressedThisFrame) return;

            int radio = SlotOf(CurrentBag);
            // Only a switched-on radio can be retuned, matching the prompt in RadioLook.
            if (radio < 0 || !RadioOn(radio)) return;

            // Wraps round: with four stations, the last steps back to 0. Stations.Length must be
            // above zero.
            SetStation(radio, (RadioStation(radio) + 1) % Stations.Length);
        }

        /// <summary>
        /// What a tuner does between stations: a short burst of filtered hiss.
        /// </summary>
        private static AudioClip StaticClip()
        {
            if (staticClip != null) return staticClip;

            // One-pole low-pass twice so it is hiss rather than full-range fuzz.
            float low = 0f;
            float low2 = 0f;
            // The filter state lives in the captured locals and the clip is cached, so that state
            // only ever feeds this one clip.
            return staticClip = Synth(
                "RadioStatic", 0.30f,
                (t, rng) =>
                {
                    float n = (float)rng.NextDouble() * 2f - 1f;
                    low += (n - low) * BubblesVolume;
                    low2 += (low - low2) * BubblesVolume;
                    // Fast in, and gone by the time the new clip starts.
                    float env = Mathf.SmoothStep(0f, 1f, t / 0.06f)
                                * Mathf.SmoothStep(0f, 1f,
                                                   (0.30f - t) / 0.15f);
                    return low2 * 1.6f * env;
                });
        }

        /// <summary>
        /// Whether the crosshair is on the current bag's radio; sets the tip
        /// if so.
        /// </summary>
        private bool RadioLook(PlayerControllerB player, Collider looked)
        {
            // A negative slot means the current bag has no slot, and the look is false.
            int radio = SlotOf(CurrentBag);
            lookingAtRadio = radio >= 0
                             && radioColliders.TryGetValue(radio, out Collider c)
                             && c == looked;

            if (lookingAtRadio)
            {
                player.cursorTip.text = RadioOn(radio)
                    ? $"Turn off radio : [{InteractKey()}]\n" +
                      $"Change station : [{(UnityEngine.InputSystem.Key)VaultSegments}]"
                    : $"Turn on radio : [{InteractKey()}]";
            }
            return lookingAtRadio;
        }

        /// <summary>Toggles the radio being looked at.</summary>
        private bool HandleRadioInteract()
        {
            if (!lookingAtRadio) return false;

            int radio = SlotOf(CurrentBag);
            if (radio < 0) return false;

            SetRadio(radio, !RadioOn(radio));
            return true;
        }

        /// <summary>A sharp little click at the radio.</summary>
        private void Click(AudioSource radio)
        {
            Click(radio.transform.position);
        }

        /// <summary>
        /// A click at an arbitrary spot. The clip is made once and shared.
        /// </summary>
        private void Click(Vector3 at)
        {
            if (clickSound == null)
            {
                int n = 1764;
                float[] clip = new float[n];
                // Fixed seed, so every click is the same noise.
                System.Random rng = new System.Random(7);
                for (int i = 0; i < n; i++)
                {
                    // Decays with a 176.4-sample constant, so the last of the 1764 samples, ten
                    // constants in, is down to about e^-10, roughly 0.00005.
                    float env = Mathf.Exp(-i / 176.40001f);
                    clip[i] = ((float)rng.NextDouble() * 2f - 1f) * env * 0.8f;
                }
                clickSound = AudioClip.Create("RadioClick", n, 1, Rate, false);
                clickSound.SetData(clip, 0);
            }

            GameObject holder = new GameObject("RadioClick")
            {
                transform = { position = at }
            };
            AudioSource src = holder.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            // Fully positional and silent past 9 m, so only those near the source hear it.
            src.maxDistance = 9f;
            // With no mixer group found, the click uses the default output.
            if (sfxMixer != null) src.outputAudioMixerGroup = sfxMixer;
            src.PlayOneShot(clickSound, 0.9f);
            // The entry outlives the holder destroyed below; after that Unity compares it equal to
            // null.
            extraSounds.Add(src);
            // Long enough for the click to finish.
            Destroy(holder, 0.5f);
        }

        /// <summary>
        /// Grabbed once from a real bag, so the click comes out of the same
        /// mixer group as the carried audio.
        /// </summary>
        private void FindSfxMixer(BeltBagItem anyBag)
        {
            // The first bag with an audio source fixes the mixer group; later calls do nothing.
            if (sfxMixer != null) return;
            if (anyBag != null && anyBag.bagAudio != null)
                sfxMixer = anyBag.bagAudio.outputAudioMixerGroup;
        }

        /// <summary>
        /// The extra interact prompt for a held bag. Null for anything that is
        /// not one, or when the feature is off.
        /// </summary>
        internal static string HeldBagTip(Item item)
        {
            if (!Enabled || item == null) return null;

            PlayerControllerB player = WheelController.LocalPlayer;
            // Only when the local player holds a bag whose itemProperties is exactly this item.
            if (player == null
                || !(player.currentlyHeldObjectServer is BeltBagItem bag
                     && bag.itemProperties == item)) return null;

            return $"Enter bag : [Hold {KeyName()}]";
        }

        // ------- fabric homes -------

        /// <summary>Where the home behind a cell stands.</summary>
        private static Vector3 HomeCenter(int cell)
        {
            return new Vector3(GridOrigin + cell * LiningSpacing, RoomHeight, HomeZ);
        }

        /// <summary>The cell whose home contains the point, or -1.</summary>
        internal static int HomeAt(Vector3 p)
        {
            // The height band and the 17.87 and 22.16 half-extents are fixed numbers, not derived
            // from RoomHeight, HomeScale or LiningSpacing, so changing any of those means checking
            // this box still covers the built room.
            if (p.y < 1495f || p.y > 1510f
                || Mathf.Abs(p.z - HomeZ) > 17.869999f) return -1;

            // Rounds to the nearest cell: a point 2.4 spacings past GridOrigin maps to cell 2, one
            // at 2.6 to cell 3. Only cells 0 to 7 count.
            int cell = Mathf.RoundToInt((p.x - GridOrigin) / LiningSpacing);
            if (cell < 0 || cell >= 8
                || Mathf.Abs(p.x - HomeCenter(cell).x) > 22.16f) return -1;

            return cell;
        }

        /// <summary>Where someone entering a home arrives.</summary>
        private static Vector3 HomeArrival(int cell)
        {
            return HomeCenter(cell) + new Vector3(-11.76175f, 0.1f, 0f);
        }

        /// <summary>
        /// Per frame. Builds the home for every cell a living player is in,
        /// and tears down homes nobody has been in for a while.
        /// </summary>
        private void UpdateHomes()
        {
            PlayerControllerB[] players = StartOfRound.Instance != null
                ? StartOfRound.Instance.allPlayerScripts : null;

            if (players != null)
            {
                foreach (PlayerControllerB player in players)
                {
                    if (player == null || !player.isPlayerControlled
                        || player.isPlayerDead) continue;

                    int used = HomeAt(player.transform.position);
                    if (used >= 0)
                    {
                        // Several players in one cell just refresh the same time.
                        homeLastUsed[used] = Time.unscaledTime;
                        EnsureHome(used);
                    }
                }
            }

            // Retired once unused for long enough, or never used at all.
            List<int> retired = null;
            // Collected first and removed afterwards, because removing from a Dictionary while
            // enumerating it throws.
            foreach (KeyValuePair<int, Home> h in homes)
            {
                // Times are unscaled, so pausing or slowing the game does not age a home. One last
                // used at 100 s goes on the first frame after 110 s; one with no entry goes at
                // once.
                if (homeLastUsed.TryGetValue(h.Key, out float when)
                    && Time.unscaledTime - when <= 10f)
                    continue;

                (retired ??= new List<int>()).Add(h.Key);
            }

            if (retired != null)
                foreach (int cell in retired)
                {
                    DropHomeNav(homes[cell]);
                    if (homes[cell].Root != null) Destroy(homes[cell].Root);
                    homes.Remove(cell);
                    homeLastUsed.Remove(cell);
                    // Forgetting the opened door means a home rebuilt later for this cell starts
                    // with its front door shut.
                    homeDoorOpened.Remove(cell);
                    homeDarkAt.Remove(cell);
                }
        }

        /// <summary>Tears down every home.</summary>
        private void DestroyHomes()
        {
            // Hiding is ended before any home is removed.
            if (Hiding) StopHiding(WheelController.LocalPlayer);

            homeDoorOpened.Clear();
            homeDarkAt.Clear();
            foreach (Home h in homes.Values)
            {
                DropHomeNav(h);
                if (h.Root != null) Destroy(h.Root);
            }
            homes.Clear();
            homeLastUsed.Clear();
        }

        private void EnsureHome(int cell)
        {
            // An entry whose Root has been destroyed counts as missing, so the home is rebuilt.
            if (homes.TryGetValue(cell, out Home existing)
                && existing.Root != null)
                return;

            if (NoLore) return;

            EnsureMaterials();
            EnsureCutEdge();
            EnsureLiningMaterials();
            EnsureLampMaterials();
            EnsurePoolMaterials();
            EnsureHomeMaterials();

            // Shared container, kept across scene loads.
            if (roomRoot == null)
            {
                roomRoot = new GameObject("BagOfHolding Pocket Dimension");
                // Kept across scene loads; every home is parented to it.
                DontDestroyOnLoad(roomRoot);
            }

            int layer = RoomLayer;
            GameObject home = new GameObject($"BagFabricHome{cell}")
            {
                layer = layer
            };
            home.transform.SetParent(roomRoot.transform, false);
            home.transform.position = HomeCenter(cell);
            home.transform.localScale = Vector3.one * HomeScale;

            // Softened acoustics, from a preset the engine ships.
            AudioReverbZone deadening = home.AddComponent<AudioReverbZone>();
            deadening.reverbPreset = AudioReverbPreset.Livingroom;
            deadening.minDistance = 22.88f;
            deadening.maxDistance = 28.599998f;

            Home built = new Home { Root = home };
            homeBuilding = built;
            // ShutFrontDoor and FakeWindow register their doorway, voids and windows on
            // homeBuilding, which is set only for the span of this build.
            try
            {
                // Seeded on the cell, so every machine builds the same room.
                BuildHome(home, new System.Random(4321 + cell * 7919), layer, cell);
            }
            finally
            {
                // Cleared even if BuildHome throws; the cell is then never recorded in homes, so
                // the next frame attempts the build again.
                homeBuilding = null;
            }
            // Recorded before the door event is replayed, so the replay sees a finished home.
            homes[cell] = built;

            // The front door was already opened before this home was built.
            if (homeDoorOpened.Contains(cell))
                HomeEventAlreadyHappened(built, cell);

            HostHomeKnife(cell, home);

            Plugin.Log.LogInfo(
                $"Built the fabric home behind room {cell}.");
        }

        // ------- construction helpers -------

        /// <summary>A doorway with an open door in it.</summary>
        private static Gap Door(float at, float into)
        {
            return new Gap(GapKind.Door, at, 0.9f,
                           0f, DoorTall, into);
        }

        /// <summary>An open archway.</summary>
        private static Gap Arch(float at, float width)
        {
            return new Gap(GapKind.Arch, at,
                           width, 0f, ClockHeight, 1f);
        }

        /// <summary>The front door, the way out.</summary>
        private static Gap FrontDoor(float at)
        {
            return new Gap(GapKind.Front, at, 1f,
                           0f, 2.15f, 1f);
        }

        /// <summary>A window opening.</summary>
        private static Gap Window(float at, float width = 1.2f,
                                  float bottom = 0.9f, float top = 2.1f)
            => new Gap(GapKind.Window, at, width, bottom, top, 1f);

        private void BuildHome(GameObject root, System.Random rng,
                               int layer, int cell)
        {
            // One run of wall, with any gaps cut out of it.
            void Wall(Vector3 a, Vector3 b, params Gap[] gaps)
                => HomeWallRun(root, a, b, layer, gaps);

            // Drawn first from the seeded rng, so window views start at a per-cell offset;
            // FakeWindow advances it by one per window.
            homeViewNext = rng.Next(6);

            float tall = HomeTall;
            float halfX = 12f;
            float halfZ = 9f;

            // Slightly over-long at the corners so the runs meet.
            float run = 2f * halfX + 2f * 0.15f;
            float run2 = 2f * halfZ + 2f * 0.15f;

            Block(root, "Floor", new Vector3(0f, -0.10f, 0f),
                  new Vector3(run, FloodDepth, run2),
                  fabric, layer, true);
            Block(root, "Ceiling", new Vector3(0f, tall + 0.10f, 0f),
                  new Vector3(run, FloodDepth, run2),
                  homeCeiling, layer, true);

            // Outer walls, with their windows and, on +x, the front door.
            Wall(new Vector3(-halfX, 0f, +halfZ), new Vector3(halfX, 0f, +halfZ),
                 Window(4f, top: DoorTall),
                 Window(12f, 1.4f, MouthWidth, DoorTall),
                 Window(18.5f, top: DoorTall));
            Wall(new Vector3(-halfX, 0f, -halfZ), new Vector3(halfX, 0f, -halfZ),
                 Window(2.2f, 1f, 0.9f, DoorTall),
                 Window(10f, 0.6f, StrandedAfter, 2.05f),
                 Window(15f, top: DoorTall),
                 Window(21f, top: DoorTall));
            Wall(new Vector3(-halfX, 0f, -halfZ), new Vector3(-halfX, 0f, +halfZ),
                 Window(3.5f, top: DoorTall),
                 Window(14.5f, top: DoorTall));
            // Gap positions count from the first point. This wall runs z = -9 to +9, so
            // FrontDoor(9) sits at z = 0, in line with the hallway between z = -1 and +1.
            Wall(new Vector3(+halfX, 0f, -halfZ), new Vector3(+halfX, 0f, +halfZ),
                 Window(4f, top: DoorTall),
                 FrontDoor(9f),
                 Window(16.6f, top: DoorTall));

            // Cross-wall at x=-4 with two arched openings.
            Wall(new Vector3(-4f, 0f, -halfZ), new Vector3(-4f, 0f, +halfZ),
                 Arch(9f, PeekHeight), Arch(14f, 2f));

            // The hallway walls either side of z=0, with their doors.
            Wall(new Vector3(-4f, 0f, +1f), new Vector3(+halfX, 0f, +1f),
                 Arch(4f, 1.4f), Door(10f, +1f));
            Wall(new Vector3(-4f, 0f, -1f), new Vector3(+halfX, 0f, -1f),
                 Door(2f, -1f), Door(6f, -1f), Door(13f, -1f));

            // Plain dividing walls between the rooms off the hallway.
            Wall(new Vector3(+4f, 0f, +1f), new Vector3(+4f, 0f, +halfZ));
            Wall(new Vector3(0f, 0f, -halfZ), new Vector3(0f, 0f, -1f));
            Wall(new Vector3(+6f, 0f, -halfZ), new Vector3(+6f, 0f, -1f));

            GameObject exit = Group(root, "SlideOut",
                new Vector3(SlideOutX, 0f, 0f), HomeArrivalYaw, layer);
            SlideBottom(exit, layer);
            fz(-8f, -5f, 650f);
            fz(-8f, 4.5f, 650f);
            fz(0f, 3.6f, 600f);
            fz(0f, 7f, 500f);
            fz(8f, 5f, MuffledCutoff);
            fz(-2f, -5f, 450f);
            fz(3f, -5f, 500f);
            fz(9f, -5f, 500f);
            fz(-1.5f, 0f, 380f);
            fz(4.5f, 0f, 380f);
            fz(10f, 0f, 380f);

            BuildHomeFurniture(root, rng, layer, cell);
        }

        /// <summary>
        /// A straight run of wall from a to b, cut into segments to leave the
        /// given gaps open.
        /// </summary>
        private void HomeWallRun(GameObject root, Vector3 a, Vector3 b,
                                 int layer, params Gap[] gaps)
        {
            float tall = HomeTall;
            float t = 0.15f;

            // Handles both orientations, so one call site covers both the
            // long walls and the cross walls.
            bool alongX = Mathf.Abs(b.x - a.x) > Mathf.Abs(b.z - a.z);
            // Signed: callers must give a before b on the run's axis, or the length and every gap
            // position come out negative.
            float lenSelf = alongX ? (b.x - a.x) : (b.z - a.z);
            GameObject wall = Group(root, "Wall", (a + b) / 2f,
                                    alongX ? 0f : -90f, layer);

            float half = lenSelf / 2f;
            List<Gap> sorted = new List<Gap>(gaps);
            // Sorted so the cursor only moves forward; the order gaps are passed in does not
            // matter.
            sorted.Sort((p, q) => p.At.CompareTo(q.At));

            // A solid panel of wall; slivers are skipped.
            void Piece(float x0, float x1, float y0, float y1)
            {
                // Also drops negative spans, so a gap with Bottom 0 (every door and arch) gets no
                // panel below it, and overlapping gaps leave nothing between them.
                if (x1 - x0 < SeamWidth || y1 - y0 < SeamWidth) return;
                Block(wall, "Wall",
                    new Vector3((x0 + x1) / 2f, (y0 + y1) / 2f, 0f),
                    new Vector3(x1 - x0, y1 - y0, t),
                    homeWall, layer, true);
            }

            // Skirting on both faces, broken only at doors and arches.
            void Skirting(float x0, float x1)
            {
                if (x1 - x0 < ScreamChance) return;
                foreach (float side in new[] { -1f, 1f })
                    NoShadow(Block(wall, "Skirting",
                        new Vector3((x0 + x1) / 2f, 0.05f, side * (t / 2f + PipingRadius)),
                        new Vector3(x1 - x0, 0.1f, RugThick),
                        homeTrim, layer, false));
            }

            float cursor = -half;
            float skirtCursor = -half;
            foreach (Gap g in sorted)
            {
                // Converts a position measured from a into the wall's centred frame: on a 24 m
                // run, a 1.2 m window at 4 spans -8.6 to -7.4.
                float x0 = g.At - g.Width / 2f - half;
                float x1 = g.At + g.Width / 2f - half;
                // Full-height wall up to the gap.
                Piece(cursor,      x0, 0f,           tall);
                // Below the gap.
                Piece(x0,          x1, 0f,           g.Bottom);
                // Above it.
                Piece(x0,          x1, g.Top,        tall);

                // Windows keep the skirting running under them.
                if (g.Kind != GapKind.Window)
                {
                    Skirting(skirtCursor, x0);
                    skirtCursor = x1;
                }

                // Casing and head on both faces.
                foreach (float side in new[] { -1f, 1f })
                {
                    float faceZ = side * (t / 2f + ScreamChance);
                    foreach (float ex in new[] { x0 - SeamGap, x1 + SeamGap })
                        NoShadow(Block(wall, "Casing",
                            new Vector3(ex, (g.Bottom + g.Top) / 2f
                                        + (g.Bottom > 0f ? 0f : SeamGap), faceZ),
                            new Vector3(PoolsLoopVolume,
                                        g.Top - g.Bottom + (g.Bottom > 0f ? 0.14f : PoolsLoopVolume),
                                        0.02f),
                            homeTrim, layer, false));
                    NoShadow(Block(wall, "Head",
                        new Vector3((x0 + x1) / 2f, g.Top + SeamGap, faceZ),
                        new Vector3(g.Width + 0.14f, PoolsLoopVolume, 0.02f),
                        homeTrim, layer, false));
                }

                if (g.Kind == GapKind.Door)
                    OpenDoor(wall, x0, x1, g.Top, g.Into, layer);
                if (g.Kind == GapKind.Window)
                    FakeWindow(wall, x0, x1, g.Bottom, g.Top, layer);
                if (g.Kind == GapKind.Front)
                    ShutFrontDoor(wall, x0, x1, g.Top, layer);

                // The next full-height panel starts at the far edge of this gap.
                cursor = x1;
            }
            Piece(cursor, half, 0f, tall);
            Skirting(skirtCursor, half);
        }

        /// <summary>
        /// A door leaf in a doorway, hinged at one edge and swung open to the
        /// side given by <paramref name="into"/>.
        /// </summary>
        private void OpenDoor(GameObject wall, float g0, float g1,
                               float top, float into, int layer)
        {
            // 0.02 narrower than the opening, so the leaf clears both jambs.
            float leafW = g1 - g0 - 0.02f;
            // Turned 97° rather than 90°, so the leaf stands a little past square; the sign of
            // into picks the side, and the hinge is nudged 0.05 towards it.
            GameObject hinge = Group(wall, "Door",
                new Vector3(g0 + ScreamChance, 0f, into * 0.050000004f),
                into > 0f ? -97f : 97f, layer);

            Block(hinge, "Leaf",
                new Vector3(leafW / 2f, (top - 0.015f) / 2f + 0.008f, 0f),
                new Vector3(leafW, top - 0.015f, LabelHalfHeight),
                homeTrim, layer, false);
            // Panels and a knob on both faces.
            foreach (float side in new[] { -1f, 1f })
            {
                foreach (float pz in new[] { RadioVolume, ChairBackTop })
                    NoShadow(Block(hinge, "Panel",
                        new Vector3(leafW / 2f, pz, side * 0.021f),
                        new Vector3(leafW - 0.22f, 0.7f, 0.004f),
                        homeWall, layer, false));
                NoShadow(Round(hinge, "Knob",
                    new Vector3(leafW - PoolsLoopVolume, 1f, side * LabelHalfHeight),
                    new Vector3(BulbRadius, BulbRadius, BulbRadius),
                    PrimitiveType.Sphere, metal, layer));
            }
        }

        /// <summary>
        /// The front door: a shut leaf on a hinge that can swing it open, with
        /// a dark void behind it and a collider stopping the doorway.
        /// </summary>
        private void ShutFrontDoor(GameObject wall, float g0, float g1,
                                   float top, int layer)
        {
            // Shadowless, and remembered on the home being built.
            void Void(string name, Vector3 at, Vector3 size)
            {
                GameObject v = Block(wall, name, at, size, homeVoid,
                                     layer, false);
                NoShadow(v);
                homeBuilding?.Voids.Add(v.GetComponent<Renderer>());
            }

            float leafW = g1 - g0 - ScreamChance;
            float mid = (g0 + g1) / 2f;
            float leafTall = top - SeamWidth;

            // The hinge sits on one edge of the opening and the leaf is shifted back by half its
            // width, so the leaf is centred in the doorway while turning the hinge swings it about
            // that edge.
            GameObject hinge = Group(wall, "FrontDoorHinge",
                new Vector3(mid + leafW / 2f, 0f, 0f), 0f, layer);
            GameObject leaf = Group(hinge, "FrontDoorLeaf",
                new Vector3(-leafW / 2f, 0f, 0f), 0f, layer);

            GameObject doorBox = Block(leaf, "FrontDoor",
                new Vector3(0f, leafTall / 2f, 0f),
                new Vector3(leafW, leafTall, 0.06f),
                homeFrontDoor, layer, true);

            List<Renderer> dim = new List<Renderer>();
            foreach (float side in new[] { -1f, 1f })
            {
                float faceZ = side * 0.031f;

                foreach (float px in new[] { -0.22f, 0.22f })
                    NoShadow(Block(leaf, "Panel",
                        new Vector3(px, RadioVolume, faceZ),
                        new Vector3(0.32f, 0.72f, 0.008f),
                        homeFrontDoor, layer, false));
                foreach (float px in new[] { -0.22f, 0.22f })
                    NoShadow(Block(leaf, "Panel",
                        new Vector3(px, SwitchHeight, faceZ),
                        new Vector3(0.32f, SmallChairWidth, 0.008f),
                        homeFrontDoor, layer, false));

                // The glass light in the door, which takes the view materials.
                GameObject light = Block(leaf, "Light",
                    new Vector3(0f, PeekHeight, faceZ),
                    new Vector3(0.6f, 0.36f, PipingRadius),
                    homeViewOn[0], layer, false);
                NoShadow(light);
                dim.Add(light.GetComponent<MeshRenderer>());

                NoShadow(Block(leaf, "LightBar",
                    new Vector3(0f, PeekHeight, faceZ * MouthWidth),
                    new Vector3(0.03f, 0.36f, 0.008f),
                    homeTrim, layer, false));

                NoShadow(Block(leaf, "KickPlate",
                    new Vector3(0f, CushionThick, faceZ * 1.1f),
                    new Vector3(leafW - 0.06f, DroneVolume, 0.004f),
                    homeBrass, layer, false));

                NoShadow(Round(leaf, "Knob",
                    new Vector3(-leafW / 2f + CushionThick, 1f, side * PoolsLoopVolume),
                    Vector3.one * PoolsLoopVolume,
                    PrimitiveType.Sphere, homeBrass, layer));
                NoShadow(Block(leaf, "KnobPlate",
                    new Vector3(-leafW / 2f + CushionThick, 1f, side * SeamGap),
                    new Vector3(0.06f, 0.18f, 0.008f),
                    homeBrass, layer, false));
            }

            NoShadow(Block(leaf, "Letterbox",
                new Vector3(0f, EndDoorWidth, 0.037f),
                new Vector3(0.3f, PoolsLoopVolume, ScreamChance),
                homeBrass, layer, false));
            GameObject port = Round(leaf, "Spyhole",
                new Vector3(0f, 1.55f, 0.036f),
                new Vector3(0.03f, PipingRadius, 0.03f),
                PrimitiveType.Cylinder, homeBrass, layer);
            port.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
            NoShadow(port);
            NoShadow(Block(leaf, "Bolt",
                new Vector3(-leafW / 2f + CushionThick, 1.2f, LabelHalfHeight),
                new Vector3(0.05f, 0.05f, 0.02f),
                homeBrass, layer, false));

            // A short sagging chain of small beads.
            for (int i = 0; i < 6; i++)
                NoShadow(Round(leaf, "Chain",
                    new Vector3(-leafW / 2f + BubblesVolume + i * FridgeWall,
                                1.32f - Mathf.Sin(i / 5f * 3.1415927f) * LabelHalfHeight,
                                0.045f),
                    Vector3.one * FlipFlopTop,
                    PrimitiveType.Sphere, homeBrass, layer));

            HomeWindow view = leaf.AddComponent<HomeWindow>();
            view.Views = dim.ToArray();
            view.On = homeViewOn[0];
            view.Off = homeViewOff[0];

            // A dark box behind the doorway: back, sides, top and bottom.
            float backZ = -0.075f;
            // The five voids close a box about 3 m wide and 5 m deep behind the door plane at
            // backZ, centred 2.5 m back, with its sides at 1.4 either side of mid.
            Void("VoidBack", new Vector3(mid, 1.4000001f, backZ - 5f - 0.1f),
                 new Vector3(3f, LiningTall, FloodDepth));
            foreach (float side in new[] { -1f, 1f })
                Void("VoidSide", new Vector3(mid + side * 1.4f, 1.4000001f, backZ - 2.5f),
                     new Vector3(FloodDepth, LiningTall, 5f));
            Void("VoidTop", new Vector3(mid, TunnelTall, backZ - 2.5f),
                 new Vector3(3f, FloodDepth, 5f));
            Void("VoidBottom", new Vector3(mid, -0.4f, backZ - 2.5f),
                 new Vector3(3f, FloodDepth, 5f));

            // Stops the doorway just behind the leaf.
            GameObject stop = new GameObject("DoorwayStop")
            {
                layer = layer
            };
            stop.transform.SetParent(wall.transform, false);
            // 0.06 behind the door plane. It hangs off the wall, not the leaf, so it stays put
            // however the hinge is turned.
            stop.transform.localPosition = new Vector3(mid, top / 2f, backZ - 0.06f);
            BoxCollider doorway = stop.AddComponent<BoxCollider>();
            doorway.size = new Vector3(leafW + 0.1f, top, 0.05f);

            if (homeBuilding != null)
            {
                homeBuilding.Doorway = doorway;
                homeBuilding.FrontWall = wall.transform;
                homeBuilding.DoorX = mid;
                homeBuilding.DoorZ = backZ;
            }
            if (homeBuilding != null)
            {
                homeBuilding.FrontHinge = hinge.transform;
                homeBuilding.FrontDoor.Add(doorBox.GetComponent<Collider>());
                homeBuilding.Windows.Add(view);
            }
        }

        /// <summary>
        /// A window: a view on both faces, a pane, glazing bars and sills.
        /// </summary>
        private void FakeWindow(GameObject wall, float g0, float g1,
                                 float bottom, float top, int layer)
        {
            float w = g1 - g0;
            float h = top - bottom;
            float cx = (g0 + g1) / 2f;
            float cy = (bottom + top) / 2f;

            // Each window takes the next view in turn.
            int first = homeViewNext++ % 6;

            // A view quad facing each side of the wall.
            List<Renderer> colours = new List<Renderer>();
            foreach (float side in new[] { 0f, SpawnFacing })
            {
                GameObject pane = GameObject.CreatePrimitive(PrimitiveType.Quad);
                // Only the view quads lose their collider; Destroy takes effect at the end of the
                // frame.
                Destroy(pane.GetComponent<Collider>());
                pane.name = "View";
                pane.layer = layer;
                pane.transform.SetParent(wall.transform, false);
                // Set 0.003 to either side of the wall's centre, one quad facing each way, so each
                // face shows its own quad.
                pane.transform.localPosition =
                    new Vector3(cx, cy, (side == 0f ? -1f : 1f) * 0.003f);
                pane.transform.localRotation = Quaternion.Euler(0f, side, 0f);
                pane.transform.localScale = new Vector3(w, h, 1f);

                MeshRenderer r = pane.GetComponent<MeshRenderer>();
                r.sharedMaterial = homeViewOn[first];
                r.shadowCastingMode =
                    UnityEngine.Rendering.ShadowCastingMode.Off;
                colours.Add(r);
            }

            Block(wall, "Glass",
                          new Vector3(cx, cy, 0f),
                          new Vector3(w, h, 0.004f),
                          homeWall, layer, true);

            // Glazing bars on both faces, and a sill where the window is off
            // the floor.
            foreach (float side in new[] { -1f, 1f })
            {
                float s = side * 0.02f;
                NoShadow(Block(wall, "Bar",
                    new Vector3(cx, cy, s), new Vector3(SeamGap, h, 0.02f),
                    homeTrim, layer, false));
                NoShadow(Block(wall, "Bar",
                    new Vector3(cx, cy + h * 0.1f, s),
                    new Vector3(w, SeamGap, 0.02f),
                    homeTrim, layer, false));
                if (bottom > FloodDepth)
                    NoShadow(Block(wall, "Sill",
                        new Vector3(cx, bottom - 0.02f,
                                    side * 0.105000004f),
                        new Vector3(w + FloodDepth, LabelHalfHeight, 0.08f),
                        homeTrim, layer, false));
            }

            HomeWindow view = wall.AddComponent<HomeWindow>();
            view.Views = colours.ToArray();
            view.On = homeViewOn[first];
            view.Off = homeViewOff[first];
            homeBuilding?.Windows.Add(view);
        }
    }
}
