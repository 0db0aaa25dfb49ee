using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using DunGen;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using Object = UnityEngine.Object;

namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
	/// <summary>
	/// While looking at a tunnel or lining door, sets the player's cursor tip
	/// ("[Only on a moon]" when the lining is shut in orbit).
	/// Returns true when such a door was looked at.
	/// </summary>
	private bool LiningDoorLook(PlayerControllerB player, Collider looked)
	{
		int cell = CellAt(player.transform.position);
		if (cell < 0) return false;
		if (tunnelDoors.TryGetValue(cell, out Collider back) && looked == back)
			lookingAtTunnelDoor = true;
		else if (linings.TryGetValue(cell, out Lining shut) && looked == shut.Door)
			lookingAtLiningDoor = true;
		else return false;
		player.cursorTip.text = lookingAtTunnelDoor ? (LiningShutInOrbit ? "[Only on a moon]" : "Go through : [" + InteractKey() + "]") : "Go back : [" + InteractKey() + "]";
		return true;
	}

	private static bool LiningShutInOrbit
	{
		get
		{
			// With the setting off, the lining is never shut. Without a round instance it counts
			// as open.
			if (!HostSync.Current.LiningOnlyOnMoons) return false;
			StartOfRound round = StartOfRound.Instance;
			return round != null && round.inShipPhase;
		}
	}

	private void PlaySting(AudioClip clip, string file, PlayerControllerB player)
	{
		if (clip == null) { Plugin.Log.LogWarning(file + " isn't loaded (yet), so it didn't play."); return; }
		Plugin.Log.LogInfo("Playing " + file + ".");
		GameObject go = new(InHeadSound);
		go.transform.SetParent(player.transform, false);
		go.transform.localPosition = Vector3.up * 1.6f;
		AudioSource source = go.AddComponent<AudioSource>();
		// A 2D source ignores position, so the sting sounds inside the head. Priority 0 keeps it
		// from being culled.
		source.spatialBlend = 0;
		source.volume = 1f;
		source.priority = 0;
		source.bypassReverbZones = true;
		if (sfxMixer != null) source.outputAudioMixerGroup = sfxMixer;
		source.clip = clip;
		source.Play();
		// The 0.5 s margin lets the clip finish before the object goes.
		Object.Destroy(go, clip.length + 0.5f);
	}

	/// <summary>
	/// Step through the door being looked at: the tunnel door leads into the lining,
	/// the lining's door leads back to the room (through its tunnel door where it
	/// has one). Returns false unless such a door was being looked at.
	/// </summary>
	private bool HandleLiningDoorInteract(PlayerControllerB player)
	{
		if (!lookingAtTunnelDoor && !lookingAtLiningDoor) return false;
		int cell = CellAt(player.transform.position);
		// True is still returned, which takes the interact even when nothing can happen yet.
		if (cell < 0 || player.inSpecialInteractAnimation || player.isGrabbingObjectAnimation) return true;

		if (lookingAtTunnelDoor)
		{
			if (NoProgression || LiningShutInOrbit) return true;
			Rustle(player.transform.position);
			FadeThrough(() =>
			{
				// The lining is built synchronously inside the fade, so its floor exists before
				// the player is snapped onto it.
				EnsureLining(cell);
				// Stamp it now so UpdateLinings doesn't drop it as stale before the player's
				// position is seen there.
				liningLastUsed[cell] = Time.unscaledTime;
				Move(player, LiningArrival(cell), 0f, true, MoveKind.Snap);
				Rustle(LiningArrival(cell));
			});
		}
		else
		{
			Rustle(player.transform.position);
			FadeThrough(() =>
			{
				// The cell is captured before the fade, so the player returns to the room they
				// entered from.
				int into = MyRoom(cell);
				EnsureRoom(into);
				// A room with a tunnel door takes you back out through it.
				bool dark = tunnelDoors.TryGetValue(into, out Collider shut) && shut != null;
				Vector3 to = dark ? TunnelArrival(into) : SpawnPoint(into);
				Move(player, to, dark ? 270f : 180f, true, MoveKind.Snap);
				Rustle(to);
			});
		}
		// The flags are cleared so the next interact needs a fresh look.
		lookingAtTunnelDoor = lookingAtLiningDoor = false;
		return true;
	}

	/// <summary>
	/// Opening a lining door: the fabric door sound. Called just before FadeThrough.
	/// </summary>
	private void Rustle(Vector3 at)
	{
		if (fabricDoorClip != null)
		{
			PlayAt(at + Vector3.up, fabricDoorClip, 0.7f, 1f);
			return;
		}
		// Otherwise the door's open sound, quieter and lower.
		if (OpenClip != null) PlayAt(at + Vector3.up, OpenClip, 0.35f, 0.55f);
	}

	// ---------------------------------------------------------------- lining

	private void UpdateLinings()
	{
		PlayerControllerB[] all = StartOfRound.Instance != null ? StartOfRound.Instance.allPlayerScripts : null;
		if (all != null)
			foreach (PlayerControllerB p in all)
			{
				if (p == null || !p.isPlayerControlled || p.isPlayerDead) continue;
				int c = LiningAt(p.transform.position);
				if (c < 0) continue;
				liningLastUsed[c] = Time.unscaledTime;
				if (SeenHere(p)) EnsureLining(c);
				else EnsureLiningSoon(c);
			}
		// Stale keys are collected first because removing from the dictionary while enumerating it
		// would throw.
		List<int> stale = null;
		// A lining is dropped once no living, controlled player has stood in it for 10 s of
		// unscaled time, or if it was never stamped.
		foreach (KeyValuePair<int, Lining> e in linings)
			if (!liningLastUsed.TryGetValue(e.Key, out float t) || Time.unscaledTime - t > LiningUnload)
				(stale ??= new List<int>()).Add(e.Key);
		if (stale != null)
			foreach (int k in stale)
			{
				if (linings[k].Root != null) Destroy(linings[k].Root);
				linings.Remove(k);
				liningLastUsed.Remove(k);
			}
		UpdateLiningHoles();
	}

	private void DestroyLinings()
	{
		foreach (Lining l in linings.Values) if (l.Root != null) Destroy(l.Root);
		linings.Clear();
		liningLastUsed.Clear();
	}

	private void EnsureLining(int cell)
	{
		// An entry whose Root was destroyed counts as missing and is rebuilt.
		if (linings.TryGetValue(cell, out Lining have) && have.Root != null) return;
		if (NoProgression) return;
		BuildNow(Area.Lining, cell, () => LiningBuild(cell));
	}

	/// <summary>Like EnsureLining, but the build is queued and may take a few frames.</summary>
	private void EnsureLiningSoon(int cell)
	{
		if (linings.TryGetValue(cell, out Lining have) && have.Root != null) return;
		if (NoProgression || BuildQueued(Area.Lining, cell)) return;
		BuildSoon(Area.Lining, cell, LiningBuild(cell));
	}

	private IEnumerator LiningBuild(int cell)
	{
		// Check again, because a queued build can run after another build of the same cell has
		// finished.
		if (linings.TryGetValue(cell, out Lining have) && have.Root != null) yield break;
		if (NoProgression) yield break;
		EnsureMaterials();
		EnsureCutEdge();
		EnsureLiningMaterials();
		// DontDestroyOnLoad keeps the room root across scene loads.
		if (roomRoot == null) { roomRoot = new GameObject("BagOfHolding Pocket Dimension"); DontDestroyOnLoad(roomRoot); }
		int layer = RoomLayer;
		GameObject root = new($"BagLining{cell}") { layer = layer };
		root.transform.SetParent(roomRoot.transform, false);
		root.transform.position = LiningCenter(cell);
		BuildingRoot(root);

		// The seed depends only on the cell, so a lining dropped as stale and rebuilt gets the
		// same layout again. For example, cell 2 seeds LayoutRandom with 90210 + 2 × 7919 =
		// 106048.
		System.Random rng = new(LayoutRandom(90210 + cell * 7919));
		// BuildLining hands back its closet and door through these fields. Clear them before and
		// after so one build's parts can't end up on another lining.
		closetBuilt = null;
		liningDoorBuilt = null;
		yield return BuildLining(root, cell, rng, layer);
		Collider slab = liningDoorBuilt;
		liningDoorBuilt = null;
		ClosetParts made = closetBuilt;
		closetBuilt = null;
		// A bed moved in this cell is put back 0.8 m from its home position on rebuild.
		if (made != null && bedMoved.Contains(cell))
			made.Bed.localPosition = made.BedHome + Vector3.back * 0.8f;
		// The lining is registered before its loot is placed.
		linings[cell] = new Lining { Root = root, Door = slab, Closet = made };
		HostLiningLoot(cell, root, realPropsBuilding);
		// Waiting one frame before the patchwork spreads the build's cost over frames.
		yield return null;
		BuildPatchwork(root, layer, cell);
		Plugin.Log.LogInfo($"Built the lining behind room {cell}{BuildTook()}.");
	}

	/// <summary>A ceiling panel with a shadowless point light behind it; some
	/// rooms also get a mains hum from the same spot.</summary>
	private void LiningLight(GameObject root, Vector3 at, bool bright, System.Random rng, int layer)
	{
		EnsureLampMaterials();
		// This rng is the lining's shared layout sequence. Adding, removing or reordering a draw
		// here shifts every later pick in that lining.
		GameObject panel = Group(root, "CeilingPanel", new Vector3(at.x, LiningTall, at.z), rng.Next(2) * HomeArrivalYaw, layer);
		NoShadow(Block(panel, "Housing", new Vector3(0, -0.035f, 0), new Vector3(1.2f, 0.07f, 0.5f), redPlastic, layer, false));
		GameObject glow = Block(panel, "Panel", new Vector3(0, -0.075f, 0), new Vector3(1.05f, RugThick, 0.36f), bulbGlass, layer, false);
		NoShadow(glow);
		GameObject lightGO = new("LiningLight") { layer = layer };
		lightGO.transform.SetParent(panel.transform, false);
		lightGO.transform.localPosition = new Vector3(0, -0.35f, 0);
		Light l = lightGO.AddComponent<Light>();
		l.type = LightType.Point;
		l.color = new Color(1f, 0.93f, 0.7f);
		l.shadows = LightShadows.None;                // a shadowless point light is cheap
		// The Light and the HDRP data are both given the same range, so they agree.
		float range = bright ? 11f : 7f;
		l.range = range;
		HDAdditionalLightData hd = lightGO.AddComponent<HDAdditionalLightData>();
		hd.SetIntensity(bright ? 340f : 170f, LightUnit.Lumen);
		hd.range = range;

		// Some rooms hum, each at a slightly different pitch.
		AudioSource hum = null;
		if (rng.NextDouble() < 0.3)
		{
			humClip ??= MakeHum();
			hum = lightGO.AddComponent<AudioSource>();
			hum.clip = humClip;
			hum.loop = true;
			hum.spatialBlend = 1f;
			hum.rolloffMode = AudioRolloffMode.Linear;
			hum.minDistance = 1f;
			// With linear rolloff, the hum is silent beyond 9 m.
			hum.maxDistance = 9f;
			hum.volume = HumVolume;
			// The pitch lands between 0.97 and 1.03.
			hum.pitch = 0.97f + (float)rng.NextDouble() * 0.06f;
			hum.dopplerLevel = 0f;
			if (sfxMixer != null) hum.outputAudioMixerGroup = sfxMixer;
			hum.Play();
		}

		// The panel's switched-off look, for LiningFlicker.
		panelOff ??= NewMaterial(bulbGlass.shader, "BagLiningPanelOff", null, new Color(0.5f, 0.49f, 0.45f), 0.8f);
		// The flicker gets its own seed drawn from the layout rng.
		lightGO.AddComponent<LiningFlicker>().Init(l, glow.GetComponent<MeshRenderer>(), bulbGlass, panelOff, hum, rng.Next());
	}

	/// <summary>Two seconds of 60 Hz hum with harmonics and a little noise; the
	/// tones run whole cycles, so the loop joins up.</summary>
	private static AudioClip MakeHum()
	{
		// 88200 samples at 44100 Hz make 2 s. Every tone is a whole number of hertz, so each
		// completes whole cycles (60 Hz gives 120) and the loop joins. The noise doesn't loop
		// cleanly, but it is quiet.
		float[] s = new float[88200];
		// A fixed seed makes the same clip every time.
		System.Random rng = new(5);
		for (int i = 0; i < 88200; i++)
		{
			float t = (float)i / Rate;
			float w = 2f * Mathf.PI * t;
			// 60 Hz, its 2nd, 3rd and 5th harmonics, and a breath of noise.
			s[i] = SmallChairWidth * Mathf.Sin(w * 60f) + 0.26f * Mathf.Sin(w * 120f + 0.4f)
				 + 0.12f * Mathf.Sin(w * 180f + 1.1f) + 0.07f * Mathf.Sin(w * 300f)
				 + 0.04f * ((float)rng.NextDouble() * 2f - 1f);
		}
		// Rate must match the 44100 used for t above, or the length and the loop seam change.
		AudioClip c = AudioClip.Create("BagLiningHum", 88200, 1, Rate, false);
		c.SetData(s, 0);
		return c;
	}

	/// <summary>The lining's own materials, made once.</summary>
	private void EnsureLiningMaterials()
	{
		// The materials below take fabric's shader, so fabric must already be set. LiningBuild
		// calls EnsureMaterials first.
		EnsureWood();
		EnsureFurnitureMaterials();
		EnsureFridgeMaterials();
		if (redPlastic == null)
			redPlastic = BagRedPlastic() ?? NewMaterial(fabric.shader, "BagLiningRedPlastic", null, new Color(0.62f, 0.07f, 0.06f), 0.55f);
		if (stain == null)
		{
			// This is a copy of fabric darkened per channel, e.g. red × 0.45 and blue × 0.4. HDRP
			// materials keep their colour in _BaseColor.
			stain = new Material(fabric) { name = "BagLiningStain", hideFlags = HideFlags.HideAndDontSave };
			Color basis = fabric.HasProperty("_BaseColor") ? fabric.GetColor("_BaseColor") : fabric.color;
			Color dark = new(basis.r * 0.45f, basis.g * SmallChairWidth, basis.b * 0.4f, basis.a);
			if (stain.HasProperty("_BaseColor")) stain.SetColor("_BaseColor", dark);
			else stain.color = dark;
		}
		seam ??= NewMaterial(fabric.shader, "BagRoomSeam", null, new Color(DroneVolume, 0.2f, 0.3f), 0.1f);
		sprayGreen ??= NewMaterial(fabric.shader, "BagLiningSprayGreen", null, new Color(PocketDroneVolume, 0.85f, 0.12f), 0.15f);
		cardboard ??= NewMaterial(fabric.shader, "BagLiningCardboard", null, new Color(0.5f, ShrinkSeconds, 0.25f), 0.05f);
	}

	/// <summary>
	/// Borrows the belt bag's red plastic: the first material named like it, else
	/// the reddest one. Null when there's no belt bag to look at, and
	/// EnsureLiningMaterials makes its own.
	/// </summary>
	private static Material BagRedPlastic()
	{
		BeltBagItem bag = Object.FindObjectOfType<BeltBagItem>();
		if (bag == null) return null;
		Material best = null;
		float bestRedness = 0f;
		foreach (Renderer r in bag.GetComponentsInChildren<Renderer>(true))
			foreach (Material m in r.sharedMaterials)
			{
				if (m == null) continue;
				string name = m.name.ToLowerInvariant();
				if (name.Contains("red") || name.Contains("button") || name.Contains("plastic"))
				{
					Plugin.Log.LogInfo($"Lining: using the belt bag's \"{m.name}\" for the red plastic.");
					// This returns the bag's own shared material, so changing it would change the
					// bag too.
					return m;
				}
				Color c = m.HasProperty("_BaseColor") ? m.GetColor("_BaseColor") : m.HasProperty("_Color") ? m.color : Color.white;
				// Redness is red minus the stronger of green and blue. For example, (0.6, 0.1,
				// 0.05) scores 0.5 and needs to beat 0.25 and the best so far.
				float redness = c.r - Mathf.Max(c.g, c.b);
				if (c.r > 0.35f && redness > 0.25f && redness > bestRedness) { best = m; bestRedness = redness; }
			}
		if (best != null) Plugin.Log.LogInfo($"Lining: using the belt bag's \"{best.name}\" for the red plastic.");
		return best;
	}

	/// <summary>
	/// One random piece of furniture, sometimes knocked over. `lone` limits the
	/// pick to pieces that stand on their own.
	/// </summary>
	private GameObject Furniture(GameObject root, Vector3 at, float yaw, System.Random rng, int layer, bool lone = false)
	{
		// rng.Next(14) gives 0 to 13. There is no case 9, so a 9 falls through to the default
		// stack of plastic chairs.
		int pick = lone ? new[] { 1, 5, 9, FridgeCornerSegments, 13 }[rng.Next(5)] : rng.Next(14);
		GameObject g = Group(root, "Furniture", at, yaw, layer);
		// The flip is drawn for every pick, even the ones that ignore it, so the random sequence
		// stays the same whichever piece comes up.
		bool upside = rng.NextDouble() < 0.15;
		switch (pick)
		{
			case 0:   // a table
				Table(g, layer);
				// Flipped about X, the top would sink below the floor. Lifting it by 0.775 (top
				// height 0.75 plus half its 0.05 thickness) rests it on the floor.
				if (upside) { g.transform.localRotation *= Quaternion.Euler(180, 0, 0); g.transform.localPosition += Vector3.up * 0.775f; }
				break;
			case 1:   // a chair
				LiningChair(g, wood, layer);
				if (upside) { g.transform.localRotation *= Quaternion.Euler(0, 0, HomeArrivalYaw); g.transform.localPosition += Vector3.up * 0.23f; }
				break;
			case 2:   // a table with chairs around it
				Table(g, layer);
				for (int i = 0; i < 4; i++)
				{
					// The chairs stand 0.95 to 1.2 m out and face the table within ±10°.
					GameObject ch = Group(g, "Chair", Quaternion.Euler(0, i * HomeArrivalYaw, 0) * new Vector3(0, 0, 0.95f + (float)rng.NextDouble() * 0.25f), i * HomeArrivalYaw + 180f + (float)rng.NextDouble() * 20f - 10f, layer);
					LiningChair(ch, wood, layer);
				}
				break;
			case 3:   // sofa (stays upright)
				Sofa(g, layer);
				break;
			case 4:   // shelving unit
				Shelves(g, layer);
				break;
			case 5:   // a floor lamp
				FloorLamp(g, layer);
				if (upside) { g.transform.localRotation *= Quaternion.Euler(0, 0, HomeArrivalYaw); g.transform.localPosition += Vector3.up * DroneVolume; }
				break;
			case 6:   // a stack of cardboard boxes
				Boxes(g, rng, layer);
				break;
			case 7:   // a bed
				Bed(g, layer);
				break;
			case 8:   // a cabinet
				Cabinet(g, layer);
				break;
			case 10:  // a water cooler
				WaterCooler(g, upside, layer);
				break;
			case 11:  // a couch
				Couch(g, rng, layer);
				break;
			case 12:  // an armchair
				Armchair(g, rng, layer);
				break;
			case 13:  // a wardrobe
				Wardrobe(g, upside, layer);
				break;
			default:  // a stack of plastic chairs
				// This makes two to five chairs. Only the bottom one gets the solid seat.
				int n = 2 + rng.Next(4);
				for (int i = 0; i < n; i++)
				{
					GameObject ch = Group(g, "StackedChair", new Vector3(0, i * CushionThick, -i * 0.015f), 0f, layer);
					LiningChair(ch, redPlastic, layer, solid: i == 0);
				}
				break;
		}
		return g;
	}

	/// <summary>
	/// A wooden table, its top at 0.75 m on four legs.
	/// </summary>
	private void Table(GameObject g, int layer)
	{
		Block(g, "Top", new Vector3(0, 0.75f, 0), new Vector3(1.4f, 0.05f, 0.8f), wood, layer);
		// Legs centred at 0.3625 and 0.725 tall run from the floor up to 0.725, the underside of
		// the top.
		foreach (float x in new[] { -0.63f, 0.63f })
			foreach (float z in new[] { -0.33f, 0.33f })
				Block(g, "Leg", new Vector3(x, 0.36f + 0.0025f, z), new Vector3(0.06f, 0.725f, 0.06f), wood, layer, collide: false);
	}

	/// <summary>
	/// A simple chair: seat at 0.45 m, four legs and a back, all in one material.
	/// Only the seat can be solid.
	/// </summary>
	private void LiningChair(GameObject g, Material mat, int layer, bool solid = true)
	{
		Block(g, "Seat", new Vector3(0f, 0.45f, 0f), new Vector3(0.45f, 0.045f, 0.45f), mat, layer, solid);
		foreach (float x in new[] { -0.20f, 0.20f })
			foreach (float z in new[] { -0.20f, 0.20f })
				Block(g, "Leg", new Vector3(x, 0.225f - 0.010f, z), new Vector3(0.035f, 0.43f, 0.035f), mat, layer, collide: false);
		Block(g, "Back", new Vector3(0f, 0.74f, -0.205f), new Vector3(0.45f, 0.50f, 0.04f), mat, layer, collide: false);
	}

	/// <summary>
	/// A sofa: a solid cushion base and back, two arms and four small feet.
	/// </summary>
	private void Sofa(GameObject g, int layer)
	{
		Block(g, "Base", new Vector3(0f, 0.25f, 0f), new Vector3(1.9f, TubWaterY, 0.85f), cushion, layer);
		Block(g, "Back", new Vector3(0f, TubFadeAt, -0.33f), new Vector3(1.9f, 0.50f, 0.2f), cushion, layer);
		foreach (float x in new[] { -0.86f, 0.86f })
			Block(g, "Arm", new Vector3(x, 0.55f, 0.04f), new Vector3(0.18f, 0.28f, 0.78f), cushion, layer, collide: false);
		foreach (float x in new[] { -0.85f, 0.85f })
			foreach (float z in new[] { -0.35f, 0.35f })
				NoShadow(Block(g, "Foot", new Vector3(x, 0.04f, z), new Vector3(0.07f, TubSide, 0.07f), redPlastic, layer, collide: false));
	}

	/// <summary>
	/// A metal shelving unit with four wooden shelves.
	/// </summary>
	private void Shelves(GameObject g, int layer)
	{
		foreach (float x in new[] { -0.52f, 0.52f })
			Block(g, "Side", new Vector3(x, 0.95f, 0), new Vector3(0.04f, 1.9f, SmallChairWidth), metal, layer);
		foreach (float y in new[] { TubSide, 0.6f, 1.12f, StandTop })
			Block(g, "Shelf", new Vector3(0, y, 0), new Vector3(1.04f, 0.03f, 0.4f), wood, layer, collide: false);
	}

	/// <summary>
	/// A floor lamp: base, pole and a round shade. It gives no light.
	/// </summary>
	private void FloorLamp(GameObject g, int layer)
	{
		NoShadow(Block(g, "Base", new Vector3(0, 0.015f, 0), new Vector3(0.3f, 0.03f, 0.3f), redPlastic, layer, collide: false));
		NoShadow(Block(g, "Pole", new Vector3(0, 0.78f, 0), new Vector3(0.03f, 1.5f, 0.03f), metal, layer, collide: false));
		Round(g, "Shade", new Vector3(0, 1.55f, 0), new Vector3(SmallChairWidth, 0.13f, SmallChairWidth), PrimitiveType.Cylinder, redPlastic, layer);
	}

	/// <summary>
	/// A door that leads nowhere, set against a wall: red plastic jambs and
	/// header, a door leaf and a knob.
	/// </summary>
	private void FakeDoor(GameObject root, Vector3 wallFace, int layer)
	{
		GameObject cut = Group(root, "DoorToNowhere", wallFace + new Vector3(0, 0, 0.16000001f), 0f, layer);
		foreach (float x in new[] { -0.5f, 0.5f })
			NoShadow(Block(cut, "Jamb", new Vector3(x, 1.08f, 0.02f), new Vector3(0.1f, 2.16f, 0.06f), redPlastic, layer, false));
		NoShadow(Block(cut, "Head", new Vector3(0, 2.2f, 0.02f), new Vector3(1.1f, 0.1f, 0.06f), redPlastic, layer, false));
		// Without the tunnel door material, the cut edge is used instead.
		Block(cut, "Door", new Vector3(0, 1.07f, RugThick), new Vector3(0.9f, 2.12f, 0.03f), tunnelDoor ?? cutEdge, layer, false);
		NoShadow(Block(cut, "Knob", new Vector3(TubWaterY, 1f, 0.045f), new Vector3(0.06f, 0.06f, 0.05f), metal, layer, false));
	}

	/// <summary>
	/// A stack of one to three cardboard boxes, each turned a little.
	/// </summary>
	private void Boxes(GameObject g, System.Random rng, int layer)
	{
		float y = 0f;
		int n = 1 + rng.Next(3);
		for (int i = 0; i < n; i++)
		{
			// The boxes are 0.4 to 0.65 m. y grows by each size, so each box sits on the one
			// below.
			float s = 0.4f + (float)rng.NextDouble() * 0.25f;
			GameObject b = Block(g, "Box", new Vector3((float)rng.NextDouble() * 0.1f - 0.05f, y + s / 2f, (float)rng.NextDouble() * 0.1f - 0.05f), new Vector3(s, s, s * 0.85f), cardboard, layer);
			b.transform.localRotation = Quaternion.Euler(0f, (float)rng.NextDouble() * 30f - 15f, 0f);
			y += s;
		}
	}

	/// <summary>
	/// A bed: wooden frame and headboard, a fabric mattress and a pillow.
	/// </summary>
	private void Bed(GameObject g, int layer)
	{
		Block(g, "Frame", new Vector3(0, 0.15f, 0), new Vector3(1.05f, 0.30f, 2.05f), wood, layer);
		Block(g, "Mattress", new Vector3(0, ShrinkSeconds, 0.02f), new Vector3(0.95f, DroneVolume, 1.9f), fabric, layer, collide: false);
		Block(g, "Headboard", new Vector3(0, 0.6f, -1f), new Vector3(1.05f, 1f, 0.06f), wood, layer);
		Block(g, "Pillow", new Vector3(0, 0.5f, -0.75f), new Vector3(0.6f, 0.10f, 0.30f), cutEdge, layer, collide: false);
	}

	/// <summary>
	/// A metal cabinet with four drawer fronts and red plastic handles.
	/// </summary>
	private void Cabinet(GameObject g, int layer)
	{
		Block(g, "Body", new Vector3(0, TubFadeAt, 0), new Vector3(0.5f, 1.3f, 0.6f), metal, layer);
		foreach (float y in new[] { 0.30f, 0.62f, 0.94f, 1.22f })
			NoShadow(Block(g, "Drawer", new Vector3(0, y, 0.302f), new Vector3(0.44f, 0.008f, PipingRadius), radioGrille, layer, false));
		foreach (float y in new[] { 0.45f, 0.78f, 1.08f })
			NoShadow(Block(g, "Handle", new Vector3(0, y, 0.31f), new Vector3(0.14f, 0.02f, 0.02f), redPlastic, layer, false));
	}

	/// <summary>
	/// Collects look-only copies of the game's listed items, to scatter in the
	/// linings. Runs once the item list is there.
	/// </summary>
	private void EnsurePropTemplates()
	{
		if (propShelf != null) return;
		List<Item> items = StartOfRound.Instance != null && StartOfRound.Instance.allItemsList != null ? StartOfRound.Instance.allItemsList.itemsList : null;
		// propShelf stays null here, so a later call tries again once the item list exists.
		if (items == null) return;
		propShelf = new GameObject("BagLiningProps");
		// The inactive parent keeps the templates from showing or running.
		propShelf.SetActive(false);
		DontDestroyOnLoad(propShelf);
		foreach (Item item in items)
		{
			if (item == null || item.spawnPrefab == null || Array.IndexOf(PropNames, item.itemName) < 0) continue;
			GameObject looks = LooksOf(item.spawnPrefab, propShelf.transform);
			if (looks == null) continue;
			// The two lists are filled together, so an index means the same item in both.
			propTemplates.Add(looks);
			propItems.Add(item);
		}
		Plugin.Log.LogInfo($"Lining: {propTemplates.Count} kinds of equipment to leave lying about.");
	}

	/// <summary>
	/// A copy of a prefab's solid-looking meshes only, at its resting rotation,
	/// with no scripts or colliders. Null when nothing was worth keeping.
	/// </summary>
	private static GameObject LooksOf(GameObject prefab, Transform parent)
	{
		GameObject holder = new(prefab.name);
		holder.transform.SetParent(parent, false);
		GameObject looks = new("Looks");
		looks.transform.SetParent(holder.transform, false);
		// The prefab's scale and resting rotation go on the inner object, leaving the holder free
		// to be placed and turned.
		looks.transform.localScale = prefab.transform.localScale;
		GrabbableObject grab = prefab.GetComponent<GrabbableObject>();
		Vector3 resting = grab != null && grab.itemProperties != null ? grab.itemProperties.restingRotation : Vector3.zero;
		looks.transform.localRotation = Quaternion.Euler(resting);
		Matrix4x4 toPrefab = prefab.transform.worldToLocalMatrix;
		int copied = 0;
		List<string> kept = new();
		List<string> leftOut = new();
		foreach (Renderer r in prefab.GetComponentsInChildren<Renderer>(true))
		{
			if (!r.enabled || !ActiveInPrefab(r.transform, prefab.transform)) continue;
			// Only MeshRenderers are copied. Skinned and other renderers are left out.
			Mesh mesh = r is MeshRenderer ? r.GetComponent<MeshFilter>()?.sharedMesh : null;
			if (mesh == null || !SolidLooking(r.sharedMaterials))
			{
				leftOut.Add(r.name);
				continue;
			}
			kept.Add(r.name);
			// This gives the renderer's transform relative to the prefab root, whatever the
			// prefab's own position.
			Matrix4x4 m = toPrefab * r.transform.localToWorldMatrix;
			GameObject part = new(r.name);
			part.transform.SetParent(looks.transform, false);
			part.transform.localPosition = m.GetColumn(3);
			part.transform.localRotation = m.rotation;
			part.transform.localScale = m.lossyScale;
			part.AddComponent<MeshFilter>().sharedMesh = mesh;
			part.AddComponent<MeshRenderer>().sharedMaterials = r.sharedMaterials;
			copied++;
		}
		Plugin.Log.LogInfo("Lining: " + prefab.name + " kept [" + string.Join(", ", kept) + "], left out [" + string.Join(", ", leftOut) + "].");
		if (copied == 0)
		{
			Object.Destroy(holder);
			return null;
		}
		return holder;
	}

	/// <summary>
	/// True when every material is opaque and lit: no unlit, particle, decal,
	/// transparent, additive, fog or volume shaders, nothing in the transparent queue.
	/// </summary>
	private static bool SolidLooking(Material[] materials)
	{
		// A renderer with no materials is not kept.
		if (materials.Length == 0) return false;
		foreach (Material m in materials)
		{
			if (m == null || m.shader == null) return false;
			string shader = m.shader.name.ToLowerInvariant();
			if (shader.Contains("unlit") || shader.Contains("particle") || shader.Contains("decal") || shader.Contains("transparent")
				|| shader.Contains("additive") || shader.Contains("fog") || shader.Contains("volum"))
				return false;
			// Queue 2450 and above covers alpha-tested and transparent materials.
			if (m.renderQueue >= 2450) return false;
			// An HDRP surface type of 1 means transparent.
			if (m.HasProperty("_SurfaceType") && m.GetFloat("_SurfaceType") > 0.5f) return false;
			if (m.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT")) return false;
		}
		return true;
	}
}
