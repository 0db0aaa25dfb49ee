/*
 * Helpers for building props and scenery inside the pocket dimension. They pick random values,
 * test terrain for flat spots with raycasts, emit mesh quads and tube rim points, and lay out a
 * pool room while tracking which floor rectangles are taken. Each helper reads its shared state
 * from a small scope struct passed by ref. Where helpers share one System.Random, they draw from
 * it in call order, so reordering calls changes every later result for the same seed. The pool
 * builder reserves floor area as it places pieces, so its order of placement decides which pieces
 * win a contested spot.
 */
using System.Collections;
using System.Collections.Generic;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;

namespace BagOfHolding
{
internal sealed partial class PocketDimension : MonoBehaviour
{
 private GameObject Planted(string name, float x, float z, float reach, ref SiteScope scope)
 {
  // Samples the ground at the centre and at six points around it, four on the axes and two
  // diagonal at 0.7 reach (about 0.99 reach out), then keeps the lowest. For example, centre 1.0
  // and one sample 0.8 gives a base at 0.75, so no edge floats above a slope.
  float low = scope.ground(x, z);
  foreach (var (dx, dz) in new (float, float)[] { (reach, 0f), (-reach, 0f), (0f, reach), (0f, -reach), (reach * 0.7f, reach * 0.7f), (-reach * 0.7f, -reach * 0.7f) })
  {
   low = Mathf.Min(low, scope.ground(x + dx, z + dz));
  }
  // The random yaw draws from the site rng, which advances the shared sequence.
  return Group(scope.root, name, new Vector3(x, low - 0.05f, z), Range(0f, 360f, ref scope), scope.layer);
 }

 private GameObject LyingCylinder(GameObject g, string name, float x, float y, float length, float radius, Material mat, ref SiteScope scope)
 {
  // Unity's cylinder primitive runs along local Y and is 2 units tall, hence length/2 on Y. The
  // 90° turn about Z lays it along local X.
  GameObject cylinder = Round(g, name, new Vector3(x, y, 0f), new Vector3(radius * 2f, length / 2f, radius * 2f), PrimitiveType.Cylinder, mat, scope.layer);
  cylinder.transform.localRotation = Quaternion.Euler(0f, 0f, 90f);
  return cylinder;
 }

 private void Staves(GameObject g, float x, float length, float r, float wall, float cy, Material mat, bool collide, ref SiteScope scope)
 {
  // Eighteen staves split the circle into 20° steps, and tan of 10° (half a step) gives the flat
  // face width at radius r. The 1.08 factor widens each stave by 8% so neighbours overlap. For
  // example, r = 1 gives about 0.381.
  float width = 2f * r * Mathf.Tan(0.17453294f) * 1.08f;
  for (int n = 0; n < 18; n++)
  {
   float angle = n * 360f / 18f;
   // The offset (0, r, 0) and the stave itself are both turned by the same angle about X, so each
   // wall faces the barrel's axis.
   Block(g, "Stave", new Vector3(x, cy, 0f) + Quaternion.Euler(angle, 0f, 0f) * new Vector3(0f, r, 0f), new Vector3(length, wall, width), mat, scope.layer, collide).transform.localRotation = Quaternion.Euler(angle, 0f, 0f);
  }
 }

 private void PrintMark(Vector3 on, Vector3 size, PrimitiveType shape, ref SiteScope site, ref PrintScope print, ref MarkScope mark)
 {
  // Places the mark in the frame given by mark.at and mark.turn, lifted 0.03 along mark.up so it
  // sits just above the surface it is printed on.
  Round(print.print, "Print", mark.at + mark.turn * on + mark.up * 0.03f, size, shape, pocketNoteInk, site.layer).transform.localRotation = mark.turn;
 }

 private void Match(GameObject under, Vector3 at, float yaw, float tip, ref SiteScope scope)
 {
  GameObject match = Group(under, "Match", at, yaw, scope.layer);
  // Applies tip as an extra roll about the match's own Z after the group's yaw.
  match.transform.localRotation *= Quaternion.Euler(0f, 0f, tip);
  Block(match, "Stick", Vector3.zero, new Vector3(3.4f, 0.2f, 0.2f), pocketWood, scope.layer, false);
  // The head centre at 1.75 sits just past the stick end at 1.7, so it caps the tip.
  Round(match, "Head", new Vector3(1.75f, 0f, 0f), new Vector3(0.44f, 0.34f, 0.34f), PrimitiveType.Sphere, pocketButton, scope.layer);
 }

 private float Range(float min, float max, ref SiteScope scope)
 {
  // Returns a value in [min, max) and consumes one draw from the site rng.
  return min + (float)scope.rng.NextDouble() * (max - min);
 }

