/*
 * Builds a mini fridge corner in a room, lets the player take a drink from it, and makes the
 * sounds for it. BuildFridgeCorner places a table and a fridge with a hinged door, twelve cans and
 * an inside light, and stores a Fridge rig for the cell in fridges. BuildFridgeCord runs a cable
 * tube from the floor to a plug near that fridge. Each frame FridgeLook must run before
 * HandleFridgeInteract, because it sets the shared lookingAtFridge flag and the cursor tip that
 * the interact handler relies on. UpdateFridges swings each door toward open while its rig has
 * openers, and the cabinet meshes and fallback clips are generated once and cached in static
 * fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using Unity.Netcode;
using Unity.Netcode.Components;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.Networking;
using UnityEngine.Profiling;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// Prefers the loaded canOpenClip and otherwise falls back to the synthesized crack, which
        /// is built on first use and then reused.
        /// </summary>
        private static AudioClip OpenClip
        {
            get { return (canOpenClip != null) ? canOpenClip : CrackClip(); }
        }

        /// <summary>
        /// Plays the loaded drink clip once at the can, or, without one, starts four synthesized
        /// gulps on this behaviour.
        /// </summary>
        void PlayDrinking(Transform can)
        {
            if (drinkClip != null) { PlayAt(can.position, drinkClip, 0.9f, 1f); }
            else { StartCoroutine(Gulps(can)); }
        }

        /// <summary>
        /// Adds the table and fridge under secret and registers the rig under cell, so later
        /// lookups by the player's cell find this fridge.
        /// </summary>
        void BuildFridgeCorner(GameObject secret, int cell, float inner, int layer)
        {
            // The materials must exist before any Block, Round or MeshPart below uses them.
            EnsureFridgeMaterials();

            // BuildFridgeCord repeats this same X and back Z as cabRight and cabBack, so the
            // cord's jack stays beside the fridge only while the two agree.
            float cxRight = inner + 2f - 0.31f - 0.08f;
            float back = -0.23999996f;
            GameObject table = Group(secret, "TallTable",
                new Vector3(cxRight, 0f, back), 0f, layer);
            // Only the top collides, so things can rest on it while the legs and rails are
            // decoration.
            Block(table, "Top", new Vector3(0f, 0.98f, 0f),
                new Vector3(TableSize, LabelHalfHeight, TableSize), wood, layer, collide: true);
            // The legs sit at (±0.26, ±0.26), and the rails below span 2 × 0.26 = 0.52 between
            // them.
            float leg = 0.26f;
            foreach (float sx in new[] { -1f, 1f })
            {
                foreach (float sz in new[] { -1f, 1f })
                {
                    Block(table, "Leg",
                        new Vector3(sx * leg, FridgeWidth, sz * leg),
                        new Vector3(0.045f, 0.96f, 0.045f), wood, layer, collide: false);
                }
            }
            // Each pass adds one rail along Z at x = sx·leg and one along X at z = sx·leg, which
            // gives four rails around the legs.
            foreach (float sx in new[] { -1f, 1f })
            {
                Block(table, "Rail", new Vector3(sx * leg, SitInFrontOfBack, 0f),
                    new Vector3(0.03f, 0.03f, leg * 2f),
                    wood, layer, collide: false);
                Block(table, "Rail", new Vector3(0f, SitInFrontOfBack, sx * leg),
                    new Vector3(leg * 2f, 0.03f, 0.03f),
                    wood, layer, collide: false);
            }

            // The fridge origin is at 1.02, just above the 0.98 table top, and turned −90° about
            // Y.
            GameObject fridge = Group(secret, "MiniFridge",
                new Vector3(cxRight, 1.02f, back), -90f, layer);
            Fridge rig = new Fridge();
            // Spot is turned into world space once, here, so it will not follow the fridge if the
            // group is moved later.
            rig.Spot = fridge.transform.TransformPoint(new Vector3(0f, 0.045500003f, 0.285f));
            // The height 0.5 must match the one in BuildFridgeCabinet, because the shelf, light,
            // handle and hinges are placed against that mesh.
            float w = FridgeWidth, h = 0.5f, d = FridgeDepth, t = FridgeWall;
            BuildFridgeCabinet(fridge, layer, rig.Colliders);
            foreach (float sx in new[] { -1f, 1f })
            {
                foreach (float sz in new[] { -1f, 1f })
                {
                    Block(fridge, "Foot",
                        new Vector3(sx * (w / 2f - LabelHalfHeight), -0.01f, sz * (d / 2f - LabelHalfHeight)),
                        new Vector3(SeamGap, 0.02f, SeamGap), radioGrille, layer, collide: false);
                }
            }
            float shelfY = h * 0.5f;
            // The shelf spans from the cavity's back wall at −d/2 + t (where BuildFridgeCabinet
            // caps the cavity) to 0.03 short of the open face at +d/2.
            float frontZ = -d / 2f + t;
            float backZ = d / 2f - 0.03f;
            Block(fridge, "Shelf",
                new Vector3(0f, shelfY, (frontZ + backZ) / 2f),
                new Vector3(w - 2f * t, 0.008f, backZ - frontZ), metal, layer, collide: false);
            // There are two layers (the cavity floor at t and the shelf top), two depths and three
            // cans across, so 2 × 2 × 3 = 12 cans.
            foreach (float rx in new[] { t, shelfY + 0.004f })
            {
                foreach (float rz in new[] { PoolsLoopVolume, -0.07f })
                {
                    for (int i = -1; i <= 1; i++)
                    {
                        GameObject can = MakeCan(fridge, layer);
                        // Cans are spaced BubblesVolume apart across the width, and the 0.0615
                        // lift is the Base part's offset of 0.0585 plus its 0.003 size, so each
                        // can stands on its surface.
                        can.transform.localPosition = new Vector3(i * BubblesVolume, rx + 0.0615f, rz);
                        // The yaw changes with column and depth, for example rz = −0.07 adds −21°,
                        // so the rows do not line up.
                        can.transform.localRotation = Quaternion.Euler(0f, i * CellSize + rz * 300f, 0f);
                        // The taken can is the middle one of the positive-depth row on the shelf
                        // layer, the only layer whose rx is above t; UpdateFridges shows it again
                        // each time the door shuts.
                        if (i == 0 && rz > 0f && rx > t) { rig.TakenCan = can; }
                    }
                }
            }
            // The bulb sits just under the cavity ceiling and stays off until UpdateFridges finds
            // the door open past 4°.
            GameObject bulb = new GameObject("FridgeLight") { layer = layer };
            bulb.transform.SetParent(fridge.transform, false);
            bulb.transform.localPosition = new Vector3(0f, h - t - LabelHalfHeight, 0f);
            Light pool = bulb.AddComponent<Light>();
            pool.type = LightType.Point;
            pool.color = new Color(0.85f, 0.93f, 1f);
            pool.range = 1.2f;
            pool.shadows = LightShadows.None;
            // Intensity and range are also set on the HDRP light data, which drives the light
            // under that pipeline.
            HDAdditionalLightData hdl = bulb.AddComponent<HDAdditionalLightData>();
            hdl.SetIntensity(60f, LightUnit.Lumen);
            hdl.range = 1.2f;
            pool.enabled = false;
            rig.InsideLight = pool;
            // With side = −1 the hinge sits on the left edge of the open face, and the slab is
            // pushed back by w/2 so it covers the opening while turning about that edge.
            float side = -1f;
            GameObject hingePoint = new GameObject("DoorHinge") { layer = layer };
            hingePoint.transform.SetParent(fridge.transform, false);
            hingePoint.transform.localPosition = new Vector3(side * w / 2f, 0f, d / 2f);
            GameObject slab = new GameObject("DoorSlab") { layer = layer };
            slab.transform.SetParent(hingePoint.transform, false);
            slab.transform.localPosition = new Vector3(-side * w / 2f, 0f, 0f);
            BuildFridgeDoor(slab, layer, rig.Colliders, LabelHalfHeight);
            // With side = −1 this gives w − BulbRadius from the hinge, which puts the handle near
            // the door's free edge.
            float handleX = -side * (w - BulbRadius);
            float handleY = h * 0.5f;
            Disc(hingePoint, "HandleBoss", new Vector3(handleX, handleY, 0.044f), 0.05f, 0.008f, fridgeChrome, layer);
            // The lever is offset back toward the hinge by 0.045.
            Block(hingePoint, "HandleLever", new Vector3(handleX + side * 0.045f, handleY, 0.056f),
                new Vector3(0.1f, 0.022f, 0.016f), fridgeChrome, layer, collide: false);
            Disc(hingePoint, "HandleCap", new Vector3(handleX, handleY, 0.058f), 0.026f, RugThick, fridgeChrome, layer);
            // The hinge leaves sit at 22% and 78% of the door height.
            foreach (float fy in new[] { h * 0.22f, h * 0.78f })
            {
                Block(hingePoint, "HingeLeaf", new Vector3(-side * 0.03f, fy, 0.046f),
                    new Vector3(PoolsLoopVolume, 0.03f, RugThick), fridgeChrome, layer, collide: false);
                NoShadow(Round(hingePoint, "HingeKnuckle", new Vector3(side * 0.004f, fy, 0.024f),
                    new Vector3(0.022f, 0.026f, 0.022f), PrimitiveType.Cylinder, fridgeChrome, layer));
            }
            // −side·w/2 is the middle of the door in hinge space, so the window and badge stay
            // centred on the slab.
            GameObject window = Round(hingePoint, "Window", new Vector3(-side * w / 2f, h * 0.6f, 0.040999997f),
                new Vector3(0.15f, 0.0015f, 0.08f), PrimitiveType.Cylinder, radioGrille, layer);
            window.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0f, 0f);
            NoShadow(window);
            Block(hingePoint, "Badge", new Vector3(-side * w / 2f, h - 0.075f, 0.0415f),
                new Vector3(0.14f, 0.022f, 0.003f), fridgeChrome, layer, collide: false);
            // Every handle, hinge, window and badge part is a child of the hinge, so when
            // UpdateFridges turns Door they all swing with the slab.
            rig.Door = hingePoint.transform;
            fridges[cell] = rig;
        }

        /// <summary>
        /// Builds a can from body, label, lid, base and tab parts under parent, and hides the
        /// opening until OpenCan shows it.
        /// </summary>
        GameObject MakeCan(GameObject parent, int layer)
        {
            GameObject can = new GameObject("BeerCan") { layer = layer };
            can.transform.SetParent(parent.transform, false);
            Round(can, "Body", Vector3.zero, new Vector3(0.066f, 0.0575f, 0.066f),
                PrimitiveType.Cylinder, canBody, layer);
            Round(can, "Label", new Vector3(0f, -0.004f, 0f), new Vector3(0.067f, LabelHalfHeight, 0.067f),
                PrimitiveType.Cylinder, canLabel, layer);
            Round(can, "Lid", new Vector3(0f, 0.058500003f, 0f), new Vector3(0.0594f, 0.003f, 0.0594f),
                PrimitiveType.Cylinder, metal, layer);
            Round(can, "Base", new Vector3(0f, -0.058500003f, 0f), new Vector3(0.0594f, 0.003f, 0.0594f),
                PrimitiveType.Cylinder, metal, layer);
            Block(can, "Tab", new Vector3(0f, 0.0625f, 0.008f), new Vector3(RugThick, 0.002f, 0.02f),
                metal, layer, collide: false);
            // The part is named CanOpening so that OpenCan can find it again by that name.
            GameObject hole = Round(can, CanOpening, new Vector3(0f, 0.0619f, -0.0145f),
                new Vector3(0.017f, 0.0004f, 0.013f), PrimitiveType.Cylinder, canHole, layer);
            hole.SetActive(false);
            return can;
        }

        /// <summary>
        /// Accepts a null can, and does nothing when the can has no child named CanOpening.
        /// </summary>
        static void OpenCan(GameObject can)
        {
            Transform opening = (can != null) ? can.transform.Find(CanOpening) : null;
            if (opening != null) { opening.gameObject.SetActive(true); }
        }

        /// <summary>
        /// Returns early only when all six materials exist; otherwise it rebuilds the inside, can,
        /// label and hole materials. fabric must already be set, because its shader is reused.
        /// </summary>
        void EnsureFridgeMaterials()
        {
            if (fridgeBody != null && fridgeChrome != null && fridgeInside != null
                && canBody != null && canLabel != null && canHole != null) { return; }
            Shader s = fabric.shader;
            EnsureFridgeLooks(s);
            fridgeInside = NewMaterial(s, "BagRoomFridgeInside", null,
                new Color(0.83f, 0.82f, 0.76f), smooth: SitInFrontOfBack);
            canBody = NewMaterial(s, "BagRoomCan", null, new Color(0.8f, 0.6f, FloodDepth), smooth: 0.75f);
            // The metallic value is set only when the shader has that property.
            if (canBody.HasProperty("_Metallic")) { canBody.SetFloat("_Metallic", 0.85f); }
            // The embedded label is optional; without it the label material gets a flat colour
            // instead of a white tint over the texture.
            Texture2D label = LoadEmbeddedImage(LabelResource);
            if (label != null)
            {
                label.name = "BagRoomCanLabel";
                // HideAndDontSave keeps the runtime texture out of the scene and out of asset
                // unloading.
                label.hideFlags = HideFlags.HideAndDontSave;
                label.wrapMode = TextureWrapMode.Repeat;
            }
            canLabel = NewMaterial(s, "BagRoomCanLabel", label,
                (label != null) ? Color.white : new Color(0.08f, BubblesVolume, 0.35f), smooth: RadioVolume);
            canHole = NewMaterial(s, "BagRoomCanHole", null, new Color(ScreamChance, 0.008f, SeamWidth), smooth: 0.1f);
        }

        /// <summary>
        /// Counts as looking at the fridge only when the collider belongs to the fridge in the
        /// player's own cell. The tip is chosen in order: waiting (empty), two beers already today,
        /// full inventory, then the prompt.
        /// </summary>
        bool FridgeLook(PlayerControllerB player, Collider looked)
        {
            int cell = CellAt(player.transform.position);
            lookingAtFridge = cell >= 0 && fridges.TryGetValue(cell, out Fridge mine)
                && mine.Colliders.Contains(looked);
            if (!lookingAtFridge) { return false; }
            player.cursorTip.text = waitingForBeer ? ""
                : MyBeersToday >= 2
                    ? "That's enough for today"
                    : (GameAccess.FirstEmptyItemSlot(player, null) == -1)
                        ? "Your inventory is full"
                        : "Grab a drink : [" + InteractKey() + "]";
            return true;
        }

        /// <summary>
        /// Returns false only when no fridge is being looked at. Blocked attempts still return
        /// true, so the press counts as handled even though nothing happens.
        /// </summary>
        bool HandleFridgeInteract(PlayerControllerB player)
        {
            if (!lookingAtFridge) { return false; }
            if (waitingForBeer || player.inSpecialInteractAnimation
                || player.isGrabbingObjectAnimation || player.isPlayerDead
                || MyBeersToday >= 2 || GameAccess.FirstEmptyItemSlot(player, null) == -1)
            {
                return true;
            }
            // The cell is checked again because the player may have moved since FridgeLook ran.
            int cell = CellAt(player.transform.position);
            if (cell < 0 || !fridges.ContainsKey(cell)) { return true; }
            RequestBeer(cell, player);
            return true;
        }

        /// <summary>
        /// Plays up to four gulps 0.3 s apart with pitch between 0.9 and 1.08, and stops early once
        /// the can is destroyed.
        /// </summary>
        IEnumerator Gulps(Transform can)
        {
            for (int i = 0; i < 4 && can != null; i++)
            {
                PlayAt(can.position, GulpClip(), 0.9f, UnityEngine.Random.Range(0.9f, 1.08f));
                yield return new WaitForSeconds(0.3f);
            }
        }

        /// <summary>
        /// Turns a shelf can into a thrown physics prop that removes itself after 15 seconds.
        /// </summary>
        void Toss(GameObject can, Vector3 velocity)
        {
            // The can is detached with its world pose kept, so it starts from where it was shown.
            can.transform.SetParent(null, worldPositionStays: true);
            int props = LayerMask.NameToLayer("Props");
            if (props >= 0)
            {
                // Inactive children are included, so the hidden opening also moves to the Props
                // layer.
                foreach (Transform t in can.GetComponentsInChildren<Transform>(true))
                {
                    t.gameObject.layer = props;
                }
            }
            CapsuleCollider shell = can.AddComponent<CapsuleCollider>();
            shell.radius = CanRadius;
            shell.height = 0.123f;
            Rigidbody body = can.AddComponent<Rigidbody>();
            body.mass = 0.05f;
            body.velocity = velocity;
            // insideUnitSphere has length at most 1, so the starting spin is at most 12 rad/s.
            body.angularVelocity = UnityEngine.Random.insideUnitSphere * 12f;
            body.interpolation = RigidbodyInterpolation.Interpolate;
            // Continuous dynamic detection keeps a small, light, fast can from passing through
            // thin colliders.
            body.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
            can.AddComponent<CanClatter>().Owner = this;
            Destroy(can, 15f);
        }

        /// <summary>
        /// Moves each door angle toward DoorOpenAngle while its rig has openers and toward 0
        /// otherwise, at DoorSpeed degrees per second. Doors already at their target are skipped.
        /// </summary>
        void UpdateFridges()
        {
            foreach (KeyValuePair<int, Fridge> pair in fridges)
            {
                Fridge rig = pair.Value;
                if (rig.Door == null) { continue; }
                float wanted = rig.Openers > 0 ? DoorOpenAngle : 0f;
                if (Mathf.Approximately(rig.Angle, wanted)) { continue; }
                float wasAngle = rig.Angle;
                // MoveTowards stops exactly on the target, so the Approximately check ends the
                // motion on the next frame.
                rig.Angle = Mathf.MoveTowards(rig.Angle, wanted, DoorSpeed * UnityEngine.Time.deltaTime);
                rig.Door.localRotation = Quaternion.Euler(0f, -1f * rig.Angle, 0f);
                if (rig.InsideLight != null) { rig.InsideLight.enabled = rig.Angle > 4f; }
                // A closing is noticed only on the frame the angle reaches 0 from above, so the
                // thump and the re-shown can happen once per close.
                if (wasAngle > 0f && rig.Angle <= 0f)
                {
                    PlayAt(rig.Door.position, ThumpClip(), 0.7f, 1f);
                    if (rig.TakenCan != null) { rig.TakenCan.SetActive(true); }
                }
            }
        }

        /// <summary>
        /// Caches the item whose spawn prefab has a TetraChemicalItem. tzpLooked is set only once
        /// the item list exists, so calls made before it is ready search again later, and a search
        /// that finds nothing is not repeated.
        /// </summary>
        static Item FindTzp()
        {
            if (tzpLooked) { return tzpItem; }
            List<Item> items = (StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null)
                 ? StartOfRound.Instance.allItemsList.itemsList : null;
            if (items == null) { return null; }
            tzpLooked = true;
            foreach (Item item in items)
            {
                if (item != null && item.spawnPrefab != null
                    && item.spawnPrefab.GetComponent<TetraChemicalItem>() != null)
                {
                    return tzpItem = item;
                }
            }
            return null;
        }

        /// <summary>
        /// Shows the first binding of the Interact action in upper case, and falls back to "E" when
        /// there is no action or binding, or when reading it throws.
        /// </summary>
        static string InteractKey()
        {
            try
            {
                InputAction a = IngamePlayerSettings.Instance != null
                    && IngamePlayerSettings.Instance.playerInput != null
                    ? IngamePlayerSettings.Instance.playerInput.actions.FindAction("Interact", false)
                    : null;
                string shown = (a != null) ? a.GetBindingDisplayString(0) : "";
                return string.IsNullOrEmpty(shown) ? "E" : shown.ToUpperInvariant();
            }
            catch { return "E"; }
        }

        /// <summary>
        /// Plays a one-shot 3D sound from a temporary object. It fades linearly from 1 m to 9 m
        /// with no Doppler and goes to sfxMixer when that is set.
        /// </summary>
        void PlayAt(Vector3 at, AudioClip clip, float volume, float pitch)
        {
            GameObject speaker = new GameObject("FridgeSound") { transform = { position = at } };
            AudioSource source = speaker.AddComponent<AudioSource>();
            source.spatialBlend = 1f;
            source.rolloffMode = AudioRolloffMode.Linear;
            source.minDistance = 1f;
            source.maxDistance = 9f;
            source.dopplerLevel = 0f;
            source.pitch = pitch;
            if (sfxMixer != null) { source.outputAudioMixerGroup = sfxMixer; }
            source.PlayOneShot(clip, volume);
            extraSounds.Add(source);
            // Playback time shrinks with pitch, so the object lives for length / pitch + 0.1 s;
            // for example a 0.26 s gulp at pitch 1.04 lasts 0.35 s.
            Destroy(speaker, clip.length / pitch + 0.1f);
        }

        /// <summary>
        /// The strength becomes the volume, clamped to 0–1, and the pitch is random between
        /// SmallChairBackTop and 1.1.
        /// </summary>
        internal void Clink(Vector3 at, float strength)
        {
            PlayAt(at, (canDropClip != null) ? canDropClip : ClinkClip(), Mathf.Clamp01(strength),
                UnityEngine.Random.Range(SmallChairBackTop, 1.1f));
        }

        /// <summary>
        /// Renders a mono clip by calling sample for each of 44100 × seconds samples in order, with
        /// the result clamped to [−1, 1]; for example 0.6 s gives 26460 samples. The noise
        /// generator is seeded from the name's hash.
        /// </summary>
        static AudioClip Synth(string name, float seconds, Func<float, System.Random, float> sample)
        {
            int count = (int)(44100f * seconds);
            float[] data = new float[count];
            // The sample functions keep state between calls, so they must be called once per
            // sample, in order, as this loop does.
            System.Random rng = new System.Random(name.GetHashCode());
            for (int i = 0; i < count; i++)
            {
                data[i] = Mathf.Clamp(sample(i / 44100f, rng), -1f, 1f);
            }
            AudioClip clip = AudioClip.Create(name, count, 1, Rate, stream: false);
            clip.SetData(data, 0);
            return clip;
        }

        /// <summary>
        /// Makes a hiss from white noise passed through a first-order high-pass (last and lastIn
        /// hold the previous output and input). A raw noise burst plays for the first PipingRadius
        /// seconds, and the level rises linearly until ScreamChance and then decays along two
        /// exponentials.
        /// </summary>
        static AudioClip CrackClip()
        {
            if (crackClip != null) { return crackClip; }
            float last = 0f, lastIn = 0f;
            return crackClip = Synth("CanCrack", 0.6f, (t, rng) =>
            {
                float n = (float)rng.NextDouble() * 2f - 1f;
                float hiss = SmallChairBackTop * (last + n - lastIn);
                last = hiss;
                lastIn = n;
                float pull = t < PipingRadius ? n * 1.4f : 0f;
                float air = t < ScreamChance ? t / ScreamChance
                    : Mathf.Exp(-(t - ScreamChance) / 0.13f) * 0.85f + Mathf.Exp(-t / 0.5f) * BubblesVolume;
                return pull + hiss * air * RadioVolume;
            });
        }

        /// <summary>
        /// Sweeps a sine from 230 toward DoorOpenAngle over 0.26 s and adds one-pole low-passed
        /// noise. The phase is accumulated per sample so the sweep stays continuous, and the sin²
        /// envelope is 0 at both ends and peaks at the middle.
        /// </summary>
        static AudioClip GulpClip()
        {
            if (gulpClip != null) { return gulpClip; }
            float phase = 0f, smooth = 0f;
            return gulpClip = Synth("CanGulp", 0.26f, (t, rng) =>
            {
                float p = t / 0.26f;
                phase += 2f * Mathf.PI * Mathf.Lerp(230f, DoorOpenAngle, p) / 44100f;
                smooth += ((float)rng.NextDouble() * 2f - 1f - smooth) * 0.05f;
                float shape = Mathf.Pow(Mathf.Sin(Mathf.PI * p), 2f);
                return (Mathf.Sin(phase) * 0.6f + smooth * 0.8f) * shape;
            });
        }

        /// <summary>
        /// Adds three sine partials with their own exponential decays to a 4 ms noise click; the
        /// constants multiplying t are angular frequencies in radians per second.
        /// </summary>
        static AudioClip ClinkClip()
        {
            if (clinkClip != null) { return clinkClip; }
            return clinkClip = Synth("CanClink", 0.3f, (t, rng) =>
                Mathf.Sin(11623.894f * t) * Mathf.Exp(-t / 0.11f) * 0.35f
                + Mathf.Sin(18409.734f * t) * Mathf.Exp(-t / PoolsLoopVolume) * SitInFrontOfBack
                + Mathf.Sin(27708.848f * t) * Mathf.Exp(-t / LabelHalfHeight) * FloodDepth
                + ((float)rng.NextDouble() * 2f - 1f) * Mathf.Exp(-t / 0.004f) * 0.4f);
        }

        /// <summary>
        /// Mixes a low sine with low-passed noise under a 45 ms exponential decay, which gives a
        /// short dull knock.
        /// </summary>
        static AudioClip ThumpClip()
        {
            if (thumpClip != null) { return thumpClip; }
            float smooth = 0f;
            return thumpClip = Synth("FridgeThump", 0.18f, (t, rng) =>
            {
                smooth += ((float)rng.NextDouble() * 2f - 1f - smooth) * BubblesVolume;
                return (Mathf.Sin(534.07074f * t) * 0.7f + smooth * 0.6f) * Mathf.Exp(-t / 0.045f);
            });
        }

        /// <summary>
        /// Runs a cable tube along the floor beside the walls, then up the wall and across to the
        /// plug at mouthY. The points are joined in array order, so reordering them changes the
        /// path.
        /// </summary>
        void BuildFridgeCord(GameObject secret, float inner, int layer)
        {
            EnsureBankMaterials();
            // With radius 0.008 the tube centre rides at 0.009, just above the floor, and the
            // 0.012 inset keeps it off the walls; cornerOut works out to 2.43.
            float cr = 0.008f;
            float floorY = cr + 0.001f;
            float inset = cr + 0.004f;
            float cornerOut = 2.5f - cr - 0.002f - 0.06f;
            float wallX = -0.475f;
            float cornerIn = inner + inset;
            float cornerFront = 0.15000004f - inset;
            float wallIn = inner + 2f - inset;
            // These repeat BuildFridgeCorner's cxRight and back, so the jack follows the fridge
            // only while the two match.
            float cabRight = inner + 2f - 0.31f - 0.08f;
            float cabBack = -0.23999996f;
            float jackX = cabRight + 0.23f + PipingRadius;
            float mouthY = 1.13f;
            float jackZ = cabBack + BubblesVolume;
            Vector3[] run =
            {
                new Vector3(cornerOut, floorY, wallX - 0.06f),
                new Vector3(cornerOut + LabelHalfHeight, floorY, wallX),
                new Vector3(MouthTall, floorY, wallX),
                new Vector3(cornerIn + 0.03f, floorY, wallX + 0.02f),
                new Vector3(cornerIn, floorY, wallX + BubblesVolume),
                new Vector3(cornerIn + 0.02f, floorY, cornerFront - LabelHalfHeight),
                new Vector3(cornerIn + 0.15f, floorY, cornerFront),
                new Vector3((cornerIn + wallIn) / 2f, floorY, cornerFront),
                new Vector3(wallIn - 0.15f, floorY, cornerFront),
                new Vector3(wallIn - 0.02f, floorY + 0.02f, cornerFront - 0.02f),
                new Vector3(wallIn, FloodDepth, cornerFront - ScreamChance),
                new Vector3(wallIn, mouthY - 0.1f, cornerFront - ScreamChance),
                new Vector3(wallIn, mouthY, cornerFront - 0.08f),
                new Vector3(wallIn, mouthY, jackZ + 0.08f),
                new Vector3(jackX + 0.03f, mouthY, jackZ + ScreamChance),
                new Vector3(jackX, mouthY, jackZ)
            };
            GameObject cord = new GameObject("FridgeCord") { layer = layer };
            cord.transform.SetParent(secret.transform, false);
            MeshFilter filter = cord.AddComponent<MeshFilter>();
            filter.sharedMesh = Tube(run, cr, 0f, null);
            MeshRenderer renderer = cord.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = chargeCord;
            NoShadow(cord);
            Block(secret, "CordJunction", new Vector3(cornerOut + ScreamChance, 0.013f, wallX - 0.045f),
                new Vector3(0.03f, 0.026f, 0.05f), chargeCord, layer, collide: false);
            GameObject plug = Round(secret, "FridgePlug",
                new Vector3(jackX + 0.004f, mouthY, jackZ), new Vector3(0.03f, 0.009f, 0.03f),
                PrimitiveType.Cylinder, bankTrim, layer);
            plug.transform.localRotation = Quaternion.Euler(0f, 0f, HomeArrivalYaw);
            NoShadow(plug);
        }

        /// <summary>
        /// Traces a rounded rectangle from the bottom-left corner to the bottom-right, top-right
        /// and top-left. Each corner adds FridgeCornerSegments + 1 points, stepping by a tenth of
        /// HomeArrivalYaw from its start angle. lift raises the whole outline, which
        /// BuildFridgeCabinet uses to seat the cavity on the floor thickness.
        /// </summary>
        static List<Vector2> FridgeOutline(float width, float height, float topRadius, float bottomRadius, float lift = 0f)
        {
            List<Vector2> points = new List<Vector2>();
            void corner(float cx, float cy, float r, float from)
            {
                for (int step = 0; step <= FridgeCornerSegments; step++)
                {
                    float angle = (from + (HomeArrivalYaw * step) / 10f) * Mathf.Deg2Rad;
                    points.Add(new Vector2(cx + r * Mathf.Cos(angle), cy + r * Mathf.Sin(angle)));
                }
            }
            float half = width / 2f;
            corner(-half + bottomRadius, lift + bottomRadius, bottomRadius, SpawnFacing);
            corner(half - bottomRadius, lift + bottomRadius, bottomRadius, 270f);
            corner(half - topRadius, lift + height - topRadius, topRadius, 0f);
            corner(-half + topRadius, lift + height - topRadius, topRadius, HomeArrivalYaw);
            return points;
        }

        /// <summary>
        /// The tangent runs from the previous point to the next one, with indices wrapping for the
        /// closed loop, and (y, −x) turns it a quarter turn to give the normal.
        /// </summary>
        static Vector2 OutlineNormal(List<Vector2> outline, int i)
        {
            int n = outline.Count;
            Vector2 tangent = outline[(i + 1) % n] - outline[(i - 1 + n) % n];
            return new Vector2(tangent.y, -tangent.x).normalized;
        }

        /// <summary>
        /// Extrudes the outline between z0 and z1 into a strip of quads. The first point is added
        /// again at the end so the U coordinate, the running perimeter length, reaches the full
        /// length with no wrap at the seam, and V is the z value.
        /// </summary>
        static void Band(MeshBits b, List<Vector2> outline, float z0, float z1, bool outward)
        {
            int n = outline.Count;
            int start = b.Count;
            float distance = 0f;
            for (int i = 0; i <= n; i++)
            {
                Vector2 p = outline[i % n];
                if (i > 0) { distance += Vector2.Distance(outline[i - 1], p); }
                Vector2 outNormal = OutlineNormal(outline, i % n) * (outward ? 1f : -1f);
                Vector3 facing = new Vector3(outNormal.x, outNormal.y, 0f);
                b.Add(new Vector3(p.x, p.y, z0), facing, new Vector2(distance, z0));
                b.Add(new Vector3(p.x, p.y, z1), facing, new Vector2(distance, z1));
            }
            for (int k = 0; k < n; k++)
            {
                int a = start + k * 2;
                b.Quad(a, a + 1, a + 3, a + 2, b.Normal(a));
            }
        }

        /// <summary>
        /// Fills the outline with a fan around its centroid, which suits convex outlines like the
        /// rounded rectangle. Passing next twice makes each quad cover a single triangle, and UVs
        /// are the raw XY.
        /// </summary>
        static void Cap(MeshBits b, List<Vector2> outline, float z, bool front)
        {
            Vector3 facing = new Vector3(0f, 0f, front ? 1f : -1f);
            Vector2 centroid = Vector2.zero;
            foreach (Vector2 p in outline) { centroid += p; }
            centroid /= outline.Count;
            int c = b.Count;
            b.Add(new Vector3(centroid.x, centroid.y, z), facing, centroid);
            foreach (Vector2 p in outline) { b.Add(new Vector3(p.x, p.y, z), facing, p); }
            for (int k = 0; k < outline.Count; k++)
            {
                int a = c + 1 + k, next = c + 1 + (k + 1) % outline.Count;
                b.Quad(c, a, next, next, facing);
            }
        }

        /// <summary>
        /// Joins matching points of outer and inner into quads, so both lists must have the same
        /// count and order; FridgeOutline called with the same segment count gives that.
        /// </summary>
        static void Ring(MeshBits b, List<Vector2> outer, List<Vector2> inner, float z, bool front)
        {
            Vector3 facing = new Vector3(0f, 0f, front ? 1f : -1f);
            int n = outer.Count;
            int start = b.Count;
            for (int i = 0; i < n; i++)
            {
                b.Add(new Vector3(outer[i].x, outer[i].y, z), facing, outer[i]);
                b.Add(new Vector3(inner[i].x, inner[i].y, z), facing, inner[i]);
            }
            for (int k = 0; k < n; k++)
            {
                int a = start + k * 2, next = start + ((k + 1) % n) * 2;
                b.Quad(a, next, next + 1, a + 1, facing);
            }
        }

        /// <summary>
        /// The mesh is shared rather than copied, and the same mesh is used for the MeshCollider
        /// when collide is set.
        /// </summary>
        static GameObject MeshPart(GameObject parent, string name, Mesh mesh, Material mat, int layer,
            bool collide)
        {
            GameObject part = new GameObject(name) { layer = layer };
            part.transform.SetParent(parent.transform, false);
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterial = mat;
            if (collide) { part.AddComponent<MeshCollider>().sharedMesh = mesh; }
            return part;
        }

        /// <summary>
        /// The cavity outline is 2t narrower and 2t shorter and is lifted by t. Its bottom radius
        /// is held at no less than PipingRadius, so 0.03 − t cannot shrink to zero.
        /// </summary>
        void BuildFridgeCabinet(GameObject group, int layer, List<Collider> colliders)
        {
            float w = FridgeWidth, h = 0.5f, d = FridgeDepth, t = FridgeWall;
            List<Vector2> outer = FridgeOutline(w, h, 0.13f, 0.03f);
            List<Vector2> inner = FridgeOutline(w - 2f * t, h - 2f * t,
                0.13f - t, Mathf.Max(PipingRadius, 0.03f - t), lift: t);
            // Both meshes are built only when fridgeCabinet is null and reused for every later
            // fridge, so later changes to the sizes do not reach the cached meshes.
            if (fridgeCabinet == null)
            {
                MeshBits body = new MeshBits();
                // The shell is the outer wall, a ring that forms the front rim at +d/2, and a
                // closed back at −d/2. The cavity has inward-facing walls and a back wall that
                // faces the opening.
                Band(body, outer, -d / 2f, d / 2f, outward: true);
                Ring(body, outer, inner, d / 2f, front: true);
                Cap(body, outer, -d / 2f, front: false);
                fridgeCabinet = body.Build("BagRoomFridgeCabinet");

                MeshBits cavity = new MeshBits();
                Band(cavity, inner, -d / 2f + t, d / 2f, outward: false);
                Cap(cavity, inner, -d / 2f + t, front: true);
                fridgeCabinetInside = cavity.Build("BagRoomFridgeInside");
            }
            // Both colliders go into the rig's list, which FridgeLook checks against the looked-at
            // collider.
            colliders.Add(MeshPart(group, "Cabinet", fridgeCabinet, fridgeBody, layer, true)
                .GetComponent<Collider>());
            colliders.Add(MeshPart(group, "Inside", fridgeCabinetInside, fridgeInside, layer, true)
                .GetComponent<Collider>());
        }
    }
}
