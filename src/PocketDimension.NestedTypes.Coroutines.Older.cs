/*
 * Nested helper types used by PocketDimension. Most are plain holders of state for pools, waders,
 * saved rooms, secrets, bag motion, relayed audio sources and tapes. MeshBits collects geometry
 * and builds a Mesh, and the scope classes bundle values that the owner's layout, home and input
 * code pass around together. DrinkRoutine, ClipLoader and TitleCard are hand-written enumerators
 * that run as frame-by-frame routines and read or change the owning PocketDimension through their
 * owner field. Each of them starts at state 0, and its public fields must be set before the first
 * MoveNext.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using UnityEngine.Animations.Rigging;
using UnityEngine.Networking;
using UnityEngine.UI;
using Random = UnityEngine.Random;

namespace BagOfHolding
{
    internal sealed partial class PocketDimension : MonoBehaviour
    {
        private sealed class Pools
        {
            public GameObject Root;
            public Collider Hole;
            public PoolZipParts Zip;
            public Collider Slide;
            /// <summary>
            /// Each entry pairs a Rect with a float level; the Rect's own x and y fields carry the
            /// area's two coordinates.
            /// </summary>
            public readonly List<(Rect area, float level)> Water = new List<(Rect, float)>();
        }
        private sealed class Wader { public Vector3 Last; public float Depth; public bool InWater; }
        private sealed class PoolZipParts
        {
            public Transform Slider, FlapLeft, FlapRight;
            public readonly List<Collider> Colliders = new List<Collider>();
        }
        /// <summary>
        /// Immutable snapshot: every value is fixed by the constructor and cannot change
        /// afterwards.
        /// </summary>
        private readonly struct SavedRoom
        {
            public readonly bool RadioOff, LampOff, SecretOpen, TunnelOpen;
            public readonly byte Station;
            public SavedRoom(bool radioOff, bool lampOff, bool secretOpen, bool tunnelOpen, byte station)
            { RadioOff = radioOff; LampOff = lampOff; SecretOpen = secretOpen; TunnelOpen = tunnelOpen; Station = station; }
        }
        /// <summary>
        /// Shown and TunnelShown are nullable, so each can hold null as a third value besides true
        /// and false.
        /// </summary>
        private sealed class Secret
        {
            public GameObject Wall, OpenWall, Room, Outline;
            public bool? Shown;
            public GameObject TunnelWall, TunnelOutline, TunnelWay;
            public bool? TunnelShown;
            public ulong ShownFor;
        }
        private sealed class BagMotion
        {
            public bool Tracking;
            public Vector3 LastPosition;
            public Vector3 Velocity, Acceleration;
            public Vector2 Swing, SwingSpeed;
            public float Shake, NextJolt;
        }
        private sealed class Relayed
        {
            public Transform Transform, Parent;
            public Vector3 Rest;
            public PlayerControllerB Voice;
            public OccludeAudio Occlude;
            public bool OldOverride;
            /// <summary>
            /// OldResonance starts at 1 rather than 0, so it holds 1 until some other value is
            /// assigned.
            /// </summary>
            public float OldOverrideValue, OldResonance = 1f;
            public AudioLowPassFilter Lowpass;
            public bool AddedLowpass, OldLowpassEnabled;
            public float OldCutoff;
            public bool Radio;
            public float OldVolume, OldMaxDistance;
            public bool Seen;
        }
        private sealed class Tape
        {
            public Transform Root;
            public float PlayingUntil;
            public readonly List<Collider> Colliders = new List<Collider>();
        }

        /// <summary>
        /// Accumulates parallel vertex, normal and UV lists plus a triangle index list, then turns
        /// them into one Mesh in Build; indices passed to Quad refer to positions in these lists.
        /// </summary>
        private sealed class MeshBits
        {
            private readonly List<Vector3> vertices = new List<Vector3>();
            private readonly List<Vector3> normals = new List<Vector3>();
            private readonly List<Vector2> uvs = new List<Vector2>();
            private readonly List<int> triangles = new List<int>();
            public int Count => vertices.Count;
            public Vector3 Normal(int i) => normals[i];
            /// <summary>
            /// Each UV is divided by 0.5, which doubles it; for example, through FlatQuad a point
            /// at (1.5, 0.25) in the xy plane gets UV (3, 0.5).
            /// </summary>
            public void Add(Vector3 p, Vector3 n, Vector2 uv) { vertices.Add(p); normals.Add(n); uvs.Add(uv / 0.5f); }
            public void Quad(int a, int b, int c, int d, Vector3 facing)   // wound toward `facing`
            {
                // Compares the cross product of the two diagonals with `facing` to pick one of two
                // mirror-image windings. A dot of exactly zero, such as a degenerate quad, takes
                // the first order.
                if (Vector3.Dot(Vector3.Cross(vertices[c] - vertices[a], vertices[d] - vertices[b]), facing) >= 0f)
                    triangles.AddRange(new[] { a, b, c, a, c, d });
                else
                    triangles.AddRange(new[] { a, c, b, a, d, c });
            }
            /// <summary>
            /// Adds four fresh vertices that share one normal and projects UVs from x,y or from
            /// z,y, so a quad lying in another plane gets stretched or collapsed UVs. Points should
            /// be given in order around the quad.
            /// </summary>
            public void FlatQuad(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3, Vector3 n, bool xy)
            {
                Vector2 Uv(Vector3 p) => xy ? new Vector2(p.x, p.y) : new Vector2(p.z, p.y);
                int b = Count;
                Add(p0, n, Uv(p0)); Add(p1, n, Uv(p1)); Add(p2, n, Uv(p2)); Add(p3, n, Uv(p3));
                Quad(b, b + 1, b + 2, b + 3, n);
            }
            /// <summary>
            /// The mesh uses HideAndDontSave, so Unity neither saves it nor frees it with the
            /// scene; whoever receives it has to destroy it.
            /// </summary>
            public Mesh Build(string name)
            {
                var mesh = new Mesh { name = name, hideFlags = HideFlags.HideAndDontSave };
                // Vertices go in before triangles because SetTriangles checks indices against the
                // vertex count already set.
                mesh.SetVertices(vertices);
                mesh.SetNormals(normals);
                mesh.SetUVs(0, uvs);
                mesh.SetTriangles(triangles, 0);
                mesh.RecalculateBounds();
                // Tangents are computed last because they depend on the normals and UVs assigned
                // above.
                mesh.RecalculateTangents();
                return mesh;
            }
        }

        private sealed class InputLock
        {
            public PlayerControllerB player;
            public bool moveBefore;
            public bool lookBefore;
            public int cell;
            public PocketDimension owner;
            /// <summary>
            /// Writes back the two input flags captured in moveBefore and lookBefore. With no
            /// player it does nothing.
            /// </summary>
            public void Restore()
            {
                if (player == null) return;
                player.disableMoveInput = moveBefore;
                player.disableLookInput = lookBefore;
            }
            /// <summary>
            /// A negative cell means the flags are only restored. For a cell of zero or more, owner
            /// must be set and the player is snapped to that cell's spawn point with SpawnFacing.
            /// </summary>
            public void RestoreAndSpawn()
            {
                Restore();
                if (cell >= 0)
                    owner.Move(player, SpawnPoint(cell), SpawnFacing, true, MoveKind.Snap);
            }
        }

        private sealed class HomeScope
        {
            public Transform wall;
            public int cell;
            public Home home;
            public PocketDimension owner;
            /// <summary>
            /// Converts the home's door point, shifted by z along the wall's local z axis, from the
            /// wall's local space into world space.
            /// </summary>
            public Vector3 DoorPoint(float z) => wall.TransformPoint(new Vector3(home.DoorX, 0f, home.DoorZ + z));
            public bool InCell(Vector3 p) => HomeAt(p) == cell;
            /// <summary>
            /// &amp;&amp; binds tighter than ||, so this is true for the local player either while
            /// goingIntoHiding, whatever the cell, or while Hiding with hideCell equal to this
            /// cell.
            /// </summary>
            public bool IsHidingHere(PlayerControllerB p) => p == WheelController.LocalPlayer && (owner.goingIntoHiding || owner.Hiding && owner.hideCell == cell);
            /// <summary>
            /// Returns a point within ±9.6·HomeScale on x (0.8 × 12) and ±7.2·HomeScale on z (0.8 ×
            /// 9) of HomeCenter(cell), keeping the centre's height.
            /// </summary>
            public Vector3 RandomSpot() => HomeCenter(cell) + new Vector3(Random.Range(-0.8f, 0.8f) * 12f * HomeScale, 0f, Random.Range(-0.8f, 0.8f) * 9f * HomeScale);
        }

        /// <summary>
        /// Carries one layout pass: the seeded rng, the floor rectangles already claimed, the root
        /// and the wall settings t and h3. Its helpers share the `taken` list, so the order of
        /// Reserve and TryReserve calls decides which piece claims a spot first.
        /// </summary>
        private sealed class LayoutScope
        {
            public System.Random rng;
            public List<Rect> taken;
            public GameObject root;
            public float t;
            public List<(Vector3 mid, bool alongX, float len)> runs;
            public float h3;
            public PocketDimension owner;
            public int layer;
            /// <summary>
            /// NextDouble lies in [0, 1), so the result lies in [a, b) when b &gt; a; for example,
            /// Between(2, 4) with a draw of 0.25 gives 2.5.
            /// </summary>
            public float Between(float a, float b) => a + (float)rng.NextDouble() * (b - a);
            /// <summary>
            /// With p at or below 0 this is never true, and with p at or above 1 it is always true.
            /// </summary>
            public bool Chance(float p) => rng.NextDouble() < p;
            /// <summary>
            /// Floor rectangles use world x for Rect.x and world z for Rect.y; size.y is therefore
            /// the depth along z.
            /// </summary>
            public void Reserve(Vector3 center, Vector2 size) =>
                taken.Add(new Rect(center.x - size.x / 2f, center.z - size.y / 2f, size.x, size.y));
            /// <summary>
            /// Stops at the first overlap and adds nothing, so a piece that does not fit leaves
            /// `taken` unchanged and the caller has to handle the false result.
            /// </summary>
            public bool TryReserve(GameObject piece, float margin) // reserves the piece if it fits
            {
                Rect area = FloorArea(piece, root.transform.position, margin);
                foreach (Rect rect in taken) if (area.Overlaps(rect)) return false;
                taken.Add(area);
                return true;
            }
            /// <summary>
            /// Walls are treated as running along x or along z only; when both spans are equal the
            /// wall counts as running along z.
            /// </summary>
            public void AddWall(Vector3 from, Vector3 to)
            {
                Vector3 mid = (from + to) / 2f;
                bool alongX = Mathf.Abs(to.x - from.x) > Mathf.Abs(to.z - from.z);
                // Adding t extends the wall by half its thickness past each endpoint, closing
                // corners. For example, from (0,0,0) to (4,0,0) with t = 0.2, mid is (2,0,0), len
                // is 4.2 and the reserved floor is 4.2 by 0.26.
                float len = Vector3.Distance(from, to) + t;
                Reserve(mid, alongX ? new Vector2(len, t + 0.06f) : new Vector2(t + 0.06f, len));
                runs.Add((mid, alongX, len));
                // The block is raised by h3/2, so its base sits at mid's height and its top at h3
                // above it.
                Block(root, "Wall", mid + Vector3.up * (h3 / 2f), alongX ? new Vector3(len, h3, t) : new Vector3(t, h3, len), owner.fabric, layer, true);
                foreach (float side in new float[] { -1f, 1f }) // a skirting of red plastic, and a rail above it
                {
                    // Each trim piece sits t/2 + RugThick out from the wall's centre line on its
                    // side. Its length len - t ends it at the original endpoints, leaving the
                    // corner overhang bare.
                    Vector3 against = alongX ? new Vector3(0f, 0f, side * (t / 2f + RugThick)) : new Vector3(side * (t / 2f + RugThick), 0f, 0f);
                    NoShadow(Block(root, "Skirting", mid + against + Vector3.up * 0.08f, alongX ? new Vector3(len - t, DroneVolume, 0.024f) : new Vector3(0.024f, DroneVolume, len - t), owner.redPlastic, layer, false));
                    NoShadow(Block(root, "Rail", mid + against * 0.9f + Vector3.up * 1.05f, alongX ? new Vector3(len - t, 0.05f, FlipFlopTop) : new Vector3(FlipFlopTop, 0.05f, len - t), owner.redPlastic, layer, false));
                }
            }
        }

        private sealed class FrontScope
        {
            public Rect front;
            public LayoutScope layout;
            /// <summary>
            /// Rect height is the z depth. A wall reserved by AddWall along x is only t + 0.06
            /// deep, so it never blocks; walls along z, and other pieces deeper than t + 0.1, block
            /// if they overlap `front`.
            /// </summary>
            public bool Blocks(Rect r) => r.Overlaps(front) && r.height > layout.t + 0.1f;
        }

        /// <summary>
        /// Runs the drink animation one frame per MoveNext. State 0 is before the first call, 1 is
        /// waiting between frames, -3 is running and -1 is done. Disposing in state 1 or -3 runs
        /// Finish, so the arm and item are restored and `done` fires even when the routine is
        /// stopped early.
        /// </summary>
        private sealed class DrinkRoutine : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public PlayerControllerB player;
            public BeerItem beer;
            public PocketDimension owner;
            public Func<bool> stillHeld;
            private bk timing;
            public Action<bool> done;
            private Transform view;
            private float scale, topOffset;
            private Vector3 startTop;
            private GameObject can;
            private ChainIKConstraint arm;
            private Transform hand;
            private float oldWeight;
            private Vector3 oldHandPosition;
            private Quaternion oldHandRotation;
            private Quaternion handTurn;
            private float duration, startTime;
            private bool opened, drinking, finished;

            [DebuggerHidden]
            public DrinkRoutine(int state)
            {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                // Finish sets state to -1, so a Dispose after normal completion does not restore
                // or call `done` a second time.
                if (state == -3 || state == 1)
                    Finish();
            }

            bool IEnumerator.MoveNext()
            {
                try
                {
                    PocketDimension pocketDimension = owner;
                    switch (state)
                    {
                        case 0:
                            state = -1;
                            view = player.gameplayCamera.transform;
                            scale = 2f;
                            topOffset = 0.0615f * scale;
                            // Records the held beer's top point in camera-local space, so the
                            // first segment of the path starts from where the item already was.
                            // topOffset here is 0.0615 × 2 = 0.123.
                            startTop = view.InverseTransformPoint(beer.transform.position + beer.transform.up * topOffset);
                            can = pocketDimension.MakeBeerModel(player.gameplayCamera.gameObject, RoomLayer);
                            can.transform.localScale = Vector3.one * scale;
                            beer.EnableItemMeshes(false);
                            arm = player.rightArmProceduralRig;
                            hand = arm != null ? arm.data.target : null;
                            oldWeight = arm != null ? arm.weight : 0f;
                            oldHandPosition = hand != null ? hand.localPosition : Vector3.zero;
                            oldHandRotation = hand != null ? hand.localRotation : Quaternion.identity;
                            // Stores the hand's rotation relative to the camera, so the later
                            // hand.rotation line keeps the same grip while adding the tilt.
                            handTurn = hand != null ? Quaternion.Inverse(view.rotation) * hand.rotation : Quaternion.identity;
                            // The clip length, or 1.2 when there is no clip, is clamped to at
                            // least 1. timing.stretch is that length minus the span from
                            // DrinkPath[3] to DrinkPath[4]. For example, a 2 s clip with a 1 s
                            // span adds 1 s to the total duration.
                            float length = Mathf.Max(1f, drinkClip != null ? drinkClip.length : 1.2f);
                            timing.stretch = length - (DrinkPath[4].Time - DrinkPath[3].Time);
                            duration = DrinkPath[DrinkPath.Length - 1].Time + timing.stretch;
                            opened = false;
                            drinking = false;
                            finished = false;
                            startTime = Time.time;
                            // Setup leaves state at -3, so an exception in the first frame of
                            // animation below still reaches Finish through Dispose.
                            state = -3;
                            break;
                        case 1:
                            state = -3;
                            break;
                        default:
                            return false;
                    }

                    // Losing hold of the item or the camera skips to Finish with `finished` false,
                    // which puts the item back instead of tossing the can.
                    if (stillHeld() && view != null)
                    {
                        float elapsed = Time.time - startTime;
                        int step = 0;
                        while (step < DrinkPath.Length - 2 && elapsed >= fs(step + 1, ref timing)) step++;
                        float span = fs(step + 1, ref timing) - fs(step, ref timing);
                        // A zero-length span yields blend 1, jumping straight to the next point
                        // instead of dividing by zero.
                        float blend = span > 0f ? Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elapsed - fs(step, ref timing)) / span)) : 1f;
                        Vector3 top = Vector3.Lerp(step == 0 ? startTop : DrinkPath[step].Top, DrinkPath[step + 1].Top, blend);
                        Quaternion tilt = Quaternion.Euler(Mathf.Lerp(DrinkPath[step].Tilt, DrinkPath[step + 1].Tilt, blend), 0f, 0f);
                        can.transform.localRotation = tilt;
                        // Steps back from the desired top point along the tilted up axis, so the
                        // can's top stays on the path while it pivots.
                        can.transform.localPosition = top - tilt * Vector3.up * topOffset;
                        if (arm != null && hand != null)
                        {
                            hand.position = view.TransformPoint(can.transform.localPosition + tilt * (RightWrist * scale));
                            hand.rotation = view.rotation * tilt * handTurn;
                            // The arm's constraint weight ramps from 0 to 1 over the first 0.15 s;
                            // at 0.075 s it is 0.5.
                            arm.weight = Mathf.Clamp01(elapsed / 0.15f);
                        }
                        // The opened and drinking flags make each sound and the open-can change
                        // happen once, on the first frame past its threshold.
                        if (!opened && elapsed >= 0.4f)
                        {
                            opened = true;
                            pocketDimension.PlayAt(can.transform.position, OpenClip, 0.8f, 1f);
                            OpenCan(can);
                        }
                        if (!drinking && elapsed >= fs(3, ref timing))
                        {
                            drinking = true;
                            pocketDimension.PlayDrinking(can.transform);
                        }
                        // Until duration is reached it yields null, waiting one frame, and resumes
                        // in state 1.
                        if (elapsed < duration)
                        {
                            current = null;
                            state = 1;
                            return true;
                        }
                        finished = true;
                    }
                    Finish();
                    return false;
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    throw;
                }
            }

            /// <summary>
            /// Puts the constraint and hand back to their captured values. Then either tosses the
            /// drawn can, after a complete drink, or destroys it and shows the item again. `done`
            /// receives whether the drink completed.
            /// </summary>
            private void Finish()
            {
                state = -1;
                PocketDimension pocketDimension = owner;
                if (arm != null) arm.weight = oldWeight; // hand back the weight the constraint arrived with
                if (hand != null)
                {
                    hand.localPosition = oldHandPosition;
                    hand.localRotation = oldHandRotation;
                }
                if (finished && view != null)
                {
                    // Cross(up, forward) is the camera's horizontal right, so the toss veers 0.8
                    // to the right. If the camera points straight up the cross is zero and
                    // normalizes to zero.
                    Vector3 side = Vector3.Cross(Vector3.up, view.forward).normalized;
                    can.transform.localScale = Vector3.one * scale;
                    pocketDimension.Toss(can, view.forward * 2.4f + Vector3.up * PeekHeight + side * 0.8f);
                }
                else
                {
                    if (can != null) UnityEngine.Object.Destroy(can);
                    if (beer != null)
                    {
                        // An early stop after the can opened still applies OpenCan to the item's
                        // first child, or to null when it has none, so the item's look matches
                        // what was shown.
                        if (opened)
                            OpenCan(beer.transform.childCount > 0 ? beer.transform.GetChild(0).gameObject : null);
                        beer.EnableItemMeshes(true);
                    }
                }
                done(finished);
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Loads one audio file from `folder` over a file URI as MPEG and passes the clip to
        /// `loaded`. A missing file or failed request only logs a warning and never calls `loaded`.
        /// </summary>
        private sealed class ClipLoader : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;

            public string folder;

            public string file;

            public Action<AudioClip> loaded;

            private UnityWebRequest request;

            [DebuggerHidden]
            public ClipLoader(int state)
            {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
                if (state == -3 || state == 1)
                    Cleanup();
            }

            bool IEnumerator.MoveNext()
            {
                try
                {
                    switch (state)
                    {
                        case 0:
                            {
                                state = -1;
                                string path = Path.Combine(folder, file);
                                // A missing file ends the routine on its first step without
                                // creating a request.
                                if (!File.Exists(path))
                                {
                                    Plugin.Log.LogWarning(file + " wasn't found next to the mod (" + path + ").");
                                    return false;
                                }
                                request = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.MPEG);
                                state = -3;
                                // Yields the send operation, so the routine resumes in state 1
                                // once the request completes; state -3 just before means a failure
                                // while sending still disposes the request.
                                current = request.SendWebRequest();
                                state = 1;
                                return true;
                            }
                        case 1:
                            {
                                state = -3;
                                if (request.result != UnityWebRequest.Result.Success)
                                {
                                    Plugin.Log.LogWarning("Couldn't load " + file + ": " + request.error);
                                }
                                else
                                {
                                    AudioClip clip = DownloadHandlerAudioClip.GetContent(request);
                                    // The clip is named after the file without its extension; for
                                    // a file such as "tape.mp3" it becomes "tape".
                                    clip.name = Path.GetFileNameWithoutExtension(file);
                                    loaded(clip);
                                }
                                // The request is disposed on success and on failure alike; Cleanup
                                // also runs from Dispose if the routine is stopped while waiting.
                                Cleanup();
                                return false;
                            }
                        default:
                            return false;
                    }
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    throw;
                }
            }

            private void Cleanup()
            {
                state = -1;
                if (request != null) request.Dispose();
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }

        /// <summary>
        /// Builds and animates an on-screen title over 7 s of unscaled time. Only one card is kept
        /// in owner.titleCard: a new card destroys the previous one, and an older routine stops
        /// once the owner points at a different card.
        /// </summary>
        private sealed class TitleCard : IEnumerator<object>, IEnumerator, IDisposable
        {
            private int state;
            private object current;
            public PocketDimension owner;

            public TMP_FontAsset font;

            public bool upper;

            public string title;

            private dc scope;

            private CanvasGroup group;

            private TextMeshProUGUI label;
            private Image rule;
            private RectTransform[] ends;
            private float elapsed;

            [DebuggerHidden]
            public TitleCard(int state)
            {
                this.state = state;
            }

            [DebuggerHidden]
            void IDisposable.Dispose()
            {
            }

            bool IEnumerator.MoveNext()
            {
                PocketDimension pocketDimension = owner;
                switch (state)
                {
                    // States 0 and 1 yield one frame and repeat while owner.fading is true, so the
                    // card waits until fading ends and always waits at least one frame.
                    case 0:
                    case 1:
                        state = -1;
                        current = null;
                        state = pocketDimension.fading ? 1 : 2;
                        return true;
                    case 2:
                        {
                            state = -1;
                            // Nothing is built if the owner has no visit or is not attached at
                            // that moment.
                            if (pocketDimension.visit == null || !pocketDimension.attached)
                                return false;
                            if (pocketDimension.titleCard != null)
                                UnityEngine.Object.Destroy(pocketDimension.titleCard);
                            scope.card = new GameObject("BagLiningTitle");
                            pocketDimension.titleCard = scope.card;
                            // DontDestroyOnLoad keeps the card across scene loads; it is removed
                            // only by the Destroy calls here or by a newer card.
                            UnityEngine.Object.DontDestroyOnLoad(scope.card);
                            Canvas canvas = scope.card.AddComponent<Canvas>();
                            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
                            canvas.sortingOrder = 400;
                            CanvasScaler scaler = scope.card.AddComponent<CanvasScaler>();
                            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                            scaler.referenceResolution = new Vector2(1920f, 1080f);
                            // With matchWidthOrHeight at 1, UI scale follows screen height against
                            // the 1080 reference, so at 2160 pixels tall everything is drawn twice
                            // as large.
                            scaler.matchWidthOrHeight = 1f;
                            group = scope.card.AddComponent<CanvasGroup>();
                            group.alpha = 0f;
                            group.interactable = group.blocksRaycasts = false;
                            Color color = new Color(0.93f, 0.9f, 0.84f);
                            label = hm("Title", new Vector2(1600f, 130f), -110f, ref scope).gameObject.AddComponent<TextMeshProUGUI>();
                            if (font != null)
                                label.font = font;
                            label.text = upper ? title.ToUpperInvariant() : title;
                            label.fontSize = 84f;
                            label.fontStyle = FontStyles.Normal;
                            label.alignment = TextAlignmentOptions.Center;
                            label.enableWordWrapping = false;
                            label.color = color;
                            label.raycastTarget = false;
                            Shadow shadow = label.gameObject.AddComponent<Shadow>();
                            shadow.effectColor = new Color(0f, 0f, 0f, 0.8f);
                            shadow.effectDistance = new Vector2(3f, -3f);
                            rule = hm("Rule", new Vector2(0f, 2f), -248f, ref scope).gameObject.AddComponent<Image>();
                            rule.color = new Color(color.r, color.g, color.b, 0.75f);
                            rule.raycastTarget = false;
                            foreach (float side in new float[] { -1f, 1f })
                            {
                                RectTransform end = hm("End", new Vector2(6f, 6f), -246f, ref scope);
                                end.gameObject.AddComponent<Image>().color = color;
                                end.localRotation = Quaternion.Euler(0f, 0f, 45f);
                                // Each end marker is renamed right after creation so the Find
                                // calls below can tell left from right.
                                end.name = side < 0f ? "EndLeft" : "EndRight";
                            }
                            ends = new RectTransform[2]
                            {
                                scope.card.transform.Find("EndLeft") as RectTransform,
                                scope.card.transform.Find("EndRight") as RectTransform
                            };
                            elapsed = 0f;
                            break;
                        }
                    case 3:
                        state = -1;
                        // Unscaled time keeps the card moving when the time scale changes. The
                        // 0.05 cap means a long frame advances the animation by at most 0.05 s.
                        elapsed += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                        break;
                    default:
                        return false;
                }

                // The loop stops after 7 s, if the card object was destroyed, or if the owner now
                // holds a different card.
                if (elapsed < 7f && scope.card != null && pocketDimension.titleCard == scope.card)
                {
                    float progress = elapsed / 7f;
                    // Alpha eases in over the first 1.6 s, holds at 1 until 4.8 s, then follows
                    // the fade-out curve.
                    group.alpha = elapsed < 1.6f ? Mathf.SmoothStep(0f, 1f, elapsed / 1.6f) : elapsed < 4.8f ? 1f : Mathf.SmoothStep(1f, 0f, (elapsed - 1.6f - TunnelTall) / 2.2f);
                    // Spacing eases out as 1 - (1 - progress)²; halfway through the 7 s, at
                    // progress 0.5, the factor is already 0.75.
                    label.characterSpacing = Mathf.Lerp(ScreamAway, 34f, 1f - (1f - progress) * (1f - progress));
                    label.rectTransform.anchoredPosition = new Vector2(0f, Mathf.Lerp(-122f, -110f, Mathf.SmoothStep(0f, 1f, Mathf.Min(1f, elapsed / 1.6f))));
                    // The rule grows from 0 to 760 wide between 0.4 s and 2.6 s. The end markers
                    // sit 10 beyond each end, at ±390 when the rule is fully grown.
                    float width = Mathf.Lerp(0f, 760f, Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((elapsed - 0.4f) / 2.2f)));
                    rule.rectTransform.sizeDelta = new Vector2(width, 2f);
                    for (int k = 0; k < 2; k++)
                    {
                        if (ends[k] != null)
                            ends[k].anchoredPosition = new Vector2((k == 0 ? -1f : 1f) * (width / 2f + 10f), -246f);
                    }
                    current = null;
                    state = 3;
                    return true;
                }

                if (scope.card != null)
                    UnityEngine.Object.Destroy(scope.card);
                // The field is cleared only if it still refers to this card, so a newer card that
                // replaced it is left in place.
                if (pocketDimension.titleCard == scope.card)
                    pocketDimension.titleCard = null;
                return false;
            }

            object IEnumerator<object>.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }

            [DebuggerHidden]
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                [DebuggerHidden]
                get
                {
                    return current;
                }
            }
        }
    }
}
