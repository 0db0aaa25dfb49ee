/*
 * Builds and runs the bag interior's looks and transitions: cloth, zipper and metal materials with
 * a generated weave texture, the empty-can clutter and the fridge corner, and the black screen
 * overlays used when moving between places or squeezing into the bag. It also throws scrap that
 * was dropped inside a pocket back out beside the bag. The eject path runs CanEject, then Ejected,
 * then EjectSoon on the dropping client; the host then runs ReceiveEject, which retries EjectScrap
 * through EjectWhenDown. The full-screen fade (fadeCard, fading, muted) and the squeeze fade
 * (squeezeCard, squeezeGroup, squeezeFade) are separate overlays with their own state, so one
 * never cancels the other.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using UnityEngine;
using Unity.Netcode;
using UnityEngine.InputSystem;
using UnityEngine.Rendering.HighDefinition;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        /// <summary>
        /// Creates the three shared room materials lazily, only once all three exist does it skip
        /// the work, so a partial set is rebuilt in full.
        /// </summary>
        private void EnsureMaterials()
        {
            if (fabric != null && zipper != null && metal != null) return;

            // The shader is taken from a belt bag's own renderer when one exists, so the room uses
            // whatever pipeline shader the game's items use; otherwise it falls back to HDRP/Lit,
            // then Standard.
            Shader shader = null;
            BeltBagItem ownBag = UnityEngine.Object.FindObjectOfType<BeltBagItem>();
            // FindSfxMixer runs before the null check on ownBag, so it receives null when no belt
            // bag is in the scene.
            FindSfxMixer(ownBag);
            if (ownBag != null)
            {
                Renderer r = ownBag.GetComponentInChildren<SkinnedMeshRenderer>();
                if (r == null) r = ownBag.GetComponentInChildren<MeshRenderer>();
                if (r != null && r.sharedMaterial != null) shader = r.sharedMaterial.shader;
            }
            if (shader == null) shader = Shader.Find("HDRP/Lit");
            if (shader == null) shader = Shader.Find("Standard");

            Texture2D weave = MakeWeaveTexture();
            // In HDRP a material has to be validated once before the camera draws anything of its,
            // or it will stay invisible, which reads exactly like "the interior is black".
            fabric = NewMaterial(shader, "BagRoomFabric", weave, Color.white, 0.12f);
            // Zipper cloth reuses the weave texture, tinted grey-blue; only the metal material
            // goes untextured and shinier.
            zipper = NewMaterial(shader, "BagRoomZipper", weave, new Color(0.55f, 0.60f, 0.70f), 0.12f);
            metal  = NewMaterial(shader, "BagRoomZipperMetal", null, new Color(0.72f, 0.73f, 0.78f), 0.60f);
            // NewMaterial sets _Metallic to 0 on every material, so the metal one has to be raised
            // afterwards.
            metal.SetFloat("_Metallic", 0.8f);
        }

        /// <summary>
        /// Writes each value under both the HDRP property name and the legacy one, guarded by
        /// HasProperty, so the same call works with any of the three candidate shaders.
        /// </summary>
        private static Material NewMaterial(Shader shader, string name, Texture2D texture,
            Color tint, float smoothness)
        {
            Material m = new Material(shader);
            m.name = name;
            // HideAndDontSave keeps the material out of the hierarchy, out of saved scenes and out
            // of Resources.UnloadUnusedAssets, so it lives until destroyed by hand.
            m.hideFlags = HideFlags.HideAndDontSave;
            if (texture != null)
            {
                if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", texture);
                if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", texture);
            }
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", tint);
            if (m.HasProperty("_Color")) m.SetColor("_Color", tint);
            if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", smoothness);
            if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0f);
            // A validation failure is only logged at debug level; the material is still returned
            // and used.
            try { HDMaterial.ValidateMaterial(m); }
            catch (Exception e) { Plugin.Log.LogDebug("Couldn't validate " + name + ": " + e.Message); }
            return m;
        }

        // The cloth the bag is made of: a basket weave, each square a little bundle of threads
        // running one way or the other.
        private static Texture2D MakeWeaveTexture()
        {
            // The texture is 256 by 256 pixels in 8-pixel squares, giving 32 by 32 squares; la and
            // lb hold one brightness per column and per row, each between 0.92 and 1.08.
            Color navy = new Color(0.17f, 0.31f, 0.74f), steel = new Color(0.14f, 0.27f, 0.66f);
            const int px = 256, cell = 8;
            float[] la = new float[32], lb = new float[32];
            // A fixed seed makes System.Random yield the same sequence, so the cloth comes out the
            // same on every build of the room.
            System.Random rng = new System.Random(1234);
            for (int i = 0; i < 32; i++) { la[i] = 0.92f + (float)rng.NextDouble() * 0.16f;
                lb[i] = 0.92f + (float)rng.NextDouble() * 0.16f; }

            Color32[] pixels = new Color32[px * px];
            for (int y = 0; y < px; y++) for (int x = 0; x < px; x++)
            {
                int A = x / cell, B = y / cell;
                // Squares alternate in a checkerboard: when column plus row is even the threads
                // run along x (warp), otherwise along y.
                bool warp = ((A + B) & 1) == 0;
                // u is the position across the threads and v along them, both sampled at pixel
                // centres; for x = 3 in a warp square u = 3.5 / 8 = 0.4375.
                float u = ((warp ? x : y) % cell + 0.5f) / cell;
                float v = ((warp ? y : x) % cell + 0.5f) / cell;

                // Each bundle is brightest in its middle and darker at its edges: at u = 0.4375
                // the first factor is about 0.72 + 0.28 × 0.98 ≈ 0.995, at the edge pixel u =
                // 0.0625 it is about 0.775; v shades more gently, from 0.82 to 1.
                float shade = (0.72f + 0.28f * Mathf.Sin(Mathf.PI * u)) * (0.82f + 0.18f * Mathf.Sin(Mathf.PI * v));
                // Warp squares take their column's brightness and weft squares their row's, so
                // neighbouring bundles differ slightly.
                shade *= warp ? la[A] : lb[B];
                // Per-pixel noise of ±3% breaks up the smooth bands.
                shade *= 0.97f + (float)rng.NextDouble() * 0.06f;
                Color c = (warp ? navy : steel) * shade;
                // Alpha is forced to 1 because multiplying a Color by shade also scales its alpha.
                pixels[y * px + x] = new Color(c.r, c.g, c.b, 1f);
            }

            Texture2D t = new Texture2D(px, px, TextureFormat.RGBA32, true)
            { name = "BagRoomWeave", wrapMode = TextureWrapMode.Repeat,
              filterMode = FilterMode.Trilinear, anisoLevel = 4, hideFlags = HideFlags.HideAndDontSave };
            t.SetPixels32(pixels);
            // Builds the mip chain and then drops the CPU-side copy, so the pixels can't be read
            // or edited after this.
            t.Apply(true, true);
            return t;
        }

        // Whether scrap the player drops inside the pocket can be thrown back out by the bag.
        internal bool CanEject(PlayerControllerB player, GrabbableObject item)
        {
            // Only spawned, non-weapon scrap that isn't itself a belt bag qualifies, and only
            // while the player is inside.
            if (!Inside || item == null || item.itemProperties == null
                || !item.itemProperties.isScrap || item is BeltBagItem) return false;
            if (BagStoragePatches.IsAllowedWeapon(item)) return false;
            // The network id must fit below EjectCellShift because the cell number is packed into
            // the bits above it; an id that large would overlap the cell.
            if (item.NetworkObject == null || !item.NetworkObject.IsSpawned
                || item.NetworkObjectId >= (1UL << EjectCellShift)) return false;

            int cell = CellAt(player.transform.position);
            // The player must stand in a pocket cell, and the visited bag must have a reachable
            // spot outside according to OutByBag.
            return cell >= 0 && visit?.Bag != null && OutByBag(visit.Bag) != null;
        }

        internal void Ejected(PlayerControllerB player, GrabbableObject item)
        {
            int cell = CellAt(player.transform.position);
            if (cell < 0 || !isActiveAndEnabled) return;
            // Packs the id and the cell into one value: with id 17 and cell 3 the payload is 17 |
            // (3 << EjectCellShift), and EjectScrap splits it back into 17 and 3.
            StartCoroutine(EjectSoon(player, item, item.NetworkObjectId | ((ulong)(uint)cell << EjectCellShift)));
        }

        /// <summary>
        /// Runs on the client that dropped the item and forwards the packed payload to the host.
        /// </summary>
        private IEnumerator EjectSoon(PlayerControllerB player, GrabbableObject item, ulong payload)
        {
            float waited = 0f;
            // Waits for the item to leave the player's hands; if a second passes and it is still
            // held, the drop never happened and nothing is ejected.
            while (player != null && item != null && player.currentlyHeldObjectServer == item)
            {
                if (waited > 1f) yield break;   // still holding it; it was never dropped
                yield return null; waited += Time.deltaTime;
            }
            // An item picked up by anyone in the meantime is not ejected.
            if (item == null || item.isHeld) yield break;

            if (HUDManager.Instance != null)
                HUDManager.Instance.DisplayTip("Scrap ejected",
                    "It's on the ground outside, by the bag.", false, false, "LC_Tip1");
            yield return new WaitForSeconds(EjectAfter);   // let the drop settle before it leaves
            // The host runs the eject itself and relays it to the others; a client only asks the
            // host, which then does both.
            if (IsRoomHost) { ReceiveEject(payload); RelayEvent(RoomMessage.Eject, payload, ulong.MaxValue); }
            else SendToHost(RoomMessage.Eject, payload);
        }

        private void ReceiveEject(ulong payload)
        {
            // Nothing runs on a disabled instance, since it can't start coroutines.
            if (isActiveAndEnabled) StartCoroutine(EjectWhenDown(payload));
        }

        private IEnumerator EjectWhenDown(ulong payload)
        {
            float waited = 0f;
            // Retries every frame for up to three seconds; EjectScrap returns false only while the
            // item is held or pocketed, so this keeps waiting for it to be put down again.
            while (waited < 3f) { if (EjectScrap(payload)) yield break; yield return null; waited += Time.deltaTime; }
        }

        /// <summary>
        /// Returns true to stop the retries, both on success and on every case that can never
        /// succeed, such as an unknown id or a bag with nowhere to drop things.
        /// </summary>
        private bool EjectScrap(ulong payload)
        {
            NetworkManager nm = network;
            int cell = (int)(payload >> EjectCellShift);
            ulong netId = payload & ((1UL << EjectCellShift) - 1);
            if (nm == null || nm.SpawnManager == null || !nm.SpawnManager.SpawnedObjects.TryGetValue(netId, out NetworkObject netObj)
                || netObj == null) return true;

            GrabbableObject item = netObj.GetComponent<GrabbableObject>();
            if (item == null) return true;
            if (item.isHeld || item.isPocketed) return false;           // picked up again; try later
            // Items no longer in any pocket cell are left alone.
            if (CellAt(item.transform.position) < 0) return true;       // it escaped some other way
            BeltBagItem bag = null;
            // slotOfBag maps a bag's network id to its cell; if several bags share the cell, the
            // last match in enumeration order wins.
            foreach (KeyValuePair<ulong, int> pair in slotOfBag)   // find the bag that holds this cell
                if (pair.Value == cell && nm.SpawnManager.SpawnedObjects.TryGetValue(pair.Key, out NetworkObject o)
                    && o != null) bag = o.GetComponent<BeltBagItem>();
            var dest = bag == null ? null : OutByBag(bag);
            if (dest == null) return true;

            Vector3 pos = dest.Value.pos; bool factory = dest.Value.factory;
            StartOfRound som = StartOfRound.Instance;
            // Drop points inside the ship go under the elevator transform so the item moves with
            // the ship; anywhere else they go under the props container.
            bool inside = som != null && som.shipBounds != null && som.shipBounds.bounds.Contains(pos);
            Transform parent = som == null ? null : (inside ? som.elevatorTransform : som.propsContainer);

            // SetParent keeps world position; the item is then placed exactly on the drop point.
            if (parent != null) item.transform.SetParent(parent, true);
            item.transform.position = pos;
            Vector3 floor = item.GetItemFloorPosition(pos);
            // The falling fields are local to the new parent, so both points are converted into
            // its space; with no parent they stay in world space.
            item.startFallingPosition = parent != null ? parent.InverseTransformPoint(pos) : pos;
            item.targetFloorPosition = parent != null ? parent.InverseTransformPoint(floor) : floor;
            // Resetting the fall state makes the item drop from the drop point down to the floor
            // below it, as a dropped item would.
            item.fallTime = 0f;
            item.hasHitGround = false;
            item.reachedFloorTarget = false;
            item.isInFactory = factory;
            item.isInElevator = inside;
            item.isInShipRoom = inside && som.shipInnerRoomBounds != null && som.shipInnerRoomBounds.bounds.Contains(pos);
            item.EnablePhysics(true);

            Plugin.Log.LogInfo("Threw a " + item.itemProperties?.itemName + " out of the belt bag.");
            return true;
        }

        /// <summary>
        /// Returns null when the bag is unusable as a way out: not spawned, inside another belt
        /// bag, carried by someone inside a pocket, lying inside a pocket, or below y = -300.
        /// </summary>
        private static (Vector3 pos, bool factory)? OutByBag(BeltBagItem bag)
        {
            if (bag == null || !bag.NetworkObject || !bag.NetworkObject.IsSpawned
                || bag.insideAnotherBeltBag != null) return null;

            PlayerControllerB holder = bag.playerHeldBy;
            // A carried bag drops things half a metre in front of its holder and 0.6 m up, taking
            // the holder's indoor state.
            if (holder != null && (bag.isHeld || bag.isPocketed))
            {
                if (CellAt(holder.transform.position) >= 0) return null;   // the holder is inside a pocket themselves
                return (holder.transform.position + holder.transform.forward * 0.5f + Vector3.up * 0.6f, holder.isInsideFactory);
            }
            if (bag.transform.position.y < -300f || CellAt(bag.transform.position) >= 0) return null;
            // A bag on the ground drops things 0.4 m above itself, taking the bag's own indoor
            // state.
            return (bag.transform.position + Vector3.up * 0.4f, bag.isInFactory);
        }

        // Empty cans, opened, lying and standing about at the back.
        private void BuildEmptyCans(GameObject secret, float inner, int layer)
        {
            EnsureFridgeMaterials();
            // All offsets here are doubled, matching the doubled can scale below, so the layout
            // keeps its proportions at twice the size.
            float back = -0.20f * 2f;
            (float across, float fromLip, float bearing, bool lying, float size)[] spares =
                {
                    (0.20f, -0.12f,  20f, false, 1f),
                    (0.29f,  0.04f, 130f, false, 1f),
                    (0.36f, -0.27f,  35f, true,  1f),
                    (0.17f,  0.20f,  70f, false, 0.42f),
                    (0.45f,  0.13f, -60f, true,  1f),
                };
            // Each entry gives the offset across from inner, the depth from the lip, the yaw,
            // whether the can lies on its side, and its height factor.
            foreach (var s in spares)
            {
                GameObject spare = MakeCan(secret, layer);
                spare.name = "EmptyCan";
                OpenCan(spare);
                // A lying can rests on its radius and a standing one on its half height, both
                // doubled for the scale; a can of size 0.42 is lifted by CanHalfHeight × 0.84, so
                // its base sits on the floor.
                float lift = (s.lying ? CanRadius : CanHalfHeight * s.size) * 2f;
                // For the first entry x = inner + 0.40 and z = -0.40 + (-0.12 × 1.6) = -0.592.
                spare.transform.localPosition = new Vector3(inner + s.across * 2f, lift, back + s.fromLip * 0.8f * 2f);
                // Cans with size below 1 get a small tilt of 5° and -4°; lying cans are rolled 90°
                // onto their side.
                spare.transform.localRotation = Quaternion.Euler(s.size < 1f ? 5f : 0f, s.bearing, s.lying ? 90f : (s.size < 1f ? -4f : 0f));
                // A short can is squashed to its height factor and made slightly wider, then
                // doubled like the rest.
                spare.transform.localScale = (s.size < 1f ? new Vector3(1.12f, s.size, 1.05f) : Vector3.one) * 2f;
            }
        }

        /// <summary>
        /// A request made while a fade is already running is dropped, and its action never runs.
        /// </summary>
        private void FadeThrough(Action middle, float hold = 0f, bool cut = false,
            float before = 0f, bool mute = false)
        {
            if (fading) return;
            StartCoroutine(Fade(middle, hold, cut, before, mute));
        }

        /// <summary>
        /// Unscaled time is used throughout, so the fade still advances when the time scale is
        /// zero.
        /// </summary>
        private IEnumerator Fade(Action middle, float hold, bool cut, float before, bool mute)
        {
            fading = true;
            if (mute && !muted)
            {
                muted = true;
                AudioListener.pause = true;
            }
            CanvasGroup g = FadeCard();
            // With cut the screen goes black at once instead of fading.
            for (float t = 0f; t < FadeOutTime && !cut; t += Time.unscaledDeltaTime)
            {
                // If the card was destroyed by someone else, the state is cleaned up and the
                // action is never run.
                if (g == null) { DestroyFade(); yield break; }
                g.alpha = Mathf.SmoothStep(0f, 1f, t / FadeOutTime);
                yield return null;
            }
            if (g == null) { DestroyFade(); yield break; }
            g.alpha = 1f;
            // Waiting one frame and then to the end of the next ensures a fully black frame has
            // been drawn before the world changes behind it.
            yield return null;
            yield return new WaitForEndOfFrame();
            // Stays black for `before` seconds first, stopping early if the card or the visit goes
            // away.
            for (float t = 0f; t < before && fadeCard != null && visit != null; t += Time.unscaledDeltaTime)
                yield return null;
            if (fadeCard == null || visit == null) { DestroyFade(); yield break; }
            float blackAt = Time.unscaledTime;
            // An exception in the action is logged, and the fade still lifts, so the screen is
            // never stuck black.
            try { middle(); }
            catch (Exception e) { Plugin.Log.LogError("Moving between the bag's places failed: " + e); }
            // Two frames give the new place a chance to render before anything of it shows; those
            // frames count toward `hold`, which is measured from blackAt.
            yield return null;
            yield return null;
            while (Time.unscaledTime - blackAt < hold) yield return null;
            // Sound returns before the fade-in so it lines up with the picture coming back.
            if (muted)
            {
                AudioListener.pause = false;
                muted = false;
            }
            for (float t = 0f; t < FadeInTime; t += Time.unscaledDeltaTime)
            {
                if (g == null) break;
                float p = Mathf.SmoothStep(0f, 1f, t / FadeInTime);
                g.alpha = 1f - p;
                yield return null;
            }
            // Also clears the fading flag, which lets the next FadeThrough run.
            DestroyFade();
        }

        // The fade belongs to the screen rather than the scene, on an overlay of its own.
        private CanvasGroup FadeCard()
        {
            // Any earlier card is destroyed, so only one full-screen fade card exists at a time.
            if (fadeCard != null) GameObject.Destroy(fadeCard);
            return BlackCard("BagFade", out fadeCard);
        }

        /// <summary>
        /// Builds a screen-space overlay canvas with a black full-screen image that starts
        /// transparent; it survives scene loads and neither takes input nor blocks raycasts.
        /// </summary>
        private static CanvasGroup BlackCard(string name, out GameObject card)
        {
            card = new GameObject(name);
            UnityEngine.Object.DontDestroyOnLoad(card);
            Canvas canvas = card.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A sorting order of 350 places it above overlay canvases with a lower order.
            canvas.sortingOrder = 350;
            CanvasGroup group = card.AddComponent<CanvasGroup>();
            group.alpha = 0f;
            group.interactable = group.blocksRaycasts = false;
            RectTransform rect = new GameObject("Black", typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(card.transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            // Anchors at 0 and 1 with zero offsets stretch the image over the whole screen at any
            // resolution.
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            rect.gameObject.AddComponent<UnityEngine.UI.Image>().color = Color.black;
            return group;
        }

        // The screen darkens while the wearer shrinks into the bag.
        private void SqueezeDarken()
        {
            SqueezeFadeTo(1f, ShrinkSeconds, false);
        }

        private void SqueezeLighten()
        {
            // The pocket should not appear behind the closing bag. Start opaque, give the scene its
            // first rendered frames, and only then reveal it.
            SqueezeFadeTo(0f, 0.45f, true);
        }

        /// <summary>
        /// Any running squeeze fade is stopped first, so the latest request always wins.
        /// </summary>
        private void SqueezeFadeTo(float alpha, float seconds, bool settle)
        {
            if (squeezeFade != null) StopCoroutine(squeezeFade);
            squeezeFade = null;
            if (squeezeGroup == null)
            {
                // With no card and a transparent target there is nothing to fade.
                if (alpha <= 0f) { DestroySqueezeFade(); return; }
                if (squeezeCard != null) GameObject.Destroy(squeezeCard);
                squeezeGroup = BlackCard("BagSqueezeFade", out squeezeCard);
            }
            if (!isActiveAndEnabled)
            {
                // A disabled instance can't run the coroutine. Apply the requested target directly
                // so the player is never left unable to see their new surroundings.
                if (alpha <= 0f) DestroySqueezeFade();
                else squeezeGroup.alpha = alpha;
                return;
            }
            squeezeFade = StartCoroutine(SqueezeFading(alpha, seconds, settle));
        }

        /// <summary>
        /// The fade starts from the card's current alpha, so a darkening stopped at 0.6 and
        /// followed by a lighten goes smoothly from 0.6 to 0.
        /// </summary>
        private IEnumerator SqueezeFading(float alpha, float seconds, bool settle)
        {
            // With settle, two frames pass with the card still at its old alpha before the reveal
            // begins.
            if (settle)
            {
                yield return null;
                yield return null;
            }
            float from = squeezeGroup != null ? squeezeGroup.alpha : 0f;
            for (float t = 0f; t < seconds && squeezeGroup != null; t += Time.unscaledDeltaTime)
            {
                squeezeGroup.alpha = Mathf.Lerp(from, alpha, Mathf.SmoothStep(0f, 1f, t / seconds));
                yield return null;
            }
            squeezeFade = null;
            // Reaching full transparency removes the card completely instead of leaving an
            // invisible overlay.
            if (alpha <= 0f) DestroySqueezeFade();
            else if (squeezeGroup != null) squeezeGroup.alpha = alpha;
        }

        private void DestroySqueezeFade()
        {
            if (squeezeCard != null) GameObject.Destroy(squeezeCard);
            squeezeCard = null;
            squeezeGroup = null;
        }

        /// <summary>
        /// Undoes everything Fade set up, and is safe to call more than once.
        /// </summary>
        private void DestroyFade()
        {
            fading = false;
            if (muted)
            {
                AudioListener.pause = false;
                muted = false;
            }
            if (fadeCard != null) GameObject.Destroy(fadeCard);
            fadeCard = null;
        }

        /// <summary>
        /// Falls back to CrackClip when no can-opening clip was found.
        /// </summary>
        private static AudioClip OpenClip => canOpenClip != null ? canOpenClip : CrackClip();

        private void PlayDrinking(Transform can)
        {
            if (drinkClip != null) PlayAt(can.position, drinkClip, 0.9f, 1f);
            else StartCoroutine(Gulps(can));   // no recorded clip to play
        }

        // A tall table in the corner with a small fridge on it, stocked with cans.
        private void BuildFridgeCorner(GameObject secret, int cell, float inner, int layer)
        {
            EnsureFridgeMaterials();
            // Places the table in the far corner: 2 m past inner, less the half table and a gap.
            float x = inner + 2f - 0.31f - 0.08f;
            float z = -0.24f;
            GameObject table = Group(secret, "TallTable", new Vector3(x, 0f, z), 0f, layer);
            // The top is centred at 0.98 m and 0.04 m thick, so its upper face is at 1.00 m; the
            // 0.96 m legs centred at 0.48 m reach its underside.
            Block(table, "Top", new Vector3(0f, 0.98f, 0f), new Vector3(TableSize, 0.04f, TableSize), wood, layer, true);
            float leg = 0.26f;
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    Block(table, "Leg", new Vector3(sx * leg, 0.48f, sz * leg), new Vector3(0.045f, 0.96f, 0.045f), wood, layer, false);
            foreach (float side in new[] { -1f, 1f })
            {
                Block(table, "Rail", new Vector3(side * leg, 0.25f, 0f), new Vector3(0.03f, 0.03f, leg * 2f), wood, layer, false);
                Block(table, "Rail", new Vector3(0f, 0.25f, side * leg), new Vector3(leg * 2f, 0.03f, 0.03f), wood, layer, false);
            }

            // The fridge is turned -90° and raised to 1.02 m; its feet are 0.02 m tall and centred
            // at -0.01 m, so their bottoms rest exactly on the table top.
            GameObject box = Group(secret, "MiniFridge", new Vector3(x, 1.02f, z), -90f, layer);
            Fridge fridge = new Fridge();
            // Spot is worked out in the box's rotated space and stored as a world point.
            fridge.Spot = box.transform.TransformPoint(new Vector3(0f, 0.0455f, 0.285f));
            float width = FridgeWidth, height = FridgeTall, depth = FridgeDepth, wall = FridgeWall;
            BuildFridgeCabinet(box, layer, fridge.Colliders);
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    Block(box, "Foot", new Vector3(sx * (width / 2f - 0.04f), -0.01f, sz * (depth / 2f - 0.04f)),
                        new Vector3(0.035f, 0.02f, 0.035f), radioGrille, layer, false);

            float shelfY = height * 0.5f;
            float shelfBack = -depth / 2f + wall, shelfFront = depth / 2f - 0.03f;
            Block(box, "Shelf", new Vector3(0f, shelfY, (shelfBack + shelfFront) / 2f),
                new Vector3(width - 2f * wall, 0.008f, shelfFront - shelfBack), metal, layer, false);
            // Stocks two levels, the fridge floor and the shelf, each with two rows of three cans,
            // making twelve cans.
            foreach (float floorY in new[] { wall, shelfY + FridgeDoorGap })
                foreach (float row in new[] { 0.07f, -0.07f })
                    for (int i = -1; i <= 1; i++)
                    {
                        GameObject can = MakeCan(box, layer);
                        can.transform.localPosition = new Vector3(i * 0.12f, floorY + CanHalfHeight, row);
                        can.transform.localRotation = Quaternion.Euler(0f, i * 40f + row * 300f, 0f);
                        // The middle can of the front row on the shelf is the one remembered as
                        // TakenCan.
                        if (i == 0 && row > 0f && floorY > wall) fridge.TakenCan = can;
                    }

            GameObject lamp = new GameObject("FridgeLight") { layer = layer };
            lamp.transform.SetParent(box.transform, false);
            lamp.transform.localPosition = new Vector3(0f, height - wall - 0.04f, 0f);
            Light light = lamp.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(0.85f, 0.93f, 1f);
            light.range = 1.2f;
            light.shadows = LightShadows.None;
            HDAdditionalLightData hdLight = lamp.AddComponent<HDAdditionalLightData>();
            hdLight.SetIntensity(60f, LightUnit.Lumen);
            hdLight.range = 1.2f;
            // The inside light is made fully set up but starts off; it is kept on the Fridge so it
            // can be switched on later.
            light.enabled = false;
            fridge.InsideLight = light;

            // The door is nested hinge, door, slab: the hinge sits at the cabinet's side edge, and
            // the slab is shifted half a width back across, so turning the hinge swings the slab
            // about that edge.
            float hingeSide = DoorHingeSide;
            GameObject hinge = new GameObject("DoorHinge") { layer = layer };
            hinge.transform.SetParent(box.transform, false);
            hinge.transform.localPosition = new Vector3(hingeSide * (width / 2f + 0.006f), 0f, depth / 2f + FridgeDoorGap + 0.04f);
            GameObject door = new GameObject("Door") { layer = layer };
            door.transform.SetParent(hinge.transform, false);
            door.transform.localPosition = new Vector3(-hingeSide * 0.006f, 0f, -0.04f);
            GameObject slab = new GameObject("DoorSlab") { layer = layer };
            slab.transform.SetParent(door.transform, false);
            slab.transform.localPosition = new Vector3(-hingeSide * width / 2f, 0f, 0f);
            BuildFridgeDoor(slab, layer, fridge.Colliders, 0.04f);

            // The handle goes on the side away from the hinge, BulbRadius in from the far edge.
            float handleX = -hingeSide * (width - BulbRadius);
            float handleY = height * 0.5f;
            Disc(door, "HandleBoss", new Vector3(handleX, handleY, 0.044f), 0.05f, 0.008f, fridgeChrome, layer);
            Block(door, "HandleLever", new Vector3(handleX + hingeSide * 0.045f, handleY, 0.056f),
                new Vector3(0.1f, 0.022f, 0.016f), fridgeChrome, layer, false);
            Disc(door, "HandleCap", new Vector3(handleX, handleY, 0.058f), 0.026f, 0.012f, fridgeChrome, layer);
            // Two hinges at 22% and 78% of the height, each with a leaf on the door, a knuckle at
            // the pivot and a matching leaf on the cabinet.
            foreach (float y in new[] { height * 0.22f, height * 0.78f })
            {
                Block(door, "HingeLeaf", new Vector3(hingeSide * -0.054f / 2f, y, 0.043f),
                    new Vector3(0.066f, 0.03f, 0.006f), fridgeChrome, layer, false);
                NoShadow(Round(door, "HingeKnuckle", new Vector3(hingeSide * 0.006f, y, 0.04f),
                    new Vector3(0.022f, 0.026f, 0.022f), PrimitiveType.Cylinder, fridgeChrome, layer));
                float leafBack = depth / 2f - 0.05f;
                float leafFront = depth / 2f + FridgeDoorGap + 0.04f;
                Block(box, "HingeSideLeaf", new Vector3(hingeSide * (width / 2f + FridgeDoorInset), y, (leafBack + leafFront) / 2f),
                    new Vector3(0.006f, 0.03f, leafFront - leafBack), fridgeChrome, layer, false);
            }

            GameObject sign = GameObject.CreatePrimitive(PrimitiveType.Quad);
            sign.name = "RocketSign";
            sign.layer = layer;
            sign.transform.SetParent(door.transform, false);
            sign.transform.localPosition = new Vector3(-hingeSide * (width / 2f - 0.015f), height * 0.6f, 0.0412f);
            // A quad's visible face points toward -z, so turning it 180° makes it face out from
            // the front of the door.
            sign.transform.localRotation = Quaternion.Euler(0f, 180f, 0f);
            sign.transform.localScale = new Vector3(FridgeSignWidth, FridgeSignHeight, 1f);
            // The quad's default collider is removed so the sign doesn't get in the way of the
            // door's own colliders.
            GameObject.Destroy(sign.GetComponent<Collider>());
            sign.GetComponent<MeshRenderer>().sharedMaterial = fridgeSign;
            NoShadow(sign);
            Block(door, "Badge", new Vector3(-hingeSide * width / 2f, height - 0.075f, 0.0415f),
                new Vector3(0.14f, 0.022f, 0.003f), fridgeChrome, layer, false);

            // The hinge, not the slab, is stored as the door so that rotating it opens the door
            // about its edge.
            fridge.Door = hinge.transform;
            // Each cell keeps its own fridge, and building again for the same cell replaces the
            // earlier entry.
            fridges[cell] = fridge;
        }
    }
}