 private static Vector3 CornerAt(int k, ref SlabScope scope)
 {
  // For k = 0 to 3 this gives the angles 45°, 135°, 225° and 315°. At radius 0.36 each x and z is
  // ±0.2546, so the corners form a square. The y value is 0.05 above the top face of a slab of the
  // given thickness centred at zero.
  float angle = k * Mathf.PI / 2f + Mathf.PI / 4f;
  return new Vector3(Mathf.Cos(angle) * 0.36f, scope.thick / 2f + 0.05f, Mathf.Sin(angle) * 0.36f);
 }

 private static float Roll(ref ScatterScope scope)
 {
  // Returns a uniform value in [0, 1).
  return (float)scope.rng.NextDouble();
 }

 private static bool FitsFlat(float x, float z, float w, float d, float yaw, out Vector3 at, out Vector3 up, ref ScatterScope scope)
 {
  // Both out values must be set before the early returns; callers should read them only when the
  // result is true.
  at = Vector3.zero;
  up = Vector3.zero;
  // The pit clearance grows with the footprint. A 1×1 footprint needs 1.0 units, since 0.6 + 0.4 =
  // 1.0.
  if (scope.nearPit(x, z, Mathf.Max(w, d) * 0.6f + 0.4f))
  {
   return false;
  }
  if (!GroundHit(x, z, out RaycastHit hit, ref scope))
  {
   return false;
  }
  Vector3 normal = hit.normal;
  // Rejects any slope steeper than about 31.8°, the angle whose cosine is 0.85.
  if (normal.y < 0.85f)
  {
   return false;
  }
  Quaternion turn = Quaternion.FromToRotation(Vector3.up, normal) * Quaternion.Euler(0f, yaw, 0f);
  // Checks the four corners and four edge midpoints of the footprint, after tilting it to the
  // surface normal and turning it by yaw.
  foreach (var (i, j) in new (float, float)[] { (-1f, -1f), (1f, -1f), (-1f, 1f), (1f, 1f), (-1f, 0f), (1f, 0f), (0f, -1f), (0f, 1f) })
  {
   Vector3 corner = hit.point + turn * new Vector3(i * w * 0.5f, 0f, j * d * 0.5f);
   // GroundHit takes root-local x and z, so each world corner is converted back before casting.
   Vector3 local = scope.root.transform.InverseTransformPoint(corner);
   if (!GroundHit(local.x, local.z, out RaycastHit under, ref scope))
   {
    return false;
   }
   // Each probe must lie within GroundFlat of the centre's plane, measured along the normal. A
   // small step or dip under any probe fails the fit.
   if (Mathf.Abs(Vector3.Dot(under.point - hit.point, normal)) > GroundFlat)
   {
    return false;
   }
  }
  // Both outputs are in root-local space.
  at = scope.root.transform.InverseTransformPoint(hit.point);
  up = scope.root.transform.InverseTransformDirection(normal);
  return true;
 }

 private static bool GroundHit(float x, float z, out RaycastHit hit, ref ScatterScope scope)
 {
  // Casts along the root's down axis from 2 units above the height estimate, for 4 units, so it
  // covers ±2 around the estimate. It ignores triggers. Only a collider named "Ground" counts, so
  // props already placed never pass as floor.
  return Physics.Raycast(scope.root.transform.TransformPoint(new Vector3(x, scope.ground(x, z) + 2f, z)), -scope.root.transform.up, out hit, 4f, scope.mask, QueryTriggerInteraction.Ignore)
   && hit.collider != null
   && hit.collider.name == "Ground";
 }

 internal static Quaternion Lean(Vector3 up, float yaw)
 {
  // The yaw is applied first in the object's own frame and the tilt second. The object therefore
  // spins about the surface normal rather than about world up.
  return Quaternion.FromToRotation(Vector3.up, up) * Quaternion.Euler(0f, yaw, 0f);
 }

 private static Vector2 RandomSpot(ref ScatterScope scope)
 {
  // Gives a uniform point in the square from -half to half on both axes. The x value is drawn
  // first.
  return new Vector2((Roll(ref scope) * 2f - 1f) * scope.half, (Roll(ref scope) * 2f - 1f) * scope.half);
 }

 private static bool RoomyFlat(out Vector3 at, out Vector3 up, ref ScatterScope scope)
 {
  Vector2 spot = RandomSpot(ref scope);
  // Makes a single attempt with a 1×1 footprint and no yaw, so callers that need a spot must
  // retry.
  return FitsFlat(spot.x, spot.y, 1f, 1f, 0f, out at, out up, ref scope);
 }

 private static GameObject Placed(string name, Vector3 at, Vector3 up, float yaw, ref ScatterScope scope)
 {
  GameObject placed = Group(scope.g, name, at, 0f, scope.layer);
  // The group is created unrotated, then its rotation is replaced with the tilted lean.
  placed.transform.localRotation = Lean(up, yaw);
  return placed;
 }

