/*
 * Builds the cabin's furnishings out of primitive pieces: a fireplace with stone, mantel,
 * candlesticks, picture, logs, a screen, animated flame tongues, glow quads, sparks and a shadowed
 * light; curtains on rods; candles; and a mantel clock. It also makes the shared materials, a
 * pixel photo texture and a synthesized curtain sound. Curtain state is kept per cabin cell in
 * curtainsDrawn, so a cabin built later still shows it. CurtainLook records the curtain under the
 * cursor in lookedCurtain, and HandleCurtainInteract reads it to toggle that window. DrawCurtain
 * updates the stored state, animates built cabins and sends the change, while CurtainDrawn applies
 * received changes without sending them again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations.Rigging;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        private void BuildFireplace(GameObject root, int layer, Cabin cabin)
        {
            // The jambs and breast sit at fireZ, while the firebox, hearth, mantel and logs are
            // all offset from mantelZ, so changing mantelZ moves that group without moving the
            // stone front.
            float fireZ = -2.2f;
            float mantelZ = -1.9f;

            Material stone = cabinStone;

            // The jambs and the breast.
            foreach (float side in new float[] { -1, 1 })
            {
                // The jambs sit at x = ±0.675 and are centred at half their 0.78 height, so they
                // stand on the floor; their inner faces sit at ±0.45, which frames the 0.9-wide
                // firebox.
                Block(root, "Jamb", new Vector3(side * 2.7f / 4, 0.39f, fireZ), new Vector3(0.45f, 0.78f, 0.6f), stone, layer, true);
            }
            // The breast spans y 0.78 to 2.6, resting on the jambs, and its 1.8 width reaches the
            // jambs' outer faces at ±0.9.
            Block(root, "Breast", new Vector3(0, 1.69f, fireZ), new Vector3(1.8f, 1.82f, 0.6f), stone, layer, true);

            // What is back here is never looked at, so none of it throws a shadow.
            Material soot = cabinSoot;
            // The firebox is 0.9 wide, 0.78 tall and 0.45 deep, centred at mantelZ - 0.225, so it
            // spans mantelZ - 0.45 to mantelZ; the back is set a further ScreamChance behind that.
            NoShadow(Block(root, "FireBack", new Vector3(0, 0.39f, mantelZ - 0.45f - ScreamChance), new Vector3(0.9f, 0.78f, 0.02f), soot, layer, false));
            foreach (float side in new float[] { -1, 1 })
            {
                // The sides at x = ±0.44 keep their 0.02 thickness just inside the jambs' inner
                // faces at ±0.45.
                NoShadow(Block(root, "FireSide", new Vector3(side * 0.44f, 0.39f, mantelZ - 0.225f), new Vector3(0.02f, 0.78f, 0.45f), soot, layer, false));
            }
            // The top is centred at 0.77 with 0.02 thickness, which closes the box right at the
            // jamb height of 0.78.
            NoShadow(Block(root, "FireTop", new Vector3(0, 0.77f, mantelZ - 0.225f), new Vector3(0.9f, 0.02f, 0.45f), soot, layer, false));

            // The stone in front of it.
            Block(root, "Hearth", new Vector3(0, 0.04f, mantelZ + PocketDroneVolume), new Vector3(DoorTall, TubSide, 0.5f), stone, layer, true);
            // The fire floor's top sits at 0.1, and the logs and flames below are placed above it.
            NoShadow(Block(root, "FireFloor", new Vector3(0, 0.05f, mantelZ - 0.225f), new Vector3(0.9f, 0.1f, 0.45f), stone, layer, false));

            // The mantel, and the things standing on it.
            Block(root, "Mantel", new Vector3(0, 1.32f, mantelZ + 0.06f), new Vector3(2f, CushionThick, 0.26f), cabinLogDark, layer, true);
            foreach (float x in new float[] { -0.7f, PocketDronePitch })
            {
                // Each candlestick is a group, so its parts and candle are placed relative to the
                // stick's own origin on the mantel.
                GameObject candleStick = Group(root, "Candlestick", new Vector3(x, 1.365f, mantelZ + 0.05f), 0f, layer);
                NoShadow(Round(candleStick, "Foot", new Vector3(0, SeamWidth, 0), new Vector3(TubSide, SeamWidth, TubSide), PrimitiveType.Cylinder, cabinCopper, layer));
                NoShadow(Round(candleStick, "Knop", new Vector3(0, 0.02f, 0), new Vector3(0.035f, 0.016f, 0.035f), PrimitiveType.Sphere, cabinCopper, layer));
                NoShadow(Round(candleStick, "Stem", new Vector3(0, 0.045f, 0), new Vector3(0.022f, FridgeWall, 0.022f), PrimitiveType.Cylinder, cabinCopper, layer));
                NoShadow(Round(candleStick, "Tray", new Vector3(0, 0.071f, 0), new Vector3(0.06f, FridgeDoorInset, 0.06f), PrimitiveType.Cylinder, cabinCopper, layer));
                // The candle stands at 0.074, just above the tray centred at 0.071.
                CabinCandle(candleStick, "Candle", new Vector3(0, 0.074f, 0), 0.04f, 0.13f, layer);
            }
            NoShadow(Block(root, "PictureFrame", new Vector3(0, 1.85f, mantelZ + 0.015f), new Vector3(0.74f, 0.5f, 0.03f), cabinLogDark, layer, false));
            if (cabinPicture != null)
            {
                // The picture is only made when its material exists, though the frame behind it is
                // always built.
                GameObject picture = Round(root, "Picture", new Vector3(0, 1.85f, mantelZ + ButtonDimple), new Vector3(0.64f, 0.4f, 1), PrimitiveType.Quad, cabinPicture, layer);
                // A Unity quad is seen from its -Z side, so this half turn makes it face +Z, the
                // side the hearth and screen rail are on.
                picture.transform.localRotation = Quaternion.Euler(0, 180, 0);
                NoShadow(picture);
            }

            // The coals, and the three logs on them.
            float logZ = mantelZ - 0.225f + 0.02f;
            // logZ is 0.02 in front of the firebox centre, and the embers, logs and the Fire
            // object share it.
            NoShadow(Round(root, "Embers", new Vector3(0, 0.105f, logZ), new Vector3(0.62f, ScreamChance, 0.3f), PrimitiveType.Sphere, cabinEmber, layer));
            GameObject log1 = Round(root, "FireLog", new Vector3(-0.02f, 0.15f, logZ + 0.06f), new Vector3(0.12f, 0.3f, 0.12f), PrimitiveType.Cylinder, cabinCharred, layer);
            // The three logs share the HomeArrivalYaw tilt about z but have different yaws (8,
            // -12, 30), so they cross one another.
            log1.transform.localRotation = Quaternion.Euler(0, 8, HomeArrivalYaw);
            GameObject log2 = Round(root, "FireLog", new Vector3(0.03f, 0.15f, logZ - 0.07f), new Vector3(0.11f, 0.28f, 0.11f), PrimitiveType.Cylinder, cabinCharred, layer);
            log2.transform.localRotation = Quaternion.Euler(0, -12, HomeArrivalYaw);
            GameObject log3 = Round(root, "FireLog", new Vector3(0, 0.25f, logZ), new Vector3(0.1f, 0.26f, 0.1f), PrimitiveType.Cylinder, cabinCharred, layer);
            log3.transform.localRotation = Quaternion.Euler(0, 30, HomeArrivalYaw);
            foreach (GameObject s in new GameObject[] { log1, log2, log3 })
            {
                NoShadow(s);
            }

            // A rail across the front, with its bars.
            NoShadow(Block(root, "ScreenRail", new Vector3(0, 0.48f, mantelZ + TubSide), new Vector3(1f, 0.015f, 0.015f), metal, layer, false));
            // The bars are spaced a fixed 0.1 apart from x = -0.5, so they reach the rail's other
            // end at 0.5 only when the loop runs to i = 10.
            for (int i = 0; i <= FridgeCornerSegments; i++)
            {
                NoShadow(Block(root, "ScreenBar", new Vector3(-0.5f + i * 1f / 10, 0.29f, mantelZ + TubSide), new Vector3(0.008f, 0.4f, 0.008f), metal, layer, false));
            }

            // The flame itself.
            GameObject fire = new GameObject("Fire") { layer = layer };
            fire.transform.SetParent(root.transform, false);
            fire.transform.localPosition = new Vector3(0, 0.12f, logZ);
            // CabinFire is given its tongues, glow quads, sparks and light further down, once they
            // exist.
            CabinFire cookingFire = fire.AddComponent<CabinFire>();

            // A fixed seed gives every fireplace built by this method the same tongue and glow
            // layout.
            var rng = new System.Random(9);
            // One flame mesh is built lazily and shared through sharedMesh by every tongue and
            // candle flame.
            if (flameMesh == null)
            {
                flameMesh = MakeFlameMesh();
            }
            var tongues = new List<Transform>();
            // Rand returns a value in [0, 1), so (Rand() - 0.5f) gives jitter centred on zero.
            float Rand() => (float)rng.NextDouble();
            // A tongue of flame, made from the shared flame mesh.
            void Tongue(string name, Vector3 at, float wide, float tall, Material mat)
            {
                GameObject tongue = new GameObject(name) { layer = layer };
                tongue.transform.SetParent(fire.transform, false);
                tongue.transform.localPosition = at;
                tongue.transform.localScale = new Vector3(wide, tall, wide);
                tongue.AddComponent<MeshFilter>().sharedMesh = flameMesh;
                MeshRenderer r = tongue.AddComponent<MeshRenderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = ShadowCastingMode.Off;
                r.receiveShadows = false;
                // Each tongue's transform is collected so CabinFire receives them as a single
                // array.
                tongues.Add(tongue.transform);
            }
            // If either flame material is missing, no tongues are made and Tongues becomes an
            // empty array.
            if (cabinFlameOuter != null && cabinFlameCore != null)
            {
                // The outer tongues, spread along the logs, tallest in the middle.
                for (int i = 0; i < 7; i++)
                {
                    // Seven tongues step by CushionThick from x = -0.27, each with up to ±0.015 of
                    // jitter.
                    float along = -0.27f + i * CushionThick + (Rand() - 0.5f) * 0.03f;
                    // withIn is 1 at the centre and falls linearly to 0 at |along| = 0.35; for
                    // example, along = -0.27 gives 1 - 0.27/0.35 ≈ 0.23, so edge tongues get
                    // little of the extra height.
                    float withIn = 1f - Mathf.Abs(along) / 0.35f;
                    // The height is DroneVolume plus withIn times PocketDroneVolume plus up to
                    // 0.06 of randomness, which makes the middle tongues the tallest.
                    Tongue("Flame", new Vector3(along, 0.05f, (Rand() - 0.5f) * 0.1f), 0.1f + Rand() * 0.05f, DroneVolume + withIn * PocketDroneVolume + Rand() * 0.06f, cabinFlameOuter);
                }

                // The heart.
                for (int i = 0; i < 5; i++)
                {
                    // The heart tongues use a tighter 0.3 falloff and sit 0.06 forward of the
                    // outer row; for example, along = -0.18 gives withIn = 0.4.
                    float along = -0.18f + i * CushionThick + (Rand() - 0.5f) * 0.03f;
                    float withIn = 1f - Mathf.Abs(along) / 0.3f;
                    Tongue("FlameHeart", new Vector3(along, 0.06f, 0.06f + (Rand() - 0.5f) * 0.02f), 0.06f + Rand() * 0.02f, CushionThick + withIn * 0.13f + Rand() * 0.04f, cabinFlameCore);
                }
            }
            cookingFire.Tongues = tongues.ToArray();
            if (cabinFlame != null)
            {
                // A glow behind the flames.
                var balls = new List<Transform>();
                // The five glow quads are spread from x = -0.24 to 0.24 in steps of 0.12 and sit
                // at z = -0.04, behind the tongues.
                for (int i = 0; i < 5; i++)
                {
                    GameObject ball = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    ball.name = "FlameGlow";
                    ball.layer = layer;
                    // CreatePrimitive adds a collider, which is removed here so the glow does not
                    // block looks or movement; Destroy takes effect at the end of the frame.
                    Object.Destroy(ball.GetComponent<Collider>());
                    ball.transform.SetParent(fire.transform, false);
                    float width = PocketDroneVolume + Rand() * 0.1f;
                    ball.transform.localPosition = new Vector3(-0.24f + i * 0.12f + (Rand() - 0.5f) * 0.04f, 0.02f, -0.04f);
                    // The height is the width times TubLength plus up to 0.6, and the middle quad
                    // (i == 2) is made 25% taller again.
                    ball.transform.localScale = new Vector3(width, width * (TubLength + Rand() * 0.6f) * (i == 2 ? 1.25f : 1), 1);
                    MeshRenderer r = ball.GetComponent<MeshRenderer>();
                    r.sharedMaterial = cabinFlame;
                    r.shadowCastingMode = ShadowCastingMode.Off;
                    r.receiveShadows = false;
                    balls.Add(ball.transform);
                }
                // When cabinFlame is null, Flames is not assigned here.
                cookingFire.Flames = balls.ToArray();
            }
            cookingFire.Sparks = FireSparks(fire, layer);

            GameObject fireLight = new GameObject("FireLight") { layer = layer };
            fireLight.transform.SetParent(fire.transform, false);
            // The light sits 0.55 in front of the fire, so it lights the room rather than the
            // inside of the firebox.
            fireLight.transform.localPosition = new Vector3(0, 0.35f, 0.55f);
            Light light = fireLight.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1, 0.55f, FridgeSignWidth);
            // This range matches hd.range below, so keep the two equal if either changes.
            light.range = 12.87f;
            light.shadows = LightShadows.Soft;

            HDAdditionalLightData hd = fireLight.AddComponent<HDAdditionalLightData>();
            hd.range = 12.87f;
            // The same 1287 lumens is stored in cookingFire.Lumen at the end, so change both
            // together.
            hd.SetIntensity(1287f, LightUnit.Lumen);
            // If the HD shadow calls throw, the failure is logged at debug level and the fire is
            // still built, just without those shadow settings.
            try
            {
                hd.EnableShadows(true);
                hd.SetShadowResolution(512);
            }
            catch (Exception e)
            {
                Plugin.Log.LogDebug("Couldn't turn on the fire's shadows: " + e.Message);
            }
            cookingFire.Light = light;
            cookingFire.Hd = hd;
            cookingFire.Lumen = 1287f;
        }

        // --- Curtains --------------------------------------------------------

        // Is the thing being looked at one of the cabin's curtains?
        private bool CurtainLook(PlayerControllerB player, Cabin cabin, Collider looked)
        {
            // Resetting first means a curtain looked at earlier is not kept once the cursor moves
            // away, so HandleCurtainInteract sees null.
            lookedCurtain = null;
            foreach (CabinCurtain c in cabin.Curtains)
            {
                // The first curtain whose panel colliders include the looked-at collider wins, and
                // null entries in Curtains are skipped.
                if (c != null && c.Colliders.Contains(looked))
                {
                    lookedCurtain = c;
                    break;
                }
            }
            if (lookedCurtain == null)
            {
                return false;
            }
            // The tip offers the opposite of the curtain's current state.
            player.cursorTip.text = lookedCurtain.Closed ? "Open the curtains : [" + InteractKey() + "]" : "Close the curtains : [" + InteractKey() + "]";
            return true;
        }

        private bool HandleCurtainInteract(PlayerControllerB player)
        {
            // This reads the curtain found by the most recent CurtainLook call, so that call must
            // come first.
            CabinCurtain curtain = lookedCurtain;
            if (curtain == null)
            {
                return false;
            }
            // A negative cell means the player is not inside a cabin; nothing is drawn then, yet
            // the method still returns true because the curtain was looked at.
            int cell = CabinAt(player.transform.position);
            if (cell >= 0)
            {
                DrawCurtain(cell, curtain.Window, !curtain.Closed, true);
            }
            return true;
        }

        // Four windows per cabin, and which of their curtains are drawn.
        private void DrawCurtain(int cell, int window, bool closed, bool send)
        {
            // Only 8 cells and 4 windows per cell are valid; anything else, including a bad
            // decoded payload, is ignored without effect.
            if (cell < 0 || cell >= 8 || window < 0 || window >= 4)
            {
                return;
            }
            // The state is stored even when that cabin has not been built, so CabinCurtains
            // applies it when the cabin is made later.
            if (!curtainsDrawn.TryGetValue(cell, out bool[] drawn))
            {
                curtainsDrawn[cell] = drawn = new bool[4];
            }
            drawn[window] = closed;
            if (cabins.TryGetValue(cell, out Cabin made))
            {
                foreach (CabinCurtain c in made.Curtains)
                {
                    // Only curtains whose state actually changes are moved and make a sound, so
                    // repeating the same state stays silent.
                    if (c != null && c.Window == window && c.Closed != closed)
                    {
                        c.Closed = closed;
                        // The swish clip is synthesized on first use and reused afterwards, and
                        // the pitch is randomized for each curtain.
                        PlayAt(c.transform.position + Vector3.up * 1.4f, curtainClip ?? (curtainClip = MakeCurtainSwish()), 0.55f, UnityEngine.Random.Range(SmallChairBackTop, 1.08f));
                    }
                }
            }
            if (!send)
            {
                return;
            }
            // The payload packs the cell into bits 0-7, the window into bits 8-15 and closed into
            // bit 16; for example, cell 3, window 2, closed gives 3 + 512 + 65536 = 66051.
            ulong payload = (uint)cell | ((ulong)(uint)window << 8) | (closed ? (1ul << 16) : 0);
            // The host relays the event onward, passing ulong.MaxValue as the target, while a
            // client sends the event to the host instead.
            if (IsRoomHost)
            {
                RelayEvent(RoomMessage.Curtain, payload, ulong.MaxValue);
            }
            else
            {
                SendToHost(RoomMessage.Curtain, payload);
            }
        }

        private void CurtainDrawn(ulong payload)
        {
            // This unpacks the layout built in DrawCurtain, so 66051 gives cell 3, window 2,
            // closed; send is false so a received change is not sent again.
            DrawCurtain((int)(payload & 0xff), (int)((payload >> 8) & 0xff), (payload & (1ul << 16)) != 0, false);
        }

        // Two panels each, parted down the middle, on a rod above the window.
        private CabinCurtain CabinCurtains(GameObject g, int window, float windowW, int cell, int layer)
        {
            // The brackets sit at ±outer (half + 0.2), the finials at ±(half + 0.26), and the
            // rod's windowW + 0.5 length reaches ±(half + 0.25), between the two.
            float half = windowW / 2;
            float outer = half + 0.2f;
            float bottom = 0.87f;

            // The rod, with a bracket and a finial at each end.
            NoShadow(Block(g, "Rod", new Vector3(0, 1.88f, DroneVolume), new Vector3(windowW + 0.5f, 0.02f, 0.02f), cabinIron, layer, false));
            foreach (float side in new float[] { -1, 1 })
            {
                NoShadow(Block(g, "RodBracket", new Vector3(side * outer, 1.88f, TubSide), new Vector3(0.015f, 0.015f, DroneVolume), cabinIron, layer, false));
                NoShadow(Round(g, "Finial", new Vector3(side * (half + 0.26f), 1.88f, DroneVolume), Vector3.one * 0.04f, PrimitiveType.Sphere, cabinIron, layer));
            }

            CabinCurtain curtain = g.AddComponent<CabinCurtain>();
            curtain.Window = window;
            curtain.Outer = outer;
            curtain.OpenWidth = FridgeSignWidth;
            for (int i = 0; i < 2; i++)
            {
                float side = i == 0 ? -1 : 1;
                // Each panel is outer wide and centred at ±outer/2, so together they cover -outer
                // to outer and meet in the middle; the height is 1.88 - 0.87 = 1.01, centred at
                // 1.375.
                GameObject panel = Block(g, "Curtain", new Vector3(side * outer / 2, (1.88f + bottom) / 2, DroneVolume), new Vector3(outer, 1.88f - bottom, 0.03f), cabinPlaid, layer, true);
                NoShadow(panel);
                curtain.Panels[i] = panel.transform;
                // The panel colliders are what CurtainLook matches the cursor against.
                curtain.Colliders.Add(panel.GetComponent<Collider>());
            }

            bool[] drawn;
            // The stored state is restored here, and a cell with no entry starts with its curtains
            // open; Snap is called after Closed has been set.
            curtain.Closed = curtainsDrawn.TryGetValue(cell, out drawn) && drawn[window];
            curtain.Snap();
            return curtain;
        }

        // A swish of cloth: band-passed noise that swells and fades, with the rings clicking along the rod.
        private static AudioClip MakeCurtainSwish()
        {
            const float rate = 22050f;
            const float seconds = 0.7f;
            // 15435 is 22050 × 0.7, so the clip covers exactly the seconds that progress is
            // measured against.
            int length = 15435;
            float[] samples = new float[length];
            var rng = new System.Random(31);
            float low = 0f;
            float band = 0f;
            // Starting the peak above zero keeps the normalizing division finite even if every
            // sample were zero.
            float peak = 0.0001f;
            for (int i = 0; i < length; i++)
            {
                float time = i / rate;
                float progress = time / seconds;
                // The cutoff rises from 1800 Hz at both ends to 2600 Hz at mid-swish.
                float cutoff = Mathf.Lerp(1800f, 2600f, Mathf.Sin(progress * Mathf.PI));
                // This is the frequency coefficient of a state-variable filter: about 0.51 at 1800
                // Hz and 0.72 at 2600 Hz at this rate.
                float tune = 2f * Mathf.Sin(Mathf.PI * cutoff / rate);
                float noise = (float)rng.NextDouble() * 2f - 1f;
                // low and band carry the filter state between samples; the band output, damped by
                // 1/1.5, is what gets heard.
                low += tune * band;
                band += tune * (noise - low - band / 1.5f);
                // A sine hump swells and fades over the clip, and a 60 rad/s wobble adds ±20%
                // flutter on top.
                float envelope = Mathf.Sin(progress * Mathf.PI) * (0.8f + 0.2f * Mathf.Sin(time * 60f));
                // A 30-sample click every 1900 samples (about 86 ms) gives nine clicks, starting
                // at i = 0, and they fade as progress grows.
                float click = i % 1900 < 30 ? ((float)rng.NextDouble() - 0.5f) * 0.6f : 0f;
                samples[i] = band * envelope + click * (1f - progress);
                peak = Mathf.Max(peak, Mathf.Abs(samples[i]));
            }
            for (int i = 0; i < length; i++)
            {
                // Every sample is scaled so the loudest one reaches 0.6.
                samples[i] *= 0.6f / peak;
            }
            AudioClip clip = AudioClip.Create("BagCabinCurtain", length, 1, CabinRate, false);
            clip.SetData(samples, 0);
            return clip;
        }

        // A candle: wax, a rim, a drip, a wick, a small flame and a light that flickers with it.
        private void CabinCandle(GameObject parent, string name, Vector3 at, float wide, float tall, int layer)
        {
            GameObject candle = Group(parent, name, at, 0f, layer);
            // A Unity cylinder is 2 units tall at scale 1, so a y scale of tall/2 makes it tall
            // high, and centring it at tall/2 puts its base at the candle origin.
            NoShadow(Round(candle, "Wax", new Vector3(0, tall / 2, 0), new Vector3(wide, tall / 2, wide), PrimitiveType.Cylinder, cabinCandle, layer));
            NoShadow(Round(candle, "Rim", new Vector3(0, tall - 0.002f, 0), new Vector3(wide * 1.08f, FridgeDoorGap, wide * 1.08f), PrimitiveType.Cylinder, cabinCandle, layer));
            NoShadow(Round(candle, "Drip", new Vector3(wide * 0.48f, tall - 0.02f, 0), new Vector3(0.008f, 0.022f, 0.008f), PrimitiveType.Capsule, cabinCandle, layer));
            NoShadow(Block(candle, "Wick", new Vector3(0, tall + PipingRadius, 0), new Vector3(FridgeDoorInset, RugThick, FridgeDoorInset), cabinIron, layer, false));

            if (flameMesh == null)
            {
                flameMesh = MakeFlameMesh();
            }
            GameObject flame = new GameObject("Flame") { layer = layer };
            flame.transform.SetParent(candle.transform, false);
            flame.transform.localPosition = new Vector3(0, tall + FridgeDoorGap, 0);
            flame.transform.localScale = new Vector3(0.014f, 0.034f, 0.014f);
            flame.AddComponent<MeshFilter>().sharedMesh = flameMesh;
            MeshRenderer r = flame.AddComponent<MeshRenderer>();
            // When the flame core material is missing, the candle flame falls back to the ember
            // material.
            r.sharedMaterial = cabinFlameCore != null ? cabinFlameCore : cabinEmber;
            r.shadowCastingMode = ShadowCastingMode.Off;
            r.receiveShadows = false;

            Light light = CabinLight(candle, new Vector3(0, tall + 0.05f, 0), 30f, 1.8f, layer);
            light.color = new Color(1, ChairSeatDepth, 0.32f);
            // The flicker component is on the flame object but drives the HD data of the light
            // that CabinLight made.
            CandleFlicker flicker = flame.AddComponent<CandleFlicker>();
            flicker.Hd = light.GetComponent<HDAdditionalLightData>();
            flicker.Lumen = 42.9f;
        }

        // --- The mantel clock ------------------------------------------------

        private void MantelClock(GameObject g, int layer)
        {
            Material wood = cabinLogDark;
            Material brass = cabinCopper;

            // A plinth on four ball feet.
            foreach (float x in new float[] { -0.105f, 0.105f })
            {
                foreach (float z in new float[] { -0.04f, 0.04f })
                {
                    NoShadow(Round(g, "Foot", new Vector3(x, 0.008f, z), new Vector3(0.022f, 0.016f, 0.022f), PrimitiveType.Sphere, brass, layer));
                }
            }
            NoShadow(Block(g, "Plinth", new Vector3(0f, 0.027f, 0f), new Vector3(0.26f, 0.022f, 0.12f), wood, layer, false));

            // The case, and the arch over it.
            NoShadow(Block(g, "Case", new Vector3(0f, 0.095f, 0f), new Vector3(PocketDroneVolume, 0.115f, 0.1f), wood, layer, false));
            GameObject arch = Round(g, "Arch", new Vector3(0, 0.152f, 0), new Vector3(PocketDroneVolume, 0.05f, 0.15f), PrimitiveType.Cylinder, wood, layer);
            arch.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0, 0);
            NoShadow(arch);
            NoShadow(Block(g, "Moulding", new Vector3(0f, 0.153f, 0f), new Vector3(0.232f, 0.008f, SlotRadius), brass, layer, false));
            NoShadow(Round(g, "Finial", new Vector3(0, 0.236f, 0), new Vector3(0.022f, 0.022f, 0.022f), PrimitiveType.Sphere, brass, layer));

            // The face, and its marks.
            Vector3 faceAt = new Vector3(0, 0.13f, 0.05f);
            // The bezel, face, marks, hands and cap are stacked at rising z offsets from faceAt,
            // so each piece sits just in front of the one behind.
            GameObject bezel = Round(g, "Bezel", faceAt + new Vector3(0, 0, FridgeDoorGap), new Vector3(0.13f, FridgeDoorGap, 0.13f), PrimitiveType.Cylinder, brass, layer);
            bezel.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0, 0);
            NoShadow(bezel);
            GameObject face = Round(g, "Face", faceAt + new Vector3(0, 0, 0.0085f), new Vector3(0.112f, 0.001f, 0.112f), PrimitiveType.Cylinder, cabinLinen, layer);
            face.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0, 0);
            NoShadow(face);
            // The twelve marks step 30° apart, and every third one (12, 3, 6 and 9 o'clock) takes
            // RugThick as its length instead of CordRadius.
            for (int i = 0; i < 12; i++)
            {
                float deg = i * 30;
                float radius = 0.046f;
                float length = i % 3 == 0 ? RugThick : CordRadius;
                // x = -sin and y = cos start the marks at the top; seen from +Z, -x is on the
                // viewer's right, so i = 3 lands at three o'clock, and the z rotation by deg turns
                // each mark to point along its radius.
                GameObject tick = Block(g, "Mark", faceAt + new Vector3(-Mathf.Sin(deg * Mathf.Deg2Rad) * radius, Mathf.Cos(deg * Mathf.Deg2Rad) * radius, 0.0098f), new Vector3(FridgeDoorInset, length, 0.001f), cabinIron, layer, false);
                tick.transform.localRotation = Quaternion.Euler(0, 0, deg);
                NoShadow(tick);
            }

            // The hands, and the cap over their pivot.
            MantelClockHands hands = g.AddComponent<MantelClockHands>();
            // Each hand is an empty pivot at the face centre, and its blade spans from
            // -PipingRadius to length - PipingRadius, so rotating the pivot sweeps the blade
            // around the centre.
            Transform Hand(string name, float length, float width, float z)
            {
                GameObject hand = new GameObject(name) { layer = layer };
                hand.transform.SetParent(g.transform, false);
                hand.transform.localPosition = faceAt + new Vector3(0, 0, z);
                // The blade, proud of the pivot.
                NoShadow(Block(hand, "Blade", new Vector3(0, length / 2 - PipingRadius, 0), new Vector3(width, length, 0.001f), cabinIron, layer, false));
                return hand.transform;
            }
            // The minute hand sits at 0.0118, in front of the hour hand at 0.0108, and the cap at
            // 0.0125 covers both pivots.
            hands.Hour = Hand("HourHand", ButtonDimple, FridgeDoorGap, 0.0108f);
            hands.Minute = Hand("MinuteHand", 0.046f, WebThread, 0.0118f);
            GameObject cap = Round(g, "Cap", faceAt + new Vector3(0, 0, 0.0125f), new Vector3(0.008f, 0.001f, 0.008f), PrimitiveType.Cylinder, brass, layer);
            cap.transform.localRotation = Quaternion.Euler(HomeArrivalYaw, 0, 0);
            NoShadow(cap);
        }

        /// <summary>
        /// This exposes ClockMinutes as an internal static accessor.
        /// </summary>
        internal static float CompanyMinutes() => ClockMinutes();

        // --- Cabin dressing: stores --------------------------------------------

        private void EnsureCabinDetailMaterials()
        {
            // cabinPlaid is the first material made, so its presence marks the whole set as built,
            // and repeated calls return at once.
            if (cabinPlaid != null)
            {
                return;
            }
            // Every material here shares the fabric material's shader.
            Shader fab = fabric.shader;
            cabinPlaid = NewMaterial(fab, "BagCabinPlaid", MakePlaidTexture(), Color.white, 0.05f);
            cabinQuilt = NewMaterial(fab, "BagCabinQuilt", MakeQuiltTexture(), Color.white, 0.05f);
            cabinLinen = NewMaterial(fab, "BagCabinLinen", null, new Color(0.88f, 0.85f, 0.78f), TubSide);
            cabinIron = NewMaterial(fab, "BagCabinIron", null, new Color(CushionThick, CushionThick, 0.1f), 0.45f);
            // _Metallic is only set when the shader has that property.
            if (cabinIron.HasProperty("_Metallic"))
            {
                cabinIron.SetFloat("_Metallic", 0.7f);
            }
            cabinCopper = NewMaterial(fab, "BagCabinCopper", null, new Color(PocketDronePitch, 0.4f, PocketDroneVolume), 0.7f);
            if (cabinCopper.HasProperty("_Metallic"))
            {
                cabinCopper.SetFloat("_Metallic", 0.85f);
            }
            cabinBread = NewMaterial(fab, "BagCabinBread", null, new Color(ChairSeatDepth, SmallChairWidth, 0.2f), 0.2f);
            cabinBone = NewMaterial(fab, "BagCabinBone", null, new Color(0.8f, 0.74f, 0.6f), 0.3f);
            cabinJam = NewMaterial(fab, "BagCabinJam", null, new Color(0.45f, 0.05f, 0.1f), 0.6f);
            cabinHoney = NewMaterial(fab, "BagCabinHoney", null, new Color(0.85f, 0.55f, 0.12f), 0.7f);
            cabinOats = NewMaterial(fab, "BagCabinOats", null, new Color(0.82f, 0.74f, 0.55f), 0.1f);
            cabinWicker = NewMaterial(fab, "BagCabinWicker", null, new Color(0.62f, 0.48f, 0.28f), 0.1f);
            cabinRubber = NewMaterial(fab, "BagCabinRubber", null, new Color(0.05f, 0.05f, BulbRadius), 0.15f);
            cabinBootUpper = NewMaterial(fab, "BagCabinBootUpper", null, new Color(0.17f, DroneVolume, 0.15f), 0.2f);
            cabinPhoto = NewMaterial(fab, "BagCabinPhoto", MakeCabinPhoto(), Color.white, 0.35f);
        }

        // A small photograph, unpacked from raw RGB bytes: forty by forty.
        private static Texture2D MakeCabinPhoto()
        {
            // The data is read as three bytes per pixel in RGB order, with alpha forced to 255.
            byte[] data = Convert.FromBase64String(CabinPhotoPixels);
            const int W = CabinPhotoSize, H = CabinPhotoSize;
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.name = "BagCabinPhoto";
            tex.wrapMode = TextureWrapMode.Clamp;
            // Point filtering keeps each photo pixel sharp, and HideAndDontSave keeps the texture
            // out of scene saving and unloading.
            tex.filterMode = FilterMode.Point;
            tex.hideFlags = HideFlags.HideAndDontSave;
            Color32[] pixels = new Color32[W * H];
            // The loop stops at whichever runs out first, pixels or bytes, so pixels with no data
            // keep the default Color32, which is transparent black.
            for (int i = 0; i < pixels.Length && i * 3 + 2 < data.Length; i++)
            {
                pixels[i] = new Color32(data[i * 3], data[i * 3 + 1], data[i * 3 + 2], 255);
            }
            tex.SetPixels32(pixels);
            // Apply skips mipmaps and marks the texture no longer readable, which drops its
            // CPU-side copy.
            tex.Apply(false, true);
            return tex;
        }
    }
}
