/*
 * Nested helper types for the pocket dimension. Most are plain holders that keep references to
 * built scene parts (chairs, lamps, a fridge, homes, pools, secret rooms), snapshots of player or
 * audio state, or small keyframe and gap records. The rest do work. WebBuilder and MeshBits
 * collect vertices and build two-sided or fabric-tiled meshes. WallLayout, Terrain and
 * PocketDressing share a seeded System.Random and a list of taken areas, so that walls, ground
 * heights and props are placed without overlapping. StrangleDarkness, InputRestore and
 * PatchworkVisit hold small pieces of per-player runtime behaviour.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using HarmonyLib;
using LethalConfig;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Dissonance;
using Unity.Netcode;
using Unity.Netcode.Components;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Animations;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
using UnityEngine.Rendering.HighDefinition;
namespace BagOfHolding;

internal sealed partial class PocketDimension : MonoBehaviour
{
	private sealed partial class Chair
	{
		public readonly List<Collider> Colliders = new List<Collider>();

		/// <summary>
		/// The defaults come from the outer class constants, so every chair starts with the shared
		/// seat height and stand offset until a builder overrides them.
		/// </summary>
		public float SeatTop = ChairSeatTop;

		public float BackFront = -0.28f;

		public float StandOut = StandForward;
	}

	private sealed class BatteryBank
	{
		public GameObject Root;

		public Renderer[] Leds;

		public Light Glow;

		public readonly List<Collider> Colliders = new List<Collider>();

		public GameObject Docked;

		public Renderer CoreGlass;

		public HDAdditionalLightData Core;

		public Renderer PowerLamp;

		public AudioSource Hum;

		/// <summary>
		/// The nullable bool gives a third, unset value besides true and false.
		/// </summary>
		public bool? Live;
	}

	private sealed class WallClock
	{
		public Transform Hour;

		public Transform Minute;
	}

	/// <summary>
	/// Gathers thin cobweb strands into one mesh, with each strand oriented against a single facing
	/// direction.
	/// </summary>
	private sealed class WebBuilder
	{
		private readonly Vector3 facing;

		private readonly List<Vector3> vertices = new List<Vector3>();

		private readonly List<Vector3> normals = new List<Vector3>();

		private readonly List<int> triangles = new List<int>();

		public WebBuilder(Vector3 facing)
		{
			this.facing = facing;
		}

		public void Thread(Vector3 p, Vector3 q, float sag)
		{
			float length = Vector3.Distance(p, q);
			// The sag offset points mostly down and partly back against facing, scaled by sag
			// times span. For example, sag 0.1 over a 2 m thread gives a 0.2 m offset at the
			// middle.
			Vector3 vector = (Vector3.down * 0.6f - facing * 0.4f).normalized * (sag * length);
			Vector3[] array = new Vector3[7];
			// Seven sample points make six segments along the thread.
			for (int i = 0; i <= 6; i++)
			{
				float t = (float)i / 6f;
				// 4t(1-t) is 0 at both ends and 1 at t = 0.5, so the ends stay pinned to p and q
				// while the middle hangs by the full offset.
				array[i] = Vector3.Lerp(p, q, t) + vector * (4f * t * (1f - t));
			}
			// Two passes emit the same strip twice, once with normals along facing and once
			// against it, so the strand has a lit face on each side.
			for (int j = 0; j < 2; j++)
			{
				Vector3 vector2 = ((j == 0) ? facing : (-facing));
				int count = vertices.Count;
				for (int k = 0; k <= 6; k++)
				{
					// The tangent is a central difference, clamped at the two ends to a one-sided
					// difference.
					Vector3 along = array[Mathf.Min(k + 1, 6)] - array[Mathf.Max(k - 1, 0)];
					// The half-width is perpendicular to both facing and the tangent, giving a
					// strip 0.0025 wide.
					Vector3 side = Vector3.Cross(facing, along).normalized * 0.00125f;
					vertices.Add(array[k] - side);
					vertices.Add(array[k] + side);
					normals.Add(vector2);
					normals.Add(vector2);
				}
				for (int l = 0; l < 6; l++)
				{
					// num5 and num6 are the two edge vertices at point l, and num7 and num8 are
					// the pair at point l+1.
					int num5 = count + l * 2;
					int num6 = num5 + 1;
					int num7 = num5 + 2;
					int num8 = num5 + 3;
					// The winding is picked per segment so the triangle's geometric normal agrees
					// with this pass's normal.
					if (Vector3.Dot(Vector3.Cross(vertices[num6] - vertices[num5], vertices[num7] - vertices[num5]), vector2) >= 0f)
					{
						triangles.AddRange(new int[6] { num5, num6, num7, num6, num8, num7 });
					}
					else
					{
						triangles.AddRange(new int[6] { num5, num7, num6, num6, num7, num8 });
					}
				}
			}
		}

		public Mesh Build()
		{
			Mesh mesh = new Mesh();
			mesh.name = "BagRoomCobweb";
			// HideAndDontSave keeps the runtime mesh out of the hierarchy and out of saves;
			// whoever holds it is responsible for destroying it.
			mesh.hideFlags = HideFlags.HideAndDontSave;
			mesh.SetVertices(vertices);
			mesh.SetNormals(normals);
			mesh.SetTriangles(triangles, 0);
			mesh.RecalculateBounds();
			return mesh;
		}
	}

	private sealed class Lamp
	{
		public Light Light;

		public Renderer[] Glass;

		public Transform Lever;

		public Collider Switch;

		public readonly List<(Light, Renderer)> Others = new List<(Light, Renderer)>();

		public bool? Shown;

		public bool? SwitchShown;
	}

	private sealed class ClosetParts
	{
		public Transform Bed;

		public Collider Hole;

		public Vector3 BedHome;

		public Vector3 Return;

		public float ReturnYaw;

		public readonly List<Collider> BedColliders = new List<Collider>();
	}

	/// <summary>
	/// Records the bag and the player's position, yaw and indoor flag together with the bag
	/// position, all captured at one moment.
	/// </summary>
	private sealed class Visit
	{
		public BeltBagItem Bag;

		public Vector3 EntryPosition;

		public float EntryRotation;

		public bool EntryInFactory;

		public Vector3 BagPositionAtEntry;
	}

	private readonly struct CanKey
	{
		public readonly float Time;

		public readonly Vector3 Top;

		public readonly float Tilt;

		/// <summary>
		/// Packs the three coordinates into Top, so keyframes can be written as flat number lists.
		/// </summary>
		public CanKey(float time, float x, float y, float z, float tilt)
		{
			Time = time;
			Top = new Vector3(x, y, z);
			Tilt = tilt;
		}
	}

	private sealed class Fridge
	{
		public Transform Door;

		public Light InsideLight;

		public GameObject TakenCan;

		public readonly List<Collider> Colliders = new List<Collider>();

		public int Openers;

		public float Angle;

		public Vector3 Spot;
	}

	private sealed class FairyString
	{
		public readonly List<Light> Lights = new List<Light>();

		public readonly List<(Renderer Renderer, Material Material)> Bulbs = new List<(Renderer, Material)>();

		public bool? Shown;
	}

	private sealed class Home
	{
		public GameObject Root;

		public Transform FrontHinge;

		public float DoorX;

		public float DoorZ;

		public readonly List<Collider> FrontDoor = new List<Collider>();

		public readonly List<HomeWindow> Windows = new List<HomeWindow>();

		public readonly List<(Light Light, HDAdditionalLightData Data, float Intensity)> Lights = new List<(Light, HDAdditionalLightData, float)>();

		public readonly List<(Renderer Renderer, Material Material)> Glows = new List<(Renderer, Material)>();

		public readonly List<HomeWardrobe> Wardrobes = new List<HomeWardrobe>();

		public readonly List<AudioSource> Clocks = new List<AudioSource>();

		public readonly List<(Light Light, Renderer Renderer, Material Material)> Lamps = new List<(Light, Renderer, Material)>();

		public readonly List<Renderer> Voids = new List<Renderer>();

		public Transform Tub;

		public (Light, Renderer) Glowstick;

		public bool Dark;

		public Collider Doorway;

		public bool Passed;

		public DoorwayGlare Glare;

		public Transform FrontWall;

		public StalkerWalk Hunter;

		public Vector3[] HunterOut;

		public NavMeshDataInstance Nav;

		public bool Hunted;
	}

	private readonly struct Gap
	{
		public readonly float At;

		public readonly float Width;

		public readonly float Bottom;

		public readonly float Top;

		public readonly float Into;

		public readonly GapKind Kind;

		/// <summary>
		/// Into defaults to 1 when a caller omits it.
		/// </summary>
		public Gap(GapKind kind, float at, float width, float bottom, float top, float into = 1f)
		{
			Kind = kind;
			At = at;
			Width = width;
			Bottom = bottom;
			Top = top;
			Into = into;
		}
	}

	private sealed class Lining
	{
		public GameObject Root;

		public Collider Door;

		public ClosetParts Closet;
	}

	private sealed class Peephole
	{
		public Collider Pull;

		public Transform PullPiece;

		public GameObject ClosedTeeth;

		public GameObject Open;

		public Renderer View;

		public Vector3 PullClosed;

		public Vector3 PullOpen;
	}

	private sealed class Pocket
	{
		public GameObject Root;

		public Collider Hole;

		public Collider Slide;

		public PoolZipParts Zip;

		public Vector3 GiantAt;

		public List<Vector3> GiantSpots = new List<Vector3>();
	}

	private sealed class Pools
	{
		public GameObject Root;

		public Collider Hole;

		public PoolZipParts Zip;

		public Collider Slide;

		public readonly List<(Rect Area, float Top)> Water = new List<(Rect, float)>();
	}

	private sealed class Wader
	{
		public Vector3 Last;

		public float Depth;

		public bool InWater;
	}

	private sealed class PoolZipParts
	{
		public Transform Slider;

		public Transform FlapLeft;

		public Transform FlapRight;

		public readonly List<Collider> Colliders = new List<Collider>();
	}

	private readonly struct SavedRoom
	{
		public readonly bool RadioOff;

		public readonly bool LampOff;

		public readonly bool SecretOpen;

		public readonly bool TunnelOpen;

		/// <summary>
		/// A byte limits the stored station index to 0 through 255.
		/// </summary>
		public readonly byte Station;

		public SavedRoom(bool radioOff, bool lampOff, bool secretOpen, bool tunnelOpen, byte station)
		{
			TunnelOpen = tunnelOpen;
			RadioOff = radioOff;
			LampOff = lampOff;
			SecretOpen = secretOpen;
			Station = station;
		}
	}

	private sealed class Secret
	{
		public GameObject Wall;

		public GameObject OpenWall;

		public GameObject Room;

		public GameObject Outline;

		public bool? Shown;

		public GameObject TunnelWall;

		public GameObject TunnelWay;

		public GameObject TunnelOutline;

		public bool? TunnelShown;

		public ulong ShownFor;
	}

	private sealed class BagMotion
	{
		public bool Tracking;

		public Vector3 LastPosition;

		public Vector3 Velocity;

		public Vector3 Acceleration;

		public Vector2 Swing;

		public Vector2 SwingSpeed;

		public float Shake;

		public float NextJolt;
	}

	/// <summary>
	/// Each changed audio setting on a relayed transform is paired with a field holding its earlier
	/// value, plus flags such as AddedLowpass that record whether a component was added here.
	/// </summary>
	private sealed class Relayed
	{
		public Transform Transform;

		public Transform Parent;

		public Vector3 Rest;

		public PlayerControllerB Voice;

		public OccludeAudio Occlude;

		public bool OldOverride;

		public bool OldUseReverb;

		public AudioReverbFilter Reverb;

		public float OldOverrideValue;

		public AudioLowPassFilter Lowpass;

		public bool AddedLowpass;

		public bool OldLowpassEnabled;

		public float OldCutoff;

		/// <summary>
		/// Resonance starts at 1 rather than 0, so an unset record never writes zero resonance
		/// back.
		/// </summary>
		public float OldResonance = 1f;

		public bool Radio;

		public float OldVolume;

		public float OldMaxDistance;

		public bool Seen;
	}

	private sealed class StrangleDarkness : MonoBehaviour
	{
		public CanvasGroup Group;

		/// <summary>
		/// Does nothing while something is held here and the local player is alive. Otherwise it
		/// fades the group at 1.5 per second and then destroys its own GameObject, so a full fade
		/// takes about 0.67 s.
		/// </summary>
		private void Update()
		{
			PlayerControllerB player = WheelController.LocalPlayer;
			// The casts to Object use Unity's null check, which also treats destroyed objects as
			// null.
			if ((Object)HeldHereBy != (Object)null && (Object)player != (Object)null && !player.isPlayerDead)
			{
				return;
			}
			// If the canvas group is gone, there is nothing to fade, so the object removes itself
			// at once.
			if ((Object)Group == (Object)null)
			{
				Object.Destroy((Object)((Component)this).gameObject);
				return;
			}
			// Unscaled time keeps the fade running even when the time scale is 0.
			Group.alpha -= Time.unscaledDeltaTime * 1.5f;
			if (Group.alpha <= 0f)
			{
				Object.Destroy((Object)((Component)this).gameObject);
			}
		}
	}

	private sealed class Tape
	{
		public Transform Root;

		public readonly List<Collider> Colliders = new List<Collider>();

		public float PlayingUntil;
	}

	/// <summary>
	/// Mesh accumulator like WebBuilder, but it also carries UVs measured in fabric tiles and
	/// builds tangents.
	/// </summary>
	private sealed class MeshBits
	{
		private readonly List<Vector3> vertices = new List<Vector3>();

		private readonly List<Vector3> normals = new List<Vector3>();

		private readonly List<Vector2> uvs = new List<Vector2>();

		private readonly List<int> triangles = new List<int>();

		public int Count => vertices.Count;

		public Vector3 Normal(int i)
		{
			return normals[i];
		}

		public void Add(Vector3 p, Vector3 n, Vector2 uv)
		{
			vertices.Add(p);
			normals.Add(n);
			// Dividing by FabricTileMeters turns metres into tile repeats. For example, if a tile
			// were 2 m, a point 3 m along would get u = 1.5.
			uvs.Add(uv / FabricTileMeters);
		}

		public void Quad(int a, int b, int c, int d, Vector3 facing)
		{
			// The cross product of the two diagonals gives the quad's normal. When that normal
			// opposes facing, the winding is reversed. This needs a, b, c and d to be listed in
			// order around the quad.
			if (Vector3.Dot(Vector3.Cross(vertices[c] - vertices[a], vertices[d] - vertices[b]), facing) >= 0f)
			{
				triangles.AddRange(new int[6] { a, b, c, a, c, d });
			}
			else
			{
				triangles.AddRange(new int[6] { a, c, b, a, d, c });
			}
		}

		public void FlatQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n, bool xy)
		{
			// Planar UV projection: XY for quads facing along z, ZY for quads facing along x.
			Vector2 Uv(Vector3 p)
			{
				if (!xy)
				{
					return new Vector2(p.z, p.y);
				}
				return new Vector2(p.x, p.y);
			}
			int count = Count;
			Add(p0, n, Uv(p0));
			Add(p1, n, Uv(p1));
			Add(p2, n, Uv(p2));
			Add(p3, n, Uv(p3));
			// The four vertices are appended first, so indices count to count+3 refer to them.
			Quad(count, count + 1, count + 2, count + 3, n);
		}

		public Mesh Build(string name)
		{
			Mesh mesh = new Mesh();
			mesh.name = name;
			mesh.hideFlags = HideFlags.HideAndDontSave;
			mesh.SetVertices(vertices);
			mesh.SetNormals(normals);
			mesh.SetUVs(0, uvs);
			mesh.SetTriangles(triangles, 0);
			mesh.RecalculateBounds();
			// Tangents depend on normals and UVs, so they are computed after both are set.
			mesh.RecalculateTangents();
			return mesh;
		}
	}

	private sealed class WallLayout
	{
		public System.Random rng;

		public List<Rect> taken;

		public GameObject root;

		public float t;

		public List<(Vector3 Centre, bool AlongX, float Length)> runs;

		public float h3;

		public PocketDimension owner;

		public int layer;

		internal float Range(float min, float max)
		{
			// Uniform in [min, max) from the shared seeded generator, so the same seed gives the
			// same layout.
			double num = rng.NextDouble();
			return min + (float)num * (max - min);
		}

		internal bool Chance(float p)
		{
			// Returns true with probability p: never for p ≤ 0, always for p ≥ 1.
			double num = rng.NextDouble();
			return num < (double)p;
		}

		internal void Take(Vector3 center, Vector2 size)
		{
			// The Rect lives in the XZ plane: its x is world x and its y is world z.
			taken.Add(new Rect(center.x - size.x / 2f, center.z - size.y / 2f, size.x, size.y));
		}

		/// <summary>
		/// Rejects the piece if its margin-grown floor area overlaps any taken rect. The area is
		/// recorded only when placement succeeds.
		/// </summary>
		internal bool TryTake(GameObject piece, float margin)
		{
			Rect item = PocketDimension.FloorArea(piece, root.transform.position, margin);
			foreach (Rect item2 in taken)
			{
				if (item.Overlaps(item2))
				{
					return false;
				}
			}
			taken.Add(item);
			return true;
		}

		internal void WallRun(Vector3 from, Vector3 to)
		{
			Vector3 val = (from + to) / 2f;
			// The run is treated as along X when its X span exceeds its Z span. For example, from
			// (0,0,0) to (4,0,0.5) gives alongX.
			bool alongX = Mathf.Abs(to.x - from.x) > Mathf.Abs(to.z - from.z);
			// Adding the thickness t lets neighbouring runs overlap at corners.
			float length = Vector3.Distance(from, to) + t;
			Take(val, alongX ? new Vector2(length, t + 0.06f) : new Vector2(t + 0.06f, length));
			runs.Add((val, alongX, length));
			// The block is centred at half its height h3, so its base sits on the floor.
			PocketDimension.Block(root, "Wall", val + Vector3.up * h3 / 2f, alongX ? new Vector3(length, h3, t) : new Vector3(t, h3, length), owner.fabric, layer, true);
			foreach (float side in new float[2] { -1f, 1f })
			{
				// Trim goes on both faces, pushed out by half the wall thickness plus RugThick.
				// The rail uses 0.9 of that offset, so it sits slightly further in than the
				// skirting.
				Vector3 val2 = (alongX ? new Vector3(0f, 0f, side * (t / 2f + PocketDimension.RugThick)) : new Vector3(side * (t / 2f + PocketDimension.RugThick), 0f, 0f));
				PocketDimension.NoShadow(PocketDimension.Block(root, "Skirting", val + val2 + Vector3.up * PocketDimension.TubSide, alongX ? new Vector3(length - t, PocketDimension.DroneVolume, 0.024f) : new Vector3(0.024f, PocketDimension.DroneVolume, length - t), owner.redPlastic, layer, false));
				PocketDimension.NoShadow(PocketDimension.Block(root, "Rail", val + val2 * 0.9f + Vector3.up * 1.05f, alongX ? new Vector3(length - t, 0.05f, PocketDimension.FlipFlopTop) : new Vector3(PocketDimension.FlipFlopTop, 0.05f, length - t), owner.redPlastic, layer, false));
			}
		}
	}

	private sealed class FrontCheck
	{
		public Rect front;

		public PocketDimension.WallLayout layout;

		internal bool BlocksFront(Rect r)
		{
			if (r.Overlaps(front))
			{
				// Rect height is the Z extent. An along-X wall run is t + 0.06 deep, so it passes.
				// Only deeper rects that overlap the front count as blocking.
				return r.height > layout.t + 0.1f;
			}
			return false;
		}
	}

	private sealed class Terrain
	{
		public System.Random rng;

		public float ox;

		public float oz;

		public Vector2 arrival;

		public Vector2 door;

		public float half;

		public List<Pit> pits;

		public int n;

		internal float Range(float min, float max)
		{
			double num = rng.NextDouble();
			return min + (float)num * (max - min);
		}

		internal float Height(float x, float z)
		{
			// Sums three Perlin layers at frequencies 0.035, 0.11 and 0.45, each centred by
			// subtracting 0.5. The +50 and HomeArrivalYaw offsets sample different regions so the
			// layers don't line up.
			float num = (Mathf.PerlinNoise(ox + x * 0.035f, oz + z * 0.035f) - 0.5f) * PocketDimension.GiantBig + (Mathf.PerlinNoise(ox + 50f + x * 0.11f, oz + 50f + z * 0.11f) - 0.5f) * 0.7f + (Mathf.PerlinNoise(ox + PocketDimension.HomeArrivalYaw + x * 0.45f, oz + PocketDimension.HomeArrivalYaw + z * 0.45f) - 0.5f) * PocketDimension.DroneVolume;
			Vector2 p = new Vector2(x, z);
			// Flattens the ground near the arrival and door spots. For example, a point 7 m from
			// arrival gets InverseLerp(5, 9) = 0.5, which SmoothStep keeps at 0.5, halving the
			// relief there.
			float num2 = num * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(5f, 9f, Vector2.Distance(p, arrival))) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(PocketDimension.PatchworkSinkTime, 8f, Vector2.Distance(p, door)));
			float num3 = Mathf.Min(half - Mathf.Abs(x), half - Mathf.Abs(z));
			// Relief fades to zero at the square's outer edge over the last 3 m.
			return num2 * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 3f, num3));
		}

		internal bool NearPit(float x, float z, float margin)
		{
			foreach (Pit pit in pits)
			{
				// A negative PitEdge means the point is inside the pit (see GridHeight), so any
				// point closer than margin to a pit counts.
				if (PocketDimension.PitEdge(pit, x, z) < margin)
				{
					return true;
				}
			}
			return false;
		}

		internal float GridHeight(int i, int j)
		{
			// Grid point indices map to world coordinates starting at -half, spaced PocketGrid
			// apart.
			float x = (0f - half) + (float)i * PocketDimension.PocketGrid;
			float z = (0f - half) + (float)j * PocketDimension.PocketGrid;
			float height = Height(x, z);
			foreach (Pit pit in pits)
			{
				float edge = PocketDimension.PitEdge(pit, x, z);
				if (edge < 0f)
				{
					// Inside any pit, the grid point drops straight to KettleTip and the remaining
					// pits are not checked.
					return PocketDimension.KettleTip;
				}
				if (edge < 0.8f)
				{
					// Within 0.8 of a pit edge, the ground dips by a squared falloff up to 0.4.
					// For example, edge 0.4 gives (0.5)² × 0.4 = 0.1. Nearby pits stack their
					// dips.
					height -= (1f - edge / 0.8f) * (1f - edge / 0.8f) * 0.4f;
				}
			}
			return height;
		}

		internal bool TryGround(float x, float z, out float height)
		{
			float gx = (x + half) / PocketDimension.PocketGrid;
			float gz = (z + half) / PocketDimension.PocketGrid;
			// Cells are clamped to n-1 and corners cx+1 and cz+1 are read, so the grid spans n+1
			// points per side.
			int cx = Mathf.Clamp(Mathf.FloorToInt(gx), 0, n - 1);
			int cz = Mathf.Clamp(Mathf.FloorToInt(gz), 0, n - 1);
			float fx = gx - (float)cx;
			float fz = gz - (float)cz;
			float h00 = GridHeight(cx, cz);
			float h10 = GridHeight(cx + 1, cz);
			float h01 = GridHeight(cx, cz + 1);
			float h11 = GridHeight(cx + 1, cz + 1);
			// Each cell is split along its diagonal, and height is interpolated on the triangle
			// holding the point. For example, fx 0.3 and fz 0.4 fall in the lower triangle, giving
			// h00 + 0.3(h10 - h00) + 0.4(h01 - h00).
			bool lowerTriangle = fx + fz <= 1f;
			height = (lowerTriangle ? (h00 + (h10 - h00) * fx + (h01 - h00) * fz) : (h11 + (h01 - h11) * (1f - fx) + (h10 - h11) * (1f - fz)));
			float lowest = (lowerTriangle ? Mathf.Min(h00, Mathf.Min(h10, h01)) : Mathf.Min(h10, Mathf.Min(h01, h11)));
			// Reports no ground when any corner of that triangle is at or below -49.
			return lowest > -49f;
		}

		internal float SurfaceY(float x, float z)
		{
			// The ground test is ignored, so over a pit this still returns the interpolated
			// height.
			TryGround(x, z, out float height);
			return height;
		}
	}

	private sealed class PocketDressing
	{
		public System.Random rng;

		public float half;

		public Func<float, float, float, bool> nearPit;

		public Vector2 arrival;

		public Vector2 door;

		public List<Vector3> taken;

		public int layer;

		public GameObject root;

		public GameObject faces;

		public PocketDimension owner;

		public GameObject creases;

		public GameObject stitches;

		public GameObject patches;

		internal float Range(float min, float max)
		{
			double num = rng.NextDouble();
			return min + (float)num * (max - min);
		}

		internal bool TryPlace(float radius, float edge, out float x, out float z, float wallBias = 0f)
		{
			// Tries up to 80 random spots inside the square inset by edge. On failure, x and z are
			// 0 and the method returns false.
			for (int i = 0; i < 80; i++)
			{
				x = Range(0f - half + edge, half - edge);
				z = Range(0f - half + edge, half - edge);
				// With probability wallBias, one coordinate snaps to the inset border on the side
				// its sign already points to.
				if (wallBias > 0f && rng.NextDouble() < (double)wallBias)
				{
					if (rng.NextDouble() < 0.5)
					{
						x = Mathf.Sign(x) * (half - edge);
					}
					else
					{
						z = Mathf.Sign(z) * (half - edge);
					}
				}
				Vector2 p = new Vector2(x, z);
				// Spots near pits, within radius+8 of the arrival or radius+6 of the door are
				// skipped.
				if (nearPit(x, z, radius + 1.2f) || Vector2.Distance(p, arrival) < radius + 8f || Vector2.Distance(p, door) < radius + 6f)
				{
					continue;
				}
				bool flag = false;
				foreach (Vector3 item in taken)
				{
					// Taken entries store x, z and radius in a Vector3's x, y and z, so item.y
					// here is a z coordinate. Circles must be 0.5 apart.
					if (Vector2.Distance(p, new Vector2(item.x, item.y)) < radius + item.z + 0.5f)
					{
						flag = true;
						break;
					}
				}
				if (!flag)
				{
					taken.Add(new Vector3(x, z, radius));
					return true;
				}
			}
			x = (z = 0f);
			return false;
		}

		internal GameObject Rod(GameObject g, string name, Vector3 a, Vector3 b, float thick, Material mat)
		{
			// Unity's cylinder primitive is 2 units tall, so a Y scale of half the distance spans
			// a to b. The rotation then turns its axis onto b - a.
			GameObject val = PocketDimension.Round(g, name, (a + b) / 2f, new Vector3(thick, Vector3.Distance(a, b) / 2f, thick), PrimitiveType.Cylinder, mat, layer);
			val.transform.localRotation = Quaternion.FromToRotation(Vector3.up, b - a);
			return val;
		}

		internal void Coin(Vector3 at, Quaternion turn, float diameter, float thick, Material mat)
		{
			// The Y scale is half the thickness for the same 2-unit cylinder height. The coin gets
			// a mesh collider, while the face discs on each side get none.
			PocketDimension.WithMeshCollider(PocketDimension.Round(root, "Coin", at, new Vector3(diameter, thick / 2f, diameter), PrimitiveType.Cylinder, mat, layer)).transform.localRotation = turn;
			foreach (float num in new float[2] { -1f, 1f })
			{
				PocketDimension.Round(faces, "Face", at + turn * new Vector3(0f, num * (thick / 2f + PocketDimension.FridgeDoorGap), 0f), new Vector3(diameter * 0.8f, PocketDimension.PipingRadius, diameter * 0.8f), PrimitiveType.Cylinder, owner.pocketTarnish, layer).transform.localRotation = turn;
			}
		}

		internal float Jag(int i, ref PocketDimension.ck wave, ref PocketDimension.cl strand)
		{
			if (i != 0 && i != strand.segments)
			{
				// Interior indices get a sine-shaped jag scaled by a random 0.05 to 0.35. The two
				// end indices stay at 0.03.
				return Mathf.Abs(Mathf.Sin((float)i * PocketDimension.TubLength + wave.k)) * Range(0.05f, 0.35f);
			}
			return 0.03f;
		}

		internal void Crease(Vector3 foot, Vector3 inward, float from, float to)
		{
			Vector3 up = Vector3.up;
			PocketDimension.Round(creases, "Crease", foot + up * ((from + to) / 2f) + inward * PocketDimension.ScreamChance, new Vector3(0.04f, to - from, PocketDimension.ScreamChance), PrimitiveType.Cube, owner.pocketScratch, layer).transform.localRotation = Quaternion.LookRotation(inward, up);
			// Stitch pairs run up the crease, crossed at ±38°, starting 0.3 above from and
			// stopping 0.2 short of to.
			for (float num = from + 0.3f; num < to - 0.2f; num += PocketDimension.TubFadeAt)
			{
				foreach (float item in new float[2] { -38f, 38f })
				{
					PocketDimension.Round(stitches, "Stitch", foot + up * num + inward * PocketDimension.FridgeWall, new Vector3(0.07f, 0.55f, 0.035f), PrimitiveType.Cube, owner.pocketFray, layer).transform.localRotation = Quaternion.LookRotation(inward, up) * Quaternion.Euler(0f, 0f, item);
				}
			}
		}

		internal void Patch(Vector3 centre, Vector3 inward, float w, float h)
		{
			Quaternion quaternion = Quaternion.LookRotation(inward, Vector3.up);
			PocketDimension.Block(patches, "Patch", centre + inward * PocketDimension.FridgeWall, new Vector3(w, h, 0.04f), owner.pocketPatch, layer, false).transform.localRotation = quaternion;
			Vector3 vector = quaternion * Vector3.right;
			// Stitches are placed every 0.3 along the top and bottom edges, starting 0.15 in. The
			// next loop does the same for the left and right edges.
			for (float num = (0f - w) / 2f + 0.15f; num < w / 2f; num += 0.3f)
			{
				foreach (float num2 in new float[2] { -1f, 1f })
				{
					PocketDimension.Round(stitches, "Stitch", centre + vector * num + Vector3.up * (num2 * h / 2f) + inward * 0.05f, new Vector3(0.05f, PocketDimension.PocketDroneVolume, 0.03f), PrimitiveType.Cube, owner.pocketFray, layer).transform.localRotation = quaternion;
				}
			}
			for (float num3 = (0f - h) / 2f + 0.15f; num3 < h / 2f; num3 += 0.3f)
			{
				foreach (float num4 in new float[2] { -1f, 1f })
				{
					PocketDimension.Round(stitches, "Stitch", centre + vector * (num4 * w / 2f) + Vector3.up * num3 + inward * 0.05f, new Vector3(PocketDimension.PocketDroneVolume, 0.05f, 0.03f), PrimitiveType.Cube, owner.pocketFray, layer).transform.localRotation = quaternion;
				}
			}
		}

		internal bool AwayFromCamp(Vector3 at)
		{
			// With no camp wall recorded, every spot counts as far enough away.
			if (!owner.campWall.HasValue)
			{
				return true;
			}
			return Vector3.Distance(at, owner.campWall.Value) > 4f;
		}
	}

	private sealed class InputRestore
	{
		public PlayerControllerB player;

		public bool moveBefore;

		public bool lookBefore;

		public PocketDimension owner;

		public int cell;

		internal void Restore()
		{
			// Input flags are only put back if the player still exists.
			if (!((Object)player == (Object)null))
			{
				player.disableMoveInput = moveBefore;
				player.disableLookInput = lookBefore;
			}
		}

		internal void RestoreAndReturn()
		{
			Restore();
			// A negative room index means no room to return to, so the player is left where they
			// are.
			int num = owner.MyRoom(cell);
			if (num >= 0)
			{
				owner.EnsureRoom(num);
				// The room is ensured before the move so the spawn point exists. The player is
				// snapped there facing 180°.
				owner.Move(player, PocketDimension.SpawnPoint(num), 180f, true, PocketDimension.MoveKind.Snap);
			}
		}
	}

	private sealed partial class PatchworkVisit
	{
		internal Vector3 WallPoint(float z)
		{
			// Converts an offset along the wall's local z, measured from the door, into a world
			// point.
			return wall.TransformPoint(new Vector3(home.DoorX, 0f, home.DoorZ + z));
		}

		internal bool InHere(Vector3 p)
		{
			return HomeAt(p) == cell;
		}

		internal bool IsHidden(PlayerControllerB p)
		{
			// Only the local player can count as hidden: while going into hiding, or while hiding
			// in this cell.
			if ((Object)p == (Object)WheelController.LocalPlayer)
			{
				if (!owner.goingIntoHiding)
				{
					if (owner.Hiding)
					{
						return owner.hideCell == cell;
					}
					return false;
				}
				return true;
			}
			return false;
		}

		internal bool Louder()
		{
			// Same hiding test as IsHidden, applied to the local player without a player argument.
			if (!owner.goingIntoHiding)
			{
				if (owner.Hiding)
				{
					return owner.hideCell == cell;
				}
				return false;
			}
			return true;
		}
	}
}