 private static GameObject Shape(GameObject parent, string name, Vector3 at, Vector3 scale, PrimitiveType shape, Material mat, ref ScatterScope scope)
 {
  GameObject piece = GameObject.CreatePrimitive(shape);
  piece.name = name;
  piece.layer = scope.layer;
  piece.transform.SetParent(parent.transform, false);
  piece.transform.localPosition = at;
  piece.transform.localScale = scale;
  // Removes the collider at once, so this decorative piece cannot be hit by later GroundHit casts
  // in the same build.
  Object.DestroyImmediate(piece.GetComponent<Collider>());
  piece.GetComponent<MeshRenderer>().sharedMaterial = mat;
  NoShadow(piece);
  return piece;
 }

 private static void Quad(int sub, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 facing, ref TubeScope scope)
 {
  int start = scope.vertices.Count;
  scope.vertices.Add(a);
  scope.vertices.Add(b);
  scope.vertices.Add(c);
  scope.vertices.Add(d);
  // If triangle a-b-c faces away from the given facing, both triangles are wound the other way.
  // Either way the quad's front points toward facing.
  bool flip = Vector3.Dot(Vector3.Cross(b - a, c - a), facing) < 0f;
  // sub selects the submesh index list. Each quad adds four new vertices and shares none with its
  // neighbours.
  List<int> list = scope.lists[sub];
  if (flip)
  {
   list.Add(start);
   list.Add(start + 2);
   list.Add(start + 1);
   list.Add(start);
   list.Add(start + 3);
   list.Add(start + 2);
   return;
  }
  list.Add(start);
  list.Add(start + 1);
  list.Add(start + 2);
  list.Add(start);
  list.Add(start + 2);
  list.Add(start + 3);
 }

 private static Vector3 RoundRim(float angle, float z, float drop, ref TubeScope scope)
 {
  // Gives a point on a circle of radius r about (0, cy) in the XY plane, lowered by way × drop, at
  // depth z.
  return new Vector3(Mathf.Cos(angle) * scope.r, scope.cy - scope.way * drop + Mathf.Sin(angle) * scope.r, z);
 }

 private static Vector3 SquareRim(float angle, float z, ref TubeScope scope)
 {
  float cos = Mathf.Cos(angle);
  float sin = Mathf.Sin(angle);
  // Dividing by the larger of |cos| and |sin| pushes the circle point out onto a square of
  // half-width half. Angle 0 gives (half, cy), and 45° gives the corner (half, cy + half).
  float edge = Mathf.Max(Mathf.Abs(cos), Mathf.Abs(sin));
  return new Vector3(cos / edge * scope.half, scope.cy + sin / edge * scope.half, z);
 }

 private float Range(float min, float max, ref PoolScope scope)
 {
  return min + (float)scope.rng.NextDouble() * (max - min);
 }

 private bool Chance(double p, ref PoolScope scope)
 {
  // Returns true with probability p and consumes one draw.
  return scope.rng.NextDouble() < p;
 }

 private void Reserve(Vector3 center, Vector2 size, ref PoolScope scope)
 {
  // Rects live in the root-local XZ plane: Rect x is local x and Rect y is local z.
  scope.taken.Add(new Rect(center.x - size.x / 2f, center.z - size.y / 2f, size.x, size.y));
 }

 private bool IsFree(Rect area, ref PoolScope scope)
 {
  foreach (Rect other in scope.taken)
  {
   // Rect.Overlaps is strict, so areas that only touch at an edge still count as free.
   if (area.Overlaps(other))
   {
    return false;
   }
  }
  return true;
 }

 private bool Claim(GameObject piece, float margin, ref PoolScope scope)
 {
  // Pieces that do not fit are destroyed here. The BuildPool calls ignore the result, so a
  // rejected prop simply vanishes.
  Rect area = FloorArea(piece, scope.root.transform.position, margin);
  if (!IsFree(area, ref scope))
  {
   Object.DestroyImmediate(piece);
   return false;
  }
  scope.taken.Add(area);
  return true;
 }

 private bool ClaimSpot(GameObject piece, Vector3 localPoint, float size, ref PoolScope scope)
 {
  // Converts a point given in the piece's own frame to root-local, then claims a square of the
  // given size around it.
  Vector3 spot = scope.root.transform.InverseTransformPoint(piece.transform.TransformPoint(localPoint));
  Rect area = new Rect(spot.x - size / 2f, spot.z - size / 2f, size, size);
  if (!IsFree(area, ref scope))
  {
   Object.DestroyImmediate(piece);
   return false;
  }
  scope.taken.Add(area);
  return true;
 }

 private void AddWater(Rect area, float surface, ref PoolScope scope)
 {
  // Shifts the rect and surface height by origin alone, with no rotation, and records them in
  // waters.
  scope.waters.Add((new Rect(area.x + scope.origin.x, area.y + scope.origin.z, area.width, area.height), scope.origin.y + surface));
 }

