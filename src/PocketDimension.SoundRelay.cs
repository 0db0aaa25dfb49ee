/*
 * Runs the bag room's shelves, builds and places its snow globe, relays sounds between bag rooms
 * and the outside world, and moves a player into or out of a bag. The shelf path is two steps:
 * ShelfLook sets lookedAtItem or lookingAtShelf each frame, and HandleShelfInteract then acts on
 * those flags through BagHands. RelaySounds uses a mark-and-sweep pass over the sources it has
 * moved: Consider marks each source still heard, and Restore undoes any that were not marked,
 * using the original settings that Begin saved in a Relayed record. SqueezeIn creates the shared
 * visit record, and SqueezeOut requires it to still exist.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.Rendering;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace BagOfHolding
{
	internal sealed partial class PocketDimension : MonoBehaviour
	{
		/// <summary>
		/// Hides each displayed item that is not being held and is still in some bag, then forgets
		/// every displayed item and shelf collider. Held or unbagged items are left where they are
		/// but are dropped from tracking.
		/// </summary>
		private void RestoreAllShelfItems()
		{
			foreach (GrabbableObject item in displayed.Keys)
			{
				if (item != null && !item.isHeld && InAnyBag(item))
					Hide(item);
			}
			displayed.Clear();
			shelves.Clear();
		}
		/// <summary>
		/// The bag of the current visit, or null when there is no visit.
		/// </summary>
		private BeltBagItem CurrentBag
		{
			get
			{
				return visit?.Bag;
			}
		}

		/// <summary>
		/// Gives a bag only for the local player, and only when their position maps to a room cell
		/// (CellAt of 0 or more). Other players and anyone outside get null.
		/// </summary>
		internal static BeltBagItem BagYoureIn(PlayerControllerB player)
		{
			if (Instance == null || player != WheelController.LocalPlayer || CellAt(player.transform.position) < 0)
				return null;
			return Instance.CurrentBag;
		}

		// Looking at the back wall: the bag's own stored items show on there, and holding something and
		// aiming at it puts it there.
		private void ShelfLook(PlayerControllerB player)
		{
			// Both flags are reset on every call, so HandleShelfInteract acts only on what was
			// aimed at on the latest look.
			lookedAtItem = null;
			lookingAtShelf = false;
			BeltBagItem bag = CurrentBag;
			if (bag == null)
				return;
			Transform camera = player.gameplayCamera.transform;
			if (!Physics.Raycast(camera.position, camera.forward, out RaycastHit hit, ShelfReach, GrabMask, QueryTriggerInteraction.Ignore))
				return;
			GrabbableObject item = hit.collider.GetComponentInParent<GrabbableObject>();
			// An item counts only if it is displayed and still in this bag. Anything else, such as
			// an item already taken out, falls through to the wall check.
			if (item != null && displayed.ContainsKey(item) && bag.objectsInBag.Contains(item))
			{
				lookedAtItem = item;
				player.cursorTip.text = "Take out " + BagRetrieval.ItemName(item) + " : [" + InteractKey() + "]";
				return;
			}
			// Shelf walls are keyed by the bag's slot. A hit on any collider outside that list
			// ends here, with no prompt.
			int slot = SlotOf(bag);
			if (!shelves.TryGetValue(slot, out List<Collider> wall) || !wall.Contains(hit.collider))
				return;
			GrabbableObject held = player.currentlyHeldObjectServer;
			// Holding nothing, or holding the bag itself, gives no prompt.
			if (held == null || held == bag)
				return;
			lookingAtShelf = true;
			// A non-null reason from CannotStore replaces the prompt. Otherwise the bag reads as
			// full once its count reaches LiningTiles.
			string cannotStore = BagRetrieval.CannotStore(held, false);
			player.cursorTip.text = cannotStore
				?? (bag.objectsInBag.Count >= LiningTiles ? "The bag is full." : "Put " + BagRetrieval.ItemName(held) + " on shelf : [" + InteractKey() + "]");
		}

		// The shelves run on the regular vanilla interact key, like taking a bag out and putting one
		// in: aim at the item and interact to take it out, aim at the wall holding something and
		// interact to put it on.
		private bool HandleShelfInteract(PlayerControllerB player)
		{
			// Returns true only when the press was used for a shelf action. False leaves the press
			// unhandled.
			BeltBagItem bag = CurrentBag;
			BagHands hands = BagHands.Instance;
			if (bag == null || hands == null)
				return false;
			// Bag membership is checked again because the item may have left the bag since
			// ShelfLook ran.
			if (lookedAtItem != null && bag.objectsInBag.Contains(lookedAtItem))
			{
				// TakeOut and StoreInto return a problem string, and ShowTip shows it only when it
				// is non-null.
				ShowTip(hands.TakeOut(player, new BagEntry(bag, lookedAtItem)));
				return true;
			}
			if (lookingAtShelf && player.currentlyHeldObjectServer != null)
			{
				ShowTip(hands.StoreInto(player, bag));
				return true;
			}
			return false;
		}

		/// <summary>
		/// A null problem means success, so nothing is shown.
		/// </summary>
		private static void ShowTip(string problem)
		{
			if (problem != null && HUDManager.Instance != null)
				HUDManager.Instance.DisplayTip("Belt Bag", problem, isWarning: false);
		}

		/// <summary>
		/// Builds the globe materials on the fabric material's shader. If any one of the seven is
		/// missing, all seven are made again.
		/// </summary>
		private void EnsureGlobeMaterials()
		{
			EnsureMaterials();
			if (globeWood != null && globeGlass != null && globeSnow != null && globeLog != null && globeLogDark != null && globeStone != null && globeWindow != null)
				return;
			Shader shader = fabric.shader;
			globeWood = NewMaterial(shader, "BagGlobeWood", null, new Color(0.36f, 0.2f, 0.1f), 0.55f);
			globeSnow = NewMaterial(shader, "BagGlobeSnow", null, new Color(0.93f, 0.95f, 1f), 0.2f);
			globeLog = NewMaterial(shader, "BagGlobeLog", null, new Color(0.45f, 0.28f, 0.15f), 0.2f);
			globeLogDark = NewMaterial(shader, "BagGlobeLogDark", null, new Color(0.26f, DroneVolume, CushionThick), 0.2f);
			globeStone = NewMaterial(shader, "BagGlobeStone", null, new Color(SmallChairWidth, 0.41f, 0.4f), 0.15f);
			globeWindow = NewMaterial(shader, "BagGlobeWindow", null, new Color(1f, 0.75f, 0.35f), 0.6f);
			// The window glows only when the shader has an emissive colour property.
			if (globeWindow.HasProperty("_EmissiveColor"))
				globeWindow.SetColor("_EmissiveColor", new Color(1f, 0.62f, 0.25f) * 6f);
			// A failed validation is swallowed, so the globe is still built with the material as
			// it is.
			try
			{
				HDMaterial.ValidateMaterial(globeWindow);
			}
			catch
			{
			}
			// The glass goes through SeeThrough, then gets its base colour alpha and loses the
			// transparent depth prepass, each only if the shader has that property.
			globeGlass = SeeThrough(NewMaterial(shader, "BagGlobeGlass", null, new Color(0.85f, SmallChairBackTop, 1f), 0.95f));
			if (globeGlass.HasProperty("_BaseColor"))
				globeGlass.SetColor("_BaseColor", new Color(0.85f, SmallChairBackTop, 1f, DroneVolume));
			if (globeGlass.HasProperty("_TransparentDepthPrepassEnable"))
				globeGlass.SetFloat("_TransparentDepthPrepassEnable", 0f);
			try
			{
				HDMaterial.ValidateMaterial(globeGlass);
			}
			catch
			{
			}
		}

		/// <summary>
		/// The little snow globe's parts: a round wooden plinth, a snowy field under a glass dome,
		/// and a log cabin standing on it. Returns the globe's root object.
		/// </summary>
		internal GameObject MakeSnowGlobeModel(GameObject parent, int layer)
		{
			// The materials must exist before any Round call uses them.
			EnsureGlobeMaterials();
			GameObject globe = new GameObject("SnowGlobe") { layer = layer };
			globe.transform.SetParent(parent.transform, false);
			// Each Round call takes a parent, name, local position, scale, primitive type,
			// material and layer, and returns the new GameObject.
			Round(globe, "Base", new Vector3(0f, 0.03f, 0f), new Vector3(0.2f, 0.03f, 0.2f), PrimitiveType.Cylinder, globeWood, layer);
			Round(globe, "BaseLip", new Vector3(0f, ButtonPull, 0f), new Vector3(0.17f, PipingRadius, 0.17f), PrimitiveType.Cylinder, globeWood, layer);
			Round(globe, "Snow", new Vector3(0f, TubSide, 0f), new Vector3(DroneVolume, ScreamChance, DroneVolume), PrimitiveType.Cylinder, globeSnow, layer);
			Round(globe, "Field", new Vector3(0f, 0.086f, 0f), new Vector3(0.14f, RugThick, 0.14f), PrimitiveType.Sphere, globeSnow, layer);

			GameObject cabin = new GameObject("Cabin") { layer = layer };
			cabin.transform.SetParent(globe.transform, false);
			cabin.transform.localPosition = new Vector3(0f, CushionThick, 0f);
			cabin.transform.localRotation = Quaternion.Euler(0f, 20f, 0f);
			Round(cabin, "Walls", new Vector3(0f, 0.015f, 0f), new Vector3(0.06f, 0.03f, 0.046f), PrimitiveType.Cube, globeLog, layer);
			// Log ends: 4 rows × 2 x signs × 2 z signs gives 16 cylinders at the wall corners,
			// each row 0.0075 higher than the one below.
			for (int y = 0; y < 4; y++)
			{
				foreach (float x in new float[] { -1f, 1f })
				{
					foreach (float z in new float[] { -1f, 1f })
					{
						Round(cabin, "LogEnd", new Vector3(x * 0.031f, FridgeDoorGap + y * 0.0075f, z * 0.024f), new Vector3(PipingRadius, 0.0035f, PipingRadius), PrimitiveType.Cylinder, globeLogDark, layer);
					}
				}
			}
			// Two roof slabs pitched at 38 degrees, each with snow on top.
			float deck = Mathf.Tan(38f * Mathf.Deg2Rad) * 0.031f;
			// deck = tan 38° × 0.031 ≈ 0.0242, the rise over half the cabin's width. Each slab is
			// centred half that rise above the wall top and offset 0.0155 to its side. Its length
			// along the slope is 0.031 / cos 38° ≈ 0.0393.
			foreach (float side in new float[] { -1f, 1f })
			{
				GameObject roof = Round(cabin, "Roof", new Vector3(0f, 0.03f + deck / 2f, side * 0.031f / 2f), new Vector3(0.076f, FridgeDoorGap, 0.031f / 0.7880108f), PrimitiveType.Cube, globeLogDark, layer);
				// Opposite tilt signs make the two slabs meet at the ridge.
				roof.transform.localRotation = Quaternion.Euler(side * 38f, 0f, 0f);
				// The snow is parented to the slab, so its scale and position are relative to the
				// slab's own size.
				GameObject roofSnow = Round(roof, "RoofSnow", new Vector3(0f, 1.1f, 0f), new Vector3(1.02f, 1.6f, 1.02f), PrimitiveType.Cube, globeSnow, layer);
				roofSnow.transform.localPosition = new Vector3(0f, 1.2f, 0f);
			}
			// Each gable is stepped in four boxes that follow the roof line.
			float pitch = Mathf.Tan(38f * Mathf.Deg2Rad) * 0.023f;
			// pitch = tan 38° × 0.023 ≈ 0.018. Each box is pitch/4 tall and centred pitch/8 above
			// its base h, so the four boxes stack from 0.03 up to 0.03 + pitch.
			foreach (float x in new float[] { -1f, 1f })
			{
				for (int step = 0; step < 4; step++)
				{
					float h = 0.03f + pitch * step / 4f;
					// Depth shrinks as the steps rise: step 0 gives 0.046 × 0.875 ≈ 0.040, and
					// step 3 gives 0.046 × 0.125 ≈ 0.006.
					float d = 0.046f * (1f - (step + 0.5f) / 4f);
					Round(cabin, "Gable", new Vector3(x * 0.028f, h + pitch / 8f, 0f), new Vector3(FridgeDoorGap, pitch / 4f, d), PrimitiveType.Cube, globeLog, layer);
				}
			}
			// The chimney spans from 0.1 to 1.4 pitches above the wall top (centre 0.75, height
			// 1.3). Its snow cap sits at 1.42 pitches, just above the chimney.
			Round(cabin, "Chimney", new Vector3(FlipFlopTop, 0.03f + pitch * 0.75f, -0.01f), new Vector3(0.011f, pitch * 1.3f, 0.011f), PrimitiveType.Cube, globeStone, layer);
			Round(cabin, "ChimneySnow", new Vector3(FlipFlopTop, 0.03f + pitch * 1.42f, -0.01f), new Vector3(0.013f, 0.002f, 0.013f), PrimitiveType.Cube, globeSnow, layer);
			Round(cabin, "Door", new Vector3(-0.012f, 0.0105f, 0.0236f), new Vector3(RugThick, 0.021f, 0.001f), PrimitiveType.Cube, globeLogDark, layer);
			foreach (float x in new float[] { 0.013f })
			{
				Round(cabin, "Window", new Vector3(x, 0.016f, 0.0236f), new Vector3(0.011f, 0.009f, 0.001f), PrimitiveType.Cube, globeWindow, layer);
			}
			foreach (float x in new float[] { -1f, 1f })
			{
				Round(cabin, "SideWindow", new Vector3(x * 0.0306f, 0.016f, 0f), new Vector3(0.001f, 0.009f, RugThick), PrimitiveType.Cube, globeWindow, layer);
			}
			Round(cabin, "Step", new Vector3(-0.012f, 0.001f, 0.028f), new Vector3(FlipFlopTop, 0.002f, 0.008f), PrimitiveType.Cube, globeLogDark, layer);
			// Snow flakes in the upper part of the dome, the same every time.
			System.Random drift = new System.Random(77);
			// The counter advances only for accepted points. Random points in the cube from −1 to
			// 1 are kept only inside the unit sphere with y at least ChairBackZ, so exactly 14
			// flakes are made.
			for (int i = 0; i < 14;)
			{
				Vector3 direction = new Vector3((float)drift.NextDouble() * 2f - 1f, (float)drift.NextDouble() * 2f - 1f, (float)drift.NextDouble() * 2f - 1f);
				if (direction.sqrMagnitude > 1f || direction.y < ChairBackZ)
					continue;
				Round(globe, "Flake", new Vector3(0f, 0.158f, 0f) + direction * 0.080000006f, Vector3.one * SeamWidth, PrimitiveType.Sphere, globeSnow, layer);
				i++;
			}
			// A Unity sphere has a diameter of 1, so scale 0.2 gives a dome of radius 0.1 around y
			// 0.158. Flakes offset by at most 0.08 stay inside it.
			MeshRenderer glass = Round(globe, "Glass", new Vector3(0f, 0.158f, 0f), Vector3.one * 0.1f * 2f, PrimitiveType.Sphere, globeGlass, layer).GetComponent<MeshRenderer>();
			glass.shadowCastingMode = ShadowCastingMode.Off;

			// Only the base casts a shadow.
			foreach (MeshRenderer renderer in globe.GetComponentsInChildren<MeshRenderer>())
			{
				// Every renderer except the one named Base stops casting shadows. The glass was
				// already turned off above.
				if (renderer != glass && renderer.name != "Base")
					renderer.shadowCastingMode = ShadowCastingMode.Off;
			}
			return globe;
		}
		private void HostHomeSnowGlobe(GameObject root)
		{
			// Spawns only on a host that spawns loot, with progression on, when the globe has not
			// been found in the save and no SnowGlobeItem exists in the scene.
			if (!HostSpawnsLoot || NoProgression || SnowGlobeItem.Properties == null || SnowGlobeSave.AlreadyFound() || UnityEngine.Object.FindObjectsOfType<SnowGlobeItem>().Length > 0)
				return;
			// A fixed point in the home room plus an offset rotated by HomeArrivalYaw.
			// TransformPoint then turns it into world space using root.
			Vector3 standFacing = new Vector3(6.375f, 0f, -6.3f) + Quaternion.Euler(0f, HomeArrivalYaw, 0f) * new Vector3(0.3f, 0.96f, -0.185f);
			// The integer Range excludes its upper bound, so the value falls between 150 and 200.
			int value = UnityEngine.Random.Range(150, 201);
			SpawnLoot(SnowGlobeItem.Properties, root.transform.TransformPoint(standFacing), value, true);
		}
		// Sounds between the bag's room and the world: from inside, sounds near the bag outside are
		// heard from past the room's walls; from outside near a bag, sounds in its room come out of
		// the bag, muffled.
		private void RelaySounds()
		{
			StartOfRound round = StartOfRound.Instance;
			// Whenever relaying cannot run, every moved source is put back, so none stays
			// displaced or muffled.
			if (!Enabled || round == null || round.audioListener == null || rooms.Count == 0)
			{
				if (relayed.Count > 0)
					RestoreAllSounds();
				return;
			}
			Vector3 ear = round.audioListener.transform.position;
			int earCell = CellAt(ear);
			// An earCell of 0 or more means the listener is inside a room, and that room's bag
			// becomes surroundingBag.
			BeltBagItem surroundingBag = earCell >= 0 ? BagForCell(earCell) : null;
			nearbyBags.Clear();
			// Nearby bags are gathered only when the listener is outside. Inside, the list stays
			// empty, so the two modes never mix.
			if (earCell < 0)
			{
				foreach (int cell in occupied)
				{
					BeltBagItem b = BagForCell(cell);
					if (b != null && Vector3.Distance(ear, b.transform.position) <= HearingRadius)
						nearbyBags.Add((cell, b));
				}
			}
			if (surroundingBag == null && nearbyBags.Count == 0)
			{
				if (relayed.Count > 0)
					RestoreAllSounds();
				return;
			}
			// Full scene scans are throttled to once per SoundScanInterval. Between scans the
			// cached candidate lists are reused.
			if (Time.unscaledTime >= nextSoundScan)
				ScanSounds(round);
			extraSounds.RemoveAll(s => s == null);
			// Mark step: every record is cleared, Consider marks the ones still heard, and the
			// unmarked ones are restored below.
			foreach (Relayed r in relayed.Values)
				r.Seen = false;
			foreach (AudioSource source in soundCandidates)
				Consider(source, earCell, surroundingBag);
			foreach (AudioSource source in extraSounds)
				Consider(source, earCell, surroundingBag);
			finished.Clear();
			foreach (KeyValuePair<AudioSource, Relayed> pair in relayed)
			{
				if (!pair.Value.Seen)
					finished.Add(pair.Key);
			}
			foreach (AudioSource source in finished)
				Restore(source);
			ResetVoicesIfNeeded();
		}

		private void Consider(AudioSource source, int earCell, BeltBagItem surroundingBag)
		{
			// Stopped, inactive or mostly 2D sources (spatialBlend under 0.5) are skipped.
			if (source == null || !source.isPlaying || !source.gameObject.activeInHierarchy || source.spatialBlend < 0.5f)
				return;
			// A source already handled in this pass is not moved twice, even if it appears in both
			// lists.
			if (relayed.TryGetValue(source, out Relayed existing) && existing.Seen)
				return;
			voiceOwners.TryGetValue(source, out PlayerControllerB owner);
			if (owner != null)
			{
				if (owner.isPlayerDead || !owner.isPlayerControlled)
					return;
			}
			// The position is worked out from saved data, not the transform, because relayed
			// transforms have already been moved.
			Vector3 soundAt = TruePosition(source, existing, owner);
			int soundCell = RoomCellAt(soundAt);

			System.Nullable<Vector3> heard = null;
			if (surroundingBag != null)
			{
				// You in the bag: a sound near it outside is heard from past the room's walls.
				if (soundCell < 0 && Vector3.Distance(soundAt, surroundingBag.transform.position) <= HearingRadius)
					heard = OutsideTheWalls(earCell, surroundingBag.transform.position, soundAt);
			}
			else if (soundCell >= 0)
			{
				// You outside: a sound in a nearby bag's room comes out of that bag, squeezed small.
				foreach ((int cell, BeltBagItem b) in nearbyBags)
				{
					// Only the bag whose room holds the sound can emit it.
					if (cell != soundCell)
						continue;
					// The sound's offset from a point 1.2 above the cell centre is scaled by
					// TubSide and placed 0.25 above the bag.
					heard = b.transform.position + Vector3.up * 0.25f + (soundAt - CellCenter(cell) - Vector3.up * 1.2f) * TubSide;
					break;
				}
			}
			if (!heard.HasValue)
				return;
			// The first relay creates the record that saves the original settings.
			if (existing == null)
				existing = Begin(source, owner);
			existing.Seen = true;
			existing.Transform.position = heard.Value;
			Muffle(existing);
			// Radios get a fixed volume and max distance every frame. Begin saved their originals
			// for Restore.
			if (existing.Radio)
			{
				source.volume = 0.275f;
				source.maxDistance = PatchworkSinkTime;
			}
		}

		// Where a sound really is before it was moved: a voice at its player's head, any other
		// source where it rested.
		private static Vector3 TruePosition(AudioSource source, Relayed r, PlayerControllerB owner)
		{
			// A voice is placed at the player's head, or 1.6 above their position when there is no
			// head transform.
			if (owner != null)
				return owner.playerGlobalHead != null ? owner.playerGlobalHead.position : owner.transform.position + Vector3.up * 1.6f;
			if (r == null)
				return source.transform.position;
			// Rest is local when a parent existed at Begin, so TransformPoint follows the parent
			// if it moves.
			return r.Parent != null ? r.Parent.TransformPoint(r.Rest) : r.Rest;
		}

		// Where a sound outside the bag is heard from inside the room: in its direction from the bag,
		// past the room's walls, the further the further off it is.
		private static Vector3 OutsideTheWalls(int cell, Vector3 bag, Vector3 sound)
		{
			// Example: bag at the origin, sound at (3,1,4). Flat distance 5 gives direction
			// (0.6,0,0.8), toTheWall = 2.9/0.8 = 3.625 and up = 1.9, so the result is the cell
			// centre plus (3.975, 1.9, 5.3).
			Vector3 heading = sound - bag;
			Vector3 flat = new Vector3(heading.x, 0f, heading.z);
			float distance = flat.magnitude;
			// Below 0.05 of flat distance, forward is used to avoid dividing by a near-zero
			// length.
			Vector3 direction = distance > 0.05f ? flat / distance : Vector3.forward;
			// Dividing by the larger axis component reaches a square wall 2.9 from the centre in
			// that direction. The 0.001 floor guards against division by zero.
			float toTheWall = 2.9f / Mathf.Max(Mathf.Abs(direction.x), Mathf.Abs(direction.z), 0.001f);
			float up = Mathf.Clamp(1.4f + heading.y * 0.5f, 0.3f, 3.3f);
			return CellCenter(cell) + direction * (toTheWall + distance * 0.6f) + Vector3.up * up;
		}

		private Relayed Begin(AudioSource source, PlayerControllerB owner)
		{
			Transform t = source.transform;
			Relayed r = new Relayed
			{
				Transform = t,
				Parent = t.parent,
				Rest = t.parent != null ? t.localPosition : t.position,
				Voice = owner
			};
			r.Occlude = source.GetComponent<OccludeAudio>();
			if (r.Occlude != null)
			{
				r.OldOverride = r.Occlude.overridingLowPass;
				r.OldOverrideValue = r.Occlude.lowPassOverride;
				r.OldUseReverb = r.Occlude.useReverb;
				r.Reverb = source.GetComponent<AudioReverbFilter>();
			}
			r.Lowpass = source.GetComponent<AudioLowPassFilter>();
			// A missing filter is added and flagged so Restore destroys it. An existing filter has
			// its settings saved instead.
			if (r.Lowpass == null)
			{
				r.Lowpass = source.gameObject.AddComponent<AudioLowPassFilter>();
				r.AddedLowpass = true;
			}
			else
			{
				r.OldLowpassEnabled = r.Lowpass.enabled;
				r.OldCutoff = r.Lowpass.cutoffFrequency;
				r.OldResonance = r.Lowpass.lowpassResonanceQ;
			}
			// A source counts as a radio only if it is the same object as one of the radios
			// values.
			foreach (AudioSource radio in radios.Values)
			{
				if (radio == source)
				{
					r.Radio = true;
					r.OldVolume = source.volume;
					r.OldMaxDistance = source.maxDistance;
					break;
				}
			}
			relayed[source] = r;
			return r;
		}

		// Muffles a relayed sound: a low-pass filter, no reverb, and voices turned down.
		private static void Muffle(Relayed r)
		{
			if (r.Occlude != null)
			{
				r.Occlude.overridingLowPass = true;
				r.Occlude.lowPassOverride = MuffledCutoff;
				r.Occlude.useReverb = false;
				if (r.Reverb != null && r.Reverb.enabled)
					r.Reverb.dryLevel = NearDryLevel;
			}
			if (r.Lowpass != null)
			{
				r.Lowpass.enabled = true;
				r.Lowpass.cutoffFrequency = MuffledCutoff;
				r.Lowpass.lowpassResonanceQ = 1f;
			}
			if (r.Voice != null && r.Voice.voicePlayerState != null)
				r.Voice.voicePlayerState.Volume = MuffledVoiceVolume;
		}

		private void Restore(AudioSource source)
		{
			// The record is removed first, so a source destroyed meanwhile still drops out of
			// relayed.
			if (!relayed.TryGetValue(source, out Relayed r))
				return;
			relayed.Remove(source);
			if (source == null || r.Transform == null)
				return;
			// Voice sources skip the position restore. They instead set voicesNeedReset, so
			// ResetVoicesIfNeeded calls UpdatePlayerVoiceEffects.
			if (r.Voice == null)
			{
				if (r.Parent != null) r.Transform.localPosition = r.Rest; else r.Transform.position = r.Rest;
			}
			if (r.Occlude != null)
			{
				r.Occlude.overridingLowPass = r.OldOverride;
				r.Occlude.lowPassOverride = r.OldOverrideValue;
				r.Occlude.useReverb = r.OldUseReverb;
			}
			if (r.Lowpass != null)
			{
				// A filter added by Begin is destroyed, while a pre-existing one gets its saved
				// settings back.
				if (r.AddedLowpass)
					UnityEngine.Object.Destroy(r.Lowpass);
				else
				{
					r.Lowpass.cutoffFrequency = r.OldCutoff;
					r.Lowpass.lowpassResonanceQ = r.OldResonance;
					r.Lowpass.enabled = r.OldLowpassEnabled;
				}
			}
			if (r.Radio)
			{
				source.volume = r.OldVolume;
				source.maxDistance = r.OldMaxDistance;
			}
			if (r.Voice != null)
				voicesNeedReset = true;
		}

		// Puts the voice chat effects back once a muffled voice is let go.
		private void ResetVoicesIfNeeded()
		{
			if (!voicesNeedReset)
				return;
			// The flag is cleared before the call, so a failure is logged once rather than retried
			// every frame.
			voicesNeedReset = false;
			try
			{
				if (StartOfRound.Instance != null)
					StartOfRound.Instance.UpdatePlayerVoiceEffects();
			}
			catch (Exception e)
			{
				Plugin.Log.LogDebug("Couldn't reset voice effects: " + e.Message);
			}
		}

		private void RestoreAllSounds()
		{
			finished.Clear();
			// Keys are copied first because Restore removes entries from relayed.
			finished.AddRange(relayed.Keys);
			foreach (AudioSource source in finished)
				Restore(source);
			relayed.Clear();
			ResetVoicesIfNeeded();
		}

		// Every so often: the other players' voices, by who owns them, and the scene's audio-only
		// sources.
		private void ScanSounds(StartOfRound round)
		{
			nextSoundScan = Time.unscaledTime + SoundScanInterval;
			voiceOwners.Clear();
			if (round.allPlayerScripts != null)
			{
				foreach (PlayerControllerB player in round.allPlayerScripts)
				{
					// The local owner's own voice is excluded. Other voices are keyed by their
					// voice chat source.
					if (player != null && !player.IsOwner && player.currentVoiceChatAudioSource != null)
						voiceOwners[player.currentVoiceChatAudioSource] = player;
				}
			}
			soundCandidates.Clear();
			foreach (AudioSource source in UnityEngine.Object.FindObjectsOfType<AudioSource>())
			{
				if (voiceOwners.ContainsKey(source) || IsAudioOnly(source))
					soundCandidates.Add(source);
			}
			// Clearing the cache past 4096 entries keeps its size bounded, and it refills as
			// sources are checked again.
			if (audioOnlyCache.Count > 4096)
				audioOnlyCache.Clear();
		}

		// A source on an object with no renderer, collider, body, network object, item, enemy or
		// player of its own is audio only.
		private bool IsAudioOnly(AudioSource source)
		{
			int id = source.GetInstanceID();
			// Results are cached by instance ID, so an object's verdict holds until the cache is
			// cleared.
			if (audioOnlyCache.TryGetValue(id, out bool cached))
				return cached;
			GameObject go = source.gameObject;
			// The bag's zip sound and the in-head sound are never relayed.
			if (go.name == "BagZip" || go.name == InHeadSound)
				return audioOnlyCache[id] = false;
			// Renderers and colliders are searched in children, inactive ones included. The other
			// components are checked on the object itself only.
			bool result = go.GetComponentInChildren<Renderer>(true) == null
				&& go.GetComponentInChildren<Collider>(true) == null
				&& go.GetComponent<Rigidbody>() == null
				&& go.GetComponent<NetworkObject>() == null
				&& go.GetComponent<GrabbableObject>() == null
				&& go.GetComponent<EnemyAI>() == null
				&& go.GetComponent<PlayerControllerB>() == null;
			audioOnlyCache[id] = result;
			return result;
		}

		private IEnumerator SqueezeIn(PlayerControllerB player, BeltBagItem bag, int cell)
		{
			// squeezing stays true only while the pull runs, and is cleared before either outcome.
			squeezing = true;

			// The entry position, yaw and factory flag are captured before any move, to be stored
			// in the visit below.
			Vector3 from = player.transform.position;
			float facing = player.transform.eulerAngles.y;
			bool inFactory = player.isInsideFactory;

			Vector3 bagAt = bag.transform.position;
			SendMove(player, bagAt, 0f, inFactory, MoveKind.Shrink);
			ShowOpening(bagAt, bag);
			SqueezeDarken();

			bool made = false;
			// The pull follows the bag's live position, falling back to bagAt if the bag is gone.
			// It continues only while the bag stays enterable and reports its result through the
			// callback.
			yield return Pull(player, () => bag != null ? bag.transform.position : bagAt, () => bag != null && StillEnterable(player, bag), ok => made = ok);
			squeezing = false;
			// On failure the player's size and the screen light are put back, and no visit is
			// made.
			if (!made || bag == null)
			{
				Unshrink(player);
				SqueezeLighten();
				yield break;
			}

			// The room is built and visit is set before the player is moved to the cell's spawn
			// point.
			EnsureRoom(cell);
			visit = new Visit { Bag = bag, EntryPosition = from, EntryRotation = facing, EntryInFactory = inFactory, BagPositionAtEntry = bagAt };
			Move(player, SpawnPoint(cell), 180f, true, MoveKind.Grow);
			SqueezeLighten();
			if (HUDManager.Instance != null)
				HUDManager.Instance.DisplayTip("Inside the belt bag", "Hold " + KeyName() + " or use the zipper to climb back out.");
			PowerHintOnArrival(player);
		}

		private IEnumerator SqueezeOut(PlayerControllerB player)
		{
			squeezing = true;
			// A seated player is stood up first.
			if (Seated)
				StandUp(player, false);
			// Out through the zipper when the player is near it, else from where the player stands.
			int cell = RoomCellAt(player.transform.position);
			// The exit is the zipper when the player is within 8 of it, and the player's own spot
			// otherwise.
			Vector3 zipper = cell >= 0 && Vector3.Distance(player.transform.position, ZipperPoint(cell)) < 8f
				? ZipperPoint(cell) : player.transform.position;
			SendMove(player, zipper, 0f, true, MoveKind.Shrink);
			ShowOpening(zipper, null);
			SqueezeDarken();

			bool made = false;
			// The pull continues only while a visit exists. If the visit ends meanwhile, the exit
			// is abandoned.
			yield return Pull(player, () => zipper, () => visit != null, ok => made = ok);
			squeezing = false;
			if (!made || visit == null)
			{
				Unshrink(player);
				SqueezeLighten();
				yield break;
			}

			// Leave ends the visit, with the Grow move kind.
			Leave(player, MoveKind.Grow);
			SqueezeLighten();
		}
	}
}