 private float Jitter(ref PoolScope scope)
 {
  // Draws from the separate spots rng, so jitter never shifts the main rng sequence. It returns a
  // value in [-0.8, 0.8).
  return (float)scope.spots.NextDouble() * 1.6f - 0.8f;
 }

 private void BuildPool(RectInt r, ref PoolScope scope)
 {
  // Turns cell indices into root-local units. For example, with T = 4 and half = 20, xMin = 2
  // gives -12.
  float x0 = r.xMin * scope.T - scope.half;
  float x1 = r.xMax * scope.T - scope.half;
  float z0 = r.yMin * scope.T - scope.half;
  float z1 = r.yMax * scope.T - scope.half;
  // Pulls the pool in from the cell edge by half of t plus PoolInset on every side.
  float poolX0 = x0 + scope.t / 2f + PoolInset;
  float poolX1 = x1 - scope.t / 2f - PoolInset;
  float poolZ0 = z0 + scope.t / 2f + PoolInset;
  float poolZ1 = z1 - scope.t / 2f - PoolInset;
  float midX = (poolX0 + poolX1) / 2f;
  float midZ = (poolZ0 + poolZ1) / 2f;
  float sizeX = poolX1 - poolX0;
  float sizeZ = poolZ1 - poolZ0;
  // Each deck slab is D + 0.3 tall and centred at half that depth below zero, so its top sits at
  // 0. The two z-end strips span the full width, and the two side strips fill only sizeZ between
  // them, so the corners are not covered twice.
  float deckHigh = scope.D + 0.3f;
  float deckY = -deckHigh / 2f;
  Block(scope.root, "Deck", new Vector3((x0 + x1) / 2f, deckY, (z0 + poolZ0) / 2f), new Vector3(x1 - x0, deckHigh, poolZ0 - z0), poolTile, scope.layer, true);
  Block(scope.root, "Deck", new Vector3((x0 + x1) / 2f, deckY, (poolZ1 + z1) / 2f), new Vector3(x1 - x0, deckHigh, z1 - poolZ1), poolTile, scope.layer, true);
  Block(scope.root, "Deck", new Vector3((x0 + poolX0) / 2f, deckY, midZ), new Vector3(poolX0 - x0, deckHigh, sizeZ), poolTile, scope.layer, true);
  Block(scope.root, "Deck", new Vector3((poolX1 + x1) / 2f, deckY, midZ), new Vector3(x1 - poolX1, deckHigh, sizeZ), poolTile, scope.layer, true);
  // The floor's top face sits at -D.
  Block(scope.root, "PoolFloor", new Vector3(midX, -scope.D - 0.15f, midZ), new Vector3(sizeX, 0.3f, sizeZ), poolBlue, scope.layer, true);

  float linerTall = scope.D - 0.04f;
  // The liners stop 0.04 below the deck top and sit 0.005 inside each wall, so they line the pit
  // faces.
  float linerY = -scope.D + linerTall / 2f;
  NoShadow(Block(scope.root, "Liner", new Vector3(midX, linerY, poolZ0 + 0.005f), new Vector3(sizeX, linerTall, 0.01f), poolBlue, scope.layer, false));
  NoShadow(Block(scope.root, "Liner", new Vector3(midX, linerY, poolZ1 - 0.005f), new Vector3(sizeX, linerTall, 0.01f), poolBlue, scope.layer, false));
  NoShadow(Block(scope.root, "Liner", new Vector3(poolX0 + 0.005f, linerY, midZ), new Vector3(0.01f, linerTall, sizeZ), poolBlue, scope.layer, false));
  NoShadow(Block(scope.root, "Liner", new Vector3(poolX1 - 0.005f, linerY, midZ), new Vector3(0.01f, linerTall, sizeZ), poolBlue, scope.layer, false));
  NoShadow(Block(scope.root, "Drain", new Vector3(midX + sizeX * 0.25f, -scope.D + 0.006f, midZ), new Vector3(0.45f, 0.012f, 0.45f), radioGrille, scope.layer, false));

  // On a tie the long axis is X.
  bool alongX = sizeX >= sizeZ;
  float longSide = alongX ? sizeX : sizeZ;
  float shortSide = alongX ? sizeZ : sizeX;
  bool rampAtStart = Chance(0.5, ref scope);
  Vector3 rampAt = alongX ? new Vector3(rampAtStart ? poolX0 : poolX1, 0f, midZ) : new Vector3(midX, 0f, rampAtStart ? poolZ0 : poolZ1);
  // Each of the four ramp positions has its own yaw, so the ramp always runs inward from the
  // chosen end.
  float rampYaw = alongX ? (rampAtStart ? 90f : 270f) : (rampAtStart ? 0f : 180f);
  GameObject ramp = Group(scope.root, "Ramp", rampAt, rampYaw, scope.layer);
  float slope = Mathf.Atan2(scope.D, RampLength);
  // The slope is sized as the hypotenuse of a 3-unit run and a drop of D, plus 0.04, and its
  // centre is 1.5 along. It is shifted 0.1 along its normal so its top face lies on that line. For
  // example, D = 1.5 gives a length of about 3.39.
  Block(ramp, "Slope", new Vector3(0f, -scope.D / 2f - 0.1f * Mathf.Cos(slope), 1.5f - 0.1f * Mathf.Sin(slope)), new Vector3(shortSide, 0.2f, Mathf.Sqrt(9f + scope.D * scope.D) + 0.04f), poolBlue, scope.layer, true).transform.localRotation = Quaternion.Euler(slope * Mathf.Rad2Deg, 0f, 0f);
  // The rail is put on a random side, 0.35 in from the ramp edge.
  float railX = (Chance(0.5, ref scope) ? 1f : -1f) * (shortSide / 2f - 0.35f);
  // Four segments form the rail: an upright post, a short bend, a run that drops D over
  // RampLength, and a post down to the floor.
  Rail(ramp, new Vector3(railX, 0f, -0.25f), new Vector3(railX, 0.9f, -0.25f), metal, scope.layer, 0.025f);
  Rail(ramp, new Vector3(railX, 0.9f, -0.25f), new Vector3(railX, 0.9f - scope.D * 0.1f / 3f, 0.1f), metal, scope.layer, 0.025f);
  Rail(ramp, new Vector3(railX, 0.9f - scope.D * 0.1f / 3f, 0.1f), new Vector3(railX, 0.9f - scope.D, RampLength), metal, scope.layer, 0.025f);
  Rail(ramp, new Vector3(railX, 0.9f - scope.D, RampLength), new Vector3(railX, -scope.D, RampLength), metal, scope.layer, 0.025f);
  // This footprint is used later to keep lamps, columns and floats off the ramp.
  Rect rampArea = alongX ? new Rect(rampAtStart ? poolX0 : poolX1 - RampLength, poolZ0, RampLength, sizeZ) : new Rect(poolX0, rampAtStart ? poolZ0 : poolZ1 - RampLength, sizeX, RampLength);

  NoShadow(Block(scope.root, "Water", new Vector3(midX, -WaterDrop, midZ), new Vector3(sizeX, 0.02f, sizeZ), water, scope.layer, false));
  AddWater(new Rect(poolX0, poolZ0, sizeX, sizeZ), -WaterDrop, ref scope);
  // The coping reaches 0.2 onto the deck and overlaps the pool by 0.03. The z-end strips cover the
  // corners.
  Coping(poolX0 - 0.2f, poolX1 + 0.2f, poolZ0 - 0.2f, poolZ0 + 0.03f, ref scope);
  Coping(poolX0 - 0.2f, poolX1 + 0.2f, poolZ1 - 0.03f, poolZ1 + 0.2f, ref scope);
  Coping(poolX0 - 0.2f, poolX0 + 0.03f, poolZ0 + 0.03f, poolZ1 - 0.03f, ref scope);
  Coping(poolX1 - 0.03f, poolX1 + 0.2f, poolZ0 + 0.03f, poolZ1 - 0.03f, ref scope);

  // Lamps start 2 in and stop 1 short of the end, 3.2 apart. For example, a long side of 10 gives
  // lamps at -3, 0.2 and 3.4 on each wall.
  for (float along = -longSide / 2f + 2f; along < longSide / 2f - 1f; along += 3.2f)
  {
   foreach (float side in new float[] { -1f, 1f })
   {
    Vector3 lampAt = alongX
     ? new Vector3(midX + along, -0.55f, side < 0f ? poolZ0 + 0.012f : poolZ1 - 0.012f)
     : new Vector3(side < 0f ? poolX0 + 0.012f : poolX1 - 0.012f, -0.55f, midZ + along);
    Vector3 lampSize = alongX ? new Vector3(0.3f, 0.18f, 0.01f) : new Vector3(0.01f, 0.18f, 0.3f);
    if (!rampArea.Contains(new Vector2(lampAt.x, lampAt.z)))
    {
     NoShadow(Block(scope.root, "PoolLamp", lampAt, lampSize, skylight, scope.layer, false));
    }
   }
  }

  bool zipperNear = Chance(0.5, ref scope);
  // The offset pushes the zipper outward from whichever edge was chosen.
  float zipperOffset = zipperNear ? -0.085f : 0.085f;
  Vector3 zipperAt = alongX
   ? new Vector3(midX, 0.012f, (zipperNear ? poolZ0 : poolZ1) + zipperOffset)
   : new Vector3((zipperNear ? poolX0 : poolX1) + zipperOffset, 0.012f, midZ);
  GameObject zipper = Group(scope.root, "Zipper", zipperAt, alongX ? 0f : 90f, scope.layer);
  float run = longSide - 0.3f;
  float slider = Range(-0.3f, 0.35f, ref scope) * run;
  int tooth = 0;
  // Teeth alternate sides every 0.035. Teeth beyond the slider sit 0.045 out, showing the zipper
  // open; those behind it sit 0.011 out, showing it closed.
  for (float along = -run / 2f; along < run / 2f; along += 0.035f, tooth++)
  {
   float side = (tooth & 1) == 0 ? 1f : -1f;
   Block(zipper, "Tooth", new Vector3(along, 0.005f, side * (along > slider ? 0.045f : 0.011f)), new Vector3(0.022f, 0.01f, 0.03f), metal, scope.layer, false);
  }
  Merge(zipper);
  float pullSide = zipperNear ? -1f : 1f;
  NoShadow(Block(zipper, "Slider", new Vector3(slider, 0.018f, 0f), new Vector3(0.07f, 0.03f, 0.08f), metal, scope.layer, false));
  NoShadow(Block(zipper, "Pull", new Vector3(slider + 0.01f, 0.026f, pullSide * 0.14f), new Vector3(0.05f, 0.012f, 0.2f), redPlastic, scope.layer, false));

  List<Vector3> columns = new List<Vector3>();
  // Columns go only on interior grid lines of the cell rect, 65% of the time, and never within 0.6
  // of the ramp footprint.
  for (int cellX = r.xMin + 1; cellX < r.xMax; cellX++)
  {
   for (int cellZ = r.yMin + 1; cellZ < r.yMax; cellZ++)
   {
    Vector3 columnAt = new Vector3(cellX * scope.T - scope.half, 0f, cellZ * scope.T - scope.half);
    if (!new Rect(columnAt.x - 0.6f, columnAt.z - 0.6f, 1.2f, 1.2f).Overlaps(rampArea) && Chance(0.65, ref scope))
    {
     // Each column runs from -D to H. For example, H = 4 and D = 1.5 gives a centre of 1.25 and a
     // height of 5.5.
     Block(scope.root, "Column", new Vector3(columnAt.x, (scope.H - scope.D) / 2f, columnAt.z), new Vector3(0.5f, scope.H + scope.D, 0.5f), poolTile, scope.layer, true);
     NoShadow(Block(scope.root, "ColumnBand", new Vector3(columnAt.x, 1.4f, columnAt.z), new Vector3(0.54f, 0.07f, 0.54f), redPlastic, scope.layer, false));
     columns.Add(columnAt);
    }
   }
  }

  int ladders = 1 + scope.rng.Next(2);
  for (int n = 0; n < ladders; n++)
  {
   bool near = Chance(0.5, ref scope);
   // The ladder range keeps 1.2 clear of each end and a further RampLength clear of the ramp end.
   // When nothing is left, no more ladders are placed.
   float from = -longSide / 2f + 1.2f + (rampAtStart ? RampLength : 0f);
   float to = longSide / 2f - 1.2f - (rampAtStart ? 0f : RampLength);
   if (to <= from)
   {
    break;
   }
   float along = Range(from, to, ref scope);
   Vector3 ladderAt = alongX ? new Vector3(midX + along, 0f, near ? poolZ0 : poolZ1) : new Vector3(near ? poolX0 : poolX1, 0f, midZ + along);
   float ladderYaw = alongX ? (near ? 0f : 180f) : (near ? 90f : 270f);
   GameObject ladder = Group(scope.root, "Ladder", ladderAt, ladderYaw, scope.layer);
   PoolLadder(ladder, scope.layer);
   // Ladders, the board and the inlet are placed before the pool rect is reserved, so their rim
   // spots are not blocked by the water area.
   ClaimSpot(ladder, new Vector3(0f, 0f, -0.3f), 0.9f, ref scope);
  }

  Vector3 farEnd = alongX ? new Vector3(rampAtStart ? poolX1 : poolX0, 0f, midZ) : new Vector3(midX, 0f, rampAtStart ? poolZ1 : poolZ0);
  bool board = longSide >= 9f && Chance(0.6, ref scope);
  if (board)
  {
   GameObject diving = Group(scope.root, "DivingBoard", farEnd, rampYaw + 180f, scope.layer);
   DivingBoard(diving, scope.layer);
   ClaimSpot(diving, new Vector3(0f, 0f, -0.6f), 1.2f, ref scope);
  }
  GameObject inlet = Group(scope.root, "Inlet", farEnd + Vector3.up * -0.07f, rampYaw + 180f, scope.layer);
  // With a diving board present, the inlet slides sideways by 28% of the short side so it clears
  // the board.
  inlet.transform.localPosition += inlet.transform.localRotation * new Vector3(board ? shortSide * 0.28f : 0f, 0f, 0.012f);
  PoolInlet(inlet, scope.layer);
  // The 0.1 margin keeps deck props placed after this point from claiming space at the water's
  // edge.
  Reserve(new Vector3(midX, 0f, midZ), new Vector2(sizeX + 0.1f, sizeZ + 0.1f), ref scope);

  // Deck props stand 0.8 back from the pool edge, along both long sides.
  float setBack = 0.8f;
  foreach (bool near in new bool[] { true, false })
  {
   if (Chance(0.45, ref scope))
   {
    Vector3 chairAt = alongX
     ? new Vector3(midX + Range(-1f, 1f, ref scope), 0f, near ? poolZ0 - setBack : poolZ1 + setBack)
     : new Vector3(near ? poolX0 - setBack : poolX1 + setBack, 0f, midZ + Range(-1f, 1f, ref scope));
    float chairYaw = alongX ? (near ? 0f : 180f) : (near ? 90f : 270f);
    GameObject chair = Group(scope.root, "LifeguardChair", chairAt, chairYaw, scope.layer);
    LifeguardChair(chair, scope.rng, scope.layer);
    Claim(chair, 0.05f, ref scope);
   }
   for (float along = -longSide / 2f + 1.1f; along < longSide / 2f - 1f; along += 2.3f)
   {
    if (Chance(0.5, ref scope))
    {
     Vector3 loungerAt = alongX
      ? new Vector3(midX + along, 0f, near ? poolZ0 - setBack : poolZ1 + setBack)
      : new Vector3(near ? poolX0 - setBack : poolX1 + setBack, 0f, midZ + along);
     // Loungers lie with the long axis, may be flipped end for end, and get ±4° of jitter.
     float loungerYaw = (alongX ? 90f : 0f) + (Chance(0.5, ref scope) ? 180f : 0f) + Range(-4f, 4f, ref scope);
     GameObject lounger = Group(scope.root, "Lounger", loungerAt, loungerYaw, scope.layer);
     Lounger(lounger, scope.layer);
     if (Chance(0.3, ref scope))
     {
      Towels(Group(lounger, "Towels", new Vector3(0f, 0.39f, 0.55f), Range(-20f, 20f, ref scope), scope.layer), scope.rng, scope.layer);
     }
     Claim(lounger, 0.05f, ref scope);
    }
   }
  }

  foreach (float parasolX in new float[] { poolX0 - setBack, poolX1 + setBack })
  {
   foreach (float parasolZ in new float[] { poolZ0 - setBack, poolZ1 + setBack })
   {
    if (Chance(0.4, ref scope))
    {
     GameObject parasol = Group(scope.root, "Parasol", new Vector3(parasolX, 0f, parasolZ), Range(0f, 360f, ref scope), scope.layer);
     Parasol(parasol, scope.layer);
     // Parasols are offered at the four corners, each 40% of the time, with a negative margin
     // passed to FloorArea.
     Claim(parasol, -0.6f, ref scope);
    }
   }
  }

  int floats = 1 + scope.rng.Next(3);
  for (int n = 0; n < floats; n++)
  {
   // Each float gets up to eight tries. A try fails inside the ramp footprint or within 1 of a
   // column, and if all eight fail the float is skipped.
   for (int attempt = 0; attempt < 8; attempt++)
   {
    Vector3 floatAt = new Vector3(Range(poolX0 + 0.7f, poolX1 - 0.7f, ref scope), -0.13f, Range(poolZ0 + 0.7f, poolZ1 - 0.7f, ref scope));
    if (rampArea.Contains(new Vector2(floatAt.x, floatAt.z)))
    {
     continue;
    }
    bool clear = true;
    foreach (Vector3 column in columns)
    {
     if (Vector2.Distance(new Vector2(column.x, column.z), new Vector2(floatAt.x, floatAt.z)) < 1f)
     {
      clear = false;
      break;
     }
    }
    if (!clear)
    {
     continue;
    }
    GameObject floating = Group(scope.root, "Floating", floatAt, Range(0f, 360f, ref scope), scope.layer);
    if (Chance(0.55, ref scope))
    {
     Ring(floating, Vector3.zero, scope.rng, scope.layer, true);
    }
    else
    {
     Noodle(floating, scope.rng, scope.layer);
    }
    // Each bobbing float is seeded from the main rng, which draws one more value.
    floating.AddComponent<PoolBob>().Init(scope.rng.Next());
    break;
   }
  }
 }

 private void Coping(float a0, float a1, float b0, float b1, ref PoolScope scope)
 {
  // The strip spans from (a0, b0) to (a1, b1) and is 0.012 thick, with its top at 0.012.
  NoShadow(Block(scope.root, "Coping", new Vector3((a0 + a1) / 2f, 0.006f, (b0 + b1) / 2f), new Vector3(a1 - a0, 0.012f, b1 - b0), redPlastic, scope.layer, false));
 }

 private static float NearestPlayer(Vector3 local, ref VoiceScope scope)
 {
  Vector3 world = scope.root.transform.TransformPoint(local);
  float nearest = float.MaxValue;
  if (scope.players != null)
  {
   foreach (PlayerControllerB player in scope.players)
   {
    if (player == null || !player.isPlayerControlled || player.isPlayerDead)
    {
     continue;
    }
    Vector3 offset = player.transform.position - world;
    // Vertical separation counts a quarter, so a player on another floor seems closer than
    // straight-line distance.
    offset.y *= 0.25f;
    nearest = Mathf.Min(nearest, offset.magnitude);
   }
  }
  // Returns float.MaxValue when players is null or no living, controlled player exists.
  return nearest;
 }

 internal static float Ease(float x)
 {
  // Clamps the input to [0, 1] and applies t²(3 − 2t). For example, 0.25 gives 0.15625 and 0.5
  // gives 0.5.
  return Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(x));
 }

 private sealed class SlicedBuild
 {
  public (Area, int) Key;
  public GameObject Root;
  public int Frames;
  public double Milliseconds;
  public readonly Stack<IEnumerator> Steps = new Stack<IEnumerator>();
 }

 private sealed class Cabin
 {
  public GameObject Root;
  public Collider Door;
  public AudioSource Fire;
  public Collider Kettle;
  public Collider Mug;
  public GameObject CounterMug;
  public GameObject KettleModel;
  public readonly List<Chair> Chairs = new List<Chair>();
  public readonly List<CabinCurtain> Curtains = new List<CabinCurtain>();
 }

 private struct Svf
 {
  private float low;
  private float band;

  public float Band(float input, float hz, float q, out float lowOut)
  {
   // This is a Chamberlin state-variable filter at a 44100 Hz sample rate, with the cutoff capped
   // at 4410 Hz to keep it stable. For example, 1000 Hz gives f ≈ 0.284.
   float f = 2f * Mathf.Sin(Mathf.PI * Mathf.Min(hz, 4410f) / 22050f);
   low += f * band;
   float high = input - low - band / q;
   band += f * high;
   // low and band persist between calls. Copying the struct forks the filter state, so each voice
   // needs its own instance.
   lowOut = low;
   return band;
  }
 }

 private readonly struct MugKey
 {
  public readonly Vector3 At;
  public readonly float Tilt;

  public MugKey(float x, float y, float z, float tilt)
  {
   At = new Vector3(x, y, z);
   Tilt = tilt;
  }
 }

 private sealed class Calendar
 {
  public Renderer[] Boxes;
  public GameObject[] Crosses;
  public TextMeshPro Title;
  public TextMeshPro Footer;
  public string Shown = "";
 }

 private sealed partial class Chair
 {
  public Transform Root;
  public float SitRight;
 }

 private struct SiteScope
 {
  public GameObject root;
  public int layer;
  public System.Random rng;
  /// <summary>
  /// ground maps local (x, z) to a terrain height estimate.
  /// </summary>
  public System.Func<float, float, float> ground;
 }

 private struct PrintScope
 {
  public GameObject print;
 }

 private struct MarkScope
 {
  public Vector3 at;
  public Quaternion turn;
  public Vector3 up;
 }

 private struct SlabScope
 {
  public float thick;
 }

 private struct ScatterScope
 {
  public System.Random rng;
  public float half;
  /// <summary>
  /// nearPit takes x, z and a clearance radius. root gives the coordinate frame for raycasts, g
  /// parents placed props, and mask limits which layers the casts hit.
  /// </summary>
  public System.Func<float, float, float, bool> nearPit;
  public System.Func<float, float, float> ground;
  public GameObject root;
  public GameObject g;
  public int mask;
  public int layer;
 }

 private struct TubeScope
 {
  public List<Vector3> vertices;
  /// <summary>
  /// lists holds one index list per submesh, all pointing into vertices.
  /// </summary>
  public List<int>[] lists;
  public float r;
  public float cy;
  public float way;
  public float half;
 }

 private struct PoolScope
 {
  public GameObject root;
  public int layer;
  public System.Random rng;
  public System.Random spots;
  public List<Rect> taken;
  public List<(Rect, float)> waters;
  public Vector3 origin;
  /// <summary>
  /// T scales grid cell indices, t is halved for the wall inset, D is the pit depth below the deck
  /// top, and H is the column top. taken holds the claimed root-local rects.
  /// </summary>
  public float T;
  public float t;
  public float half;
  public float D;
  public float H;
 }

 private struct VoiceScope
 {
  public GameObject root;
  public PlayerControllerB[] players;
 }

 private struct ck
 {
  public int k;
 }

 private struct cl
 {
  public int segments;
 }

 private struct dd
 {
  public Shader shader;
 }
}
}
