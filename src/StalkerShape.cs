/*
 * Builds a fixed stuffed-fabric figure as a flat list of Part records. Joints form a tree through
 * Parent indices, and box, sphere and cylinder primitives hang from them. Build adds everything in
 * one pass, drawing from three seeded Random streams: shape jitter, gore and wear. It also points
 * surfaceParts at the growing list, so OnSurface can ray-cast the fabric spheres already added
 * when it lays patches and blood onto the body. Parts flagged Opens carry a shift, a turn, an
 * optional target size, a lag and a channel. WithChest, WithGrin and WithMaw each move one
 * channel's parts in place by a smoothstepped amount. Static tables give named joint rotations for
 * poses.
 */
using System;
using System.Collections.Generic;

namespace BagOfHolding
{
    // The stalker as a list of primitives hung off a joint tree. The same seeds
    // are used every time, so every build gives the same body.
    internal static class StalkerShape
    {
        public const float Size = 1.2f;
        public const float GiantThick = 1.4f;
        public const float DuckHip = 64f;
        internal const string Razor = "razor";
        internal const string Deep1 = "deep1";
        internal const string Deep2 = "deep2";
        internal const string Deep3 = "deep3";
        internal const string Fabric = "fabric";
        internal const string FabricDark = "fabricDark";
        internal const string Stitch = "stitch";
        internal const string Brass = "brass";
        internal const string Needle = "needle";
        internal const string Hollow = "hollow";
        internal const string Button = "button";
        internal const string ButtonDark = "buttonDark";
        internal const string Mold = "mold";
        internal const string MoldPale = "moldPale";
        internal const string Stuffing = "stuffing";
        internal const string PatchKhaki = "patchKhaki";
        internal const string PatchGrey = "patchGrey";
        internal const string PatchRed = "patchRed";
        internal const string PatchBrown = "patchBrown";
        internal const string Blood = "blood";
        internal const string BloodDry = "bloodDry";
        public const float FacilityDim = 0.62f;
        private const float Pi = 3.1415927f;

        // The parts of the build in progress, so surface placement can ray-cast them.
        private static List<Part> surfaceParts;

        /// <summary>
        /// Recomputed on every read from fixed numbers, so it always yields the same value: 1.44 ×
        /// (1 − cos 1.117…) ≈ 1.44 × 0.5616 ≈ 0.809.
        /// </summary>
        public static float DuckDrop
        {
            get
            {
                return 1.44f * (1f - (float)Math.Cos(1.117010721276371));
            }
        }

        private static float Sin(float a)
        {
            return (float)Math.Sin(a);
        }

        private static float Cos(float a)
        {
            return (float)Math.Cos(a);
        }

        private static float Sqrt(float a)
        {
            return (float)Math.Sqrt(a);
        }

        /// <summary>
        /// Channel 0 holds the chest zip's void, deep layers, lips, tape, teeth and razors.
        /// </summary>
        public static List<Part> WithChest(List<Part> parts, float open)
        {
            return WithOpen(parts, 0, open);
        }

        /// <summary>
        /// Channel 2 holds the chest maw, the deep maw joints, the fang joints and the fang shafts
        /// and tips. These mostly sit on top of channel 0 joints, so their shifts add to the chest
        /// opening.
        /// </summary>
        public static List<Part> WithMaw(List<Part> parts, float gape)
        {
            return WithOpen(parts, 2, gape);
        }

        /// <summary>
        /// Channel 1 holds the face grin's tape, teeth, gapes, slider, pull and cheeks.
        /// </summary>
        public static List<Part> WithGrin(List<Part> parts, float wide)
        {
            return WithOpen(parts, 1, wide);
        }

        /// <summary>
        /// Adds a fraction of each matching part's opening onto its current values and returns the
        /// same list object. A second call on the same list adds the shift again, so each call
        /// expects parts still at their built, closed values. Joints are moved too, which carries
        /// every primitive parented to them.
        /// </summary>
        private static List<Part> WithOpen(List<Part> parts, int channel, float open)
        {
            foreach (Part part in parts)
            {
                if (part.Opens && part.Channel == channel)
                {
                    // Each part uses its own lag, so rows of one zip start moving at different
                    // values of the same open input.
                    float amount = Opened(open, part.OpenLag);
                    part.Pos += Times(part.OpenShift, amount);
                    part.Turn += Times(part.OpenTurn, amount);
                    if (part.Resizes)
                    {
                        // Linear blend from the current size towards OpenSize: amount 0 keeps
                        // Size, amount 1 reaches OpenSize exactly.
                        part.Size += Times(part.OpenSize - part.Size, amount);
                    }
                }
            }
            return parts;
        }

        // Smoothstep of the opening, delayed by the part's lag.
        public static float Opened(float open, float lag)
        {
            // Rescales open from [lag, 1] onto [0, 1], clamped, so nothing moves until open passes
            // lag. With lag 0.3 and open 0.65, t = 0.35 / 0.7 = 0.5, and the smoothstep also gives
            // 0.5. Open 0.3 or below gives 0. Lag must stay below 1 or the division breaks;
            // Build's lags are at most 0.3.
            float t = Math.Min(1f, Math.Max(0f, (open - lag) / (1f - lag)));
            return t * t * (3f - 2f * t);
        }

        private static V3 Times(V3 v, float k)
        {
            return new V3(v.X * k, v.Y * k, v.Z * k);
        }

        /// <summary>
        /// Rotates v by Euler angles given in degrees. Forward applies roll about Z, then pitch
        /// about X, then yaw about Y. With back set, it applies the negated angles in reverse
        /// order, which exactly undoes the forward rotation.
        /// </summary>
        private static V3 Turned(V3 v, V3 euler, bool back = false)
        {
            float pitch = euler.X * Pi / 180f;
            float yaw = euler.Y * Pi / 180f;
            float roll = euler.Z * Pi / 180f;
            if (!back)
            {
                return AboutY(AboutX(AboutZ(v, roll), pitch), yaw);
            }
            return AboutZ(AboutX(AboutY(v, -yaw), -pitch), -roll);

            V3 AboutZ(V3 p, float a)
            {
                return new V3(p.X * Cos(a) - p.Y * Sin(a), p.X * Sin(a) + p.Y * Cos(a), p.Z);
            }

            V3 AboutX(V3 p, float a)
            {
                return new V3(p.X, p.Y * Cos(a) - p.Z * Sin(a), p.Y * Sin(a) + p.Z * Cos(a));
            }

            V3 AboutY(V3 p, float a)
            {
                return new V3(p.X * Cos(a) + p.Z * Sin(a), p.Y, -p.X * Sin(a) + p.Z * Cos(a));
            }
        }

        // Casts inward towards the joint's axis and returns the nearest hit on one
        // of its fabric spheres, with the outward normal there.
        private static V3? OnSurface(int joint, float yaw, float pitch, float y, out V3 normal)
        {
            // The ray starts 2 units out along the yaw/pitch direction from the point (0, y, 0) in
            // the joint's frame and points straight back at it. Only fabric spheres whose Parent
            // is exactly this joint are tested; spheres on child joints, and any sphere not yet
            // added, are not.
            float yawRad = yaw * Pi / 180f;
            float pitchRad = pitch * Pi / 180f;
            V3 dir = new V3(Sin(yawRad) * Cos(pitchRad), Sin(pitchRad), Cos(yawRad) * Cos(pitchRad));
            V3 origin = new V3(dir.X * 2f, y + dir.Y * 2f, dir.Z * 2f);
            V3 ray = Times(dir, -1f);
            float nearest = float.MaxValue;
            // If nothing is hit, normal stays at the outward cast direction and the method returns
            // null.
            normal = dir;
            V3? hit = null;
            foreach (Part part in surfaceParts)
            {
                if (part.Kind != Kind.Sphere || part.Parent != joint || part.Material != Fabric)
                {
                    continue;
                }
                // Size holds full extents, so halving it gives the ellipsoid radii.
                V3 half = Times(part.Size, 0.5f);
                // Moves the ray into the sphere's local frame: offset by its position, undo its
                // turn, then divide by the radii so the ellipsoid becomes the unit sphere. The map
                // is linear, so the ray parameter t means the same in both frames.
                V3 from = Turned(origin - part.Pos, part.Turn, true);
                V3 step = Turned(ray, part.Turn, true);
                from = new V3(from.X / half.X, from.Y / half.Y, from.Z / half.Z);
                step = new V3(step.X / half.X, step.Y / half.Y, step.Z / half.Z);
                // Quadratic |from + t·step|² = 1 in unit-sphere space.
                float qa = step.X * step.X + step.Y * step.Y + step.Z * step.Z;
                float qb = 2f * (from.X * step.X + from.Y * step.Y + from.Z * step.Z);
                float qc = from.X * from.X + from.Y * from.Y + from.Z * from.Z - 1f;
                float disc = qb * qb - 4f * qa * qc;
                if (disc < 0f)
                {
                    continue;
                }
                // The smaller root is where the ray enters the ellipsoid.
                float t = (-qb - Sqrt(disc)) / (2f * qa);
                // A non-positive t means the origin is inside or past this sphere, so it is
                // skipped; among the rest only the closest entry is kept.
                if (t <= 0f || t >= nearest)
                {
                    continue;
                }
                nearest = t;
                V3 local = new V3(from.X + step.X * t, from.Y + step.Y * t, from.Z + step.Z * t);
                // Dividing the unit-space point by the radii again gives the ellipsoid's gradient
                // direction in its own frame. Turning that forward by the sphere's turn and
                // normalising gives the outward normal in joint space.
                V3 n = Turned(new V3(local.X / half.X, local.Y / half.Y, local.Z / half.Z), part.Turn, false);
                float length = Sqrt(n.X * n.X + n.Y * n.Y + n.Z * n.Z);
                normal = Times(n, 1f / length);
                // The ray is unit length and untransformed here, so origin + ray·t is the hit in
                // the joint's frame.
                hit = origin + Times(ray, t);
            }
            return hit;
        }

        public static List<Part> Build(bool bloody = false, float thick = 1f)
        {
            // Depth of the face at (x, y).
            float Front(float x, float y)
            {
                // An elliptic bulge on the face, centred at x 0, y 0.17. At (0, 0.17) it gives
                // 0.18. At (0.085, 0.15) the inner term is 1 − 0.3965 − 0.01 = 0.5935, so the
                // depth is 0.03 + 0.15 × 0.770 ≈ 0.146. Outside the ellipse it flattens to 0.03.
                return 0.03f + 0.15f * Sqrt(Math.Max(0f, 1f - x / 0.135f * (x / 0.135f) - (y - 0.17f) / 0.2f * ((y - 0.17f) / 0.2f)));
            }

            float GrinAt(float u, float width, float depth)
            {
                // A parabola in u, steeper on the positive side (1.1 against 0.92), lowered as
                // depth grows past 0.085. With depth 0.085, u 0 gives 0.08 and u 1 gives 0.08 +
                // 0.0935 = 0.1735. With depth 0.13, u 0 gives 0.0746, so the wide grin sits lower
                // in the middle and higher at its ends.
                return 0.08f + depth * u * u * (u > 0f ? 1.1f : 0.92f) - (depth - 0.085f) * 0.12f;
            }

            float GrinY(float u)
            {
                return GrinAt(u, 0.235f, 0.085f);
            }

            // How a grin piece lies on the face at u along a grin of this shape.
            V3 Lie(float u, float width, float depth)
            {
                // Turns a grin piece to follow the curve and face. Pitch comes from height about
                // 0.17 and yaw from x. Roll is the angle of the grin's slope, found by a central
                // difference over u ± 0.01 divided by the matching x span; 57.3 converts radians
                // to degrees.
                float x = u * width / 2f;
                float y = GrinAt(u, width, depth);
                float slope = (GrinAt(u + 0.01f, width, depth) - GrinAt(u - 0.01f, width, depth)) / (0.02f * width / 2f);
                return new V3(-(y - 0.17f) * 100f, x * 280f, (float)Math.Atan(slope) * 57.3f);
            }

            float VoidAt(float x, float back, float front, float half)
            {
                // Elliptic profile across the opening: x 0 gives front, x = ±half gives back, plus
                // 0.0015. The zip passes openZ as back and backZ as front. Deep layers with a
                // smaller reach therefore sit nearer the back wall.
                return back + (front - back) * Sqrt(Math.Max(0f, 1f - x / half * (x / half))) + 0.0015f;
            }

            var parts = new List<Part>();
            // Must be set before any ClothPatch or BloodSpot, since OnSurface reads this list.
            surfaceParts = parts;
            // Jitter and direct rng draws share one sequence. Adding or removing any draw shifts
            // every later value and changes the body; gore and wear use their own streams for the
            // same reason.
            var rng = new Random(11);
            var gore = new Random(37);
            // Created only at the wear stage. RotJitter before that point would hit a null Random.
            Random rot = null;

            // Joint returns the new part's list index. Parent fields refer to these indices, and
            // every parent is added before its children.
            int hips = Joint("Hips", -1, new V3(0f, 1.49f, 0f), default);
            Sphere(hips, "Seat", new V3(0f, 0.01f, -0.02f), new V3(0.3f, 0.2f, 0.22f), Fabric, default, true);

            foreach (int side in new[] { 0, 1 })
            {
                // Side 0 is left, with sign −1; side 1 is right.
                float sign = side == 0 ? -1f : 1f;
                string slot = side == 0 ? "L" : "R";
                int hip = Joint("Hip" + slot, hips, new V3(sign * 0.11f, 0f, 0f), default);
                Limb(hip, "Thigh", 0.7f, 0.058f, 0.04f, 6, Fabric, 0.06f);
                int knee = Joint("Knee" + slot, hip, new V3(0f, -0.7f, 0f), new V3(4f, 0f, 0f));
                Sphere(knee, "Knee", new V3(0f, 0f, 0.01f), new V3(0.08f + Jitter(0.008f), 0.11f, 0.08f), Fabric, default, true);
                Limb(knee, "Shin", 0.74f, 0.044f, 0.03f, 6, Fabric, 0.06f);
                Sphere(knee, "Lump", new V3(sign * 0.02f, -0.33f, -0.03f), new V3(0.07f, 0.09f, 0.06f), Fabric, default, false);
                int ankle = Joint("Ankle" + slot, knee, new V3(0f, -0.74f, 0f), new V3(-4f, 0f, 0f));
                // Points towards the body's midline, so toes and arches mirror between the feet.
                float inward = -sign;
                Sphere(ankle, "Cuff", new V3(0f, 0.012f, 0f), new V3(0.088f, 0.05f, 0.09f), Fabric, new V3(Jitter(6f), Jitter(20f), Jitter(6f)), true);
                Sphere(ankle, "Heel", new V3(0f, -0.018f, -0.025f), new V3(0.08f, 0.075f, 0.095f), Fabric, default, true);
                Sphere(ankle, "Arch", new V3(inward * 0.003f, -0.016f, 0.06f), new V3(0.086f, 0.07f, 0.15f), Fabric, new V3(-3f, 0f, 0f), true);
                Sphere(ankle, "Ball", new V3(inward * 0.006f, -0.02f, 0.14f), new V3(0.108f, 0.062f, 0.105f), Fabric, new V3(0f, inward * 6f, 0f), true);
                for (int toe = 0; toe < 4; toe++)
                {
                    // Toe 0 sits 0.034 inward and each next toe 0.023 further out. Z pulls back
                    // quadratically: toe 2 gets 0.205 − 0.024 − 0.012 = 0.169.
                    float toeX = inward * (0.034f - toe * 0.023f);
                    float toeZ = 0.205f - toe * 0.012f - toe * toe * 0.003f;
                    // Toe 0 is the largest at 0.036; the rest shrink by 0.002 each from 0.029. All
                    // are scaled by up to ±8 %.
                    float toeSize = (toe == 0 ? 0.036f : 0.029f - toe * 0.002f) * (1f + Jitter(0.08f));
                    V3 toePos = new V3(toeX, -0.031f + Jitter(0.003f), toeZ);
                    V3 toeTurn = new V3(Jitter(6f), -inward * (toe * 5f - 3f) + Jitter(4f), Jitter(8f));
                    Sphere(ankle, "Toe", toePos, new V3(toeSize, toeSize * 0.95f, toeSize * 1.45f), Fabric, toeTurn, true);
                    // The needle point is offset along z by 0.75 of the toe size, with the toe's
                    // own turn, so it pokes out the tip.
                    Sphere(ankle, "ToePoint", toePos + new V3(0f, -0.004f, toeSize * 0.75f), new V3(0.005f, 0.005f, 0.022f), Needle, toeTurn, false);
                }
                StitchLine(ankle, new V3(0f, 0f, -0.07f), new V3(0f, -0.045f, -0.072f), 3);
            }

            // Each spine joint adds its own pitch, so the back curls forward along the chain.
            int spine = Joint("Spine", hips, new V3(0f, 0.04f, 0f), new V3(14f, 0f, 1.5f));
            int spine1 = Joint("Spine1", spine, new V3(0f, 0.3f, 0f), new V3(13f, 0f, -2f));
            int spine2 = Joint("Spine2", spine1, new V3(0f, 0.3f, 0f), new V3(12f, 0f, 1f));
            int spine3 = Joint("Spine3", spine2, new V3(0f, 0.28f, 0f), new V3(11f, 0f, 0f));

            // Torso: three blobs per spine joint, blending towards the next joint's size.
            var torso = new (int joint, float width, float depth)[]
            {
                (spine, 0.25f, 0.2f),
                (spine1, 0.27f, 0.21f),
                (spine2, 0.33f, 0.23f),
                (spine3, 0.4f, 0.24f),
            };
            // Each segment blends from its own size towards the next segment's size. The last
            // segment clamps to itself. Spine1 at along 0.33 gets width 0.27 + 0.06 × 0.33 ≈ 0.290
            // before jitter.
            for (int s = 0; s < torso.Length; s++)
            {
                var (segment, width, depth) = torso[s];
                var (_, nextWidth, nextDepth) = torso[Math.Min(s + 1, torso.Length - 1)];
                foreach (float along in new[] { 0f, 0.33f, 0.66f })
                {
                    Sphere(segment, "Body", new V3(Jitter(0.012f), 0.02f + along * 0.28f, Jitter(0.008f)),
                        new V3((width + (nextWidth - width) * along) * (1f + Jitter(0.025f)), 0.46f,
                            (depth + (nextDepth - depth) * along) * (1f + Jitter(0.03f))),
                        Fabric, new V3(Jitter(2f), Jitter(10f), Jitter(2f)), true);
                }
            }
            Sphere(spine3, "Lump", new V3(-0.09f, 0.08f, -0.08f), new V3(0.17f, 0.16f, 0.12f), Fabric, default, true);
            foreach (float sideSign in new[] { -1f, 1f })
            {
                Sphere(spine3, "Shoulder", new V3(sideSign * 0.19f, 0.2f, 0f), new V3(0.15f + Jitter(0.02f), 0.13f, 0.15f), Fabric, default, true);
            }
            StitchLine(spine, new V3(0f, 0.02f, -0.094f), new V3(0f, 0.28f, -0.098f), 6);
            StitchLine(spine1, new V3(0f, 0f, -0.098f), new V3(0f, 0.28f, -0.104f), 6);
            StitchLine(spine2, new V3(0f, 0f, -0.104f), new V3(0f, 0.26f, -0.11f), 6);
            StitchLine(spine3, new V3(0f, 0f, -0.11f), new V3(0f, 0.22f, -0.108f), 5);
            StitchLine(spine2, new V3(0.165f, 0f, 0f), new V3(0.17f, 0.26f, 0f), 6);
            Sphere(spine2, "Patch", new V3(-0.07f, 0.14f, -0.1f), new V3(0.12f, 0.1f, 0.03f), PatchBrown, new V3(0f, 20f, 14f), false);
            StitchLine(spine2, new V3(-0.125f, 0.12f, -0.108f), new V3(-0.02f, 0.18f, -0.112f), 5);

            // The chest zip: rows of void, maw, deep layers, lips, tape and teeth
            // up the front, opening wider towards the middle of its run.
            var zip = new (int joint, float width0, float depth0, float width1, float depth1, float length)[]
            {
                (spine1, 0.27f, 0.21f, 0.33f, 0.23f, 0.3f),
                (spine2, 0.33f, 0.23f, 0.4f, 0.24f, 0.3f),
                (spine3, 0.4f, 0.24f, 0.4f, 0.24f, 0.25f),
            };
            // Height already covered by earlier segments, so runT measures position along all 0.85
            // of zip length.
            float zipRun = 0f;
            for (int s = 0; s < zip.Length; s++)
            {
                var (segment, width0, depth0, width1, depth1, length) = zip[s];
                // Rows are about 0.028 tall. A 0.3 segment gives round(10.7) = 11 rows of 0.0273,
                // and the 0.25 segment gives 9 rows of 0.0278.
                int rows = (int)Math.Round(length / 0.028f);
                float rowHeight = length / rows;
                for (int row = 0; row < rows; row++)
                {
                    float rowY = (row + 0.5f) * rowHeight;
                    float blend = Math.Min(1f, Math.Max(0f, (rowY - 0.02f) / 0.28f));
                    float rowWidth = width0 + (width1 - width0) * blend;
                    float rowDepth = depth0 + (depth1 - depth0) * blend;

                    // Half-ellipse depth of the torso front at a sideways offset: rowDepth/2 at
                    // the middle, 0 at ±rowWidth/2.
                    float Surface(float across)
                    {
                        return rowDepth * 0.5f * Sqrt(Math.Max(0f, 1f - 2f * across / rowWidth * (2f * across / rowWidth)));
                    }

                    // runT runs 0 to 1 from the bottom of the zip to the top. The lag falls from
                    // 0.3 to 0, so upper rows start opening first.
                    float runT = (zipRun + rowY) / 0.85f;
                    float lag = 0.3f * (1f - runT);
                    // The gap half-width follows sin(π·runT)^0.7, so it peaks mid-run. At runT 0.5
                    // it is 0.115 and openness is (0.115 − 0.007)/0.115 ≈ 0.939; near the ends it
                    // floors at 0.007 and openness 0. Openness never reaches 1.
                    float halfOpen = Math.Max(0.007f, 0.115f * (float)Math.Pow(Sin(Pi * runT), 0.7));
                    float openness = (halfOpen - 0.007f) / 0.115f;
                    // Closed, the void hides 0.03 behind the surface. Opened, it moves just inside
                    // the surface at the gap's edge, and backZ marks a wall a little beyond the
                    // surface at the middle.
                    float closedZ = Surface(0f) - 0.03f;
                    float openZ = Surface(halfOpen) - 0.012f;
                    float backZ = Surface(0f) + 0.009f;
                    // The void grows up to 2.6 row heights tall once openness reaches 0.25, so
                    // neighbouring rows overlap into one hollow.
                    float voidHeight = rowHeight * (1.1f + 1.5f * Math.Min(1f, openness * 4f));
                    // Starts nearly flat and grows on the chest channel. It ends slightly wider
                    // than the gap (2.16 against 2 × halfOpen), centred at openZ, reaching back to
                    // backZ.
                    parts.Add(new Part
                    {
                        Kind = Kind.Sphere,
                        Name = "Void",
                        Parent = segment,
                        Pos = new V3(0f, rowY, closedZ),
                        Size = new V3(0.001f, rowHeight, 0.03f),
                        Material = Hollow,
                        Opens = true,
                        OpenLag = lag,
                        OpenShift = new V3(0f, 0f, openZ - closedZ),
                        Resizes = true,
                        OpenSize = new V3(2.16f * halfOpen, voidHeight, 2f * (backZ - openZ)),
                    });
                    // The maw widens past the chest gap by up to 0.07, but never past half the row
                    // width minus 0.014. Example: rowWidth 0.36 and halfOpen 0.115 leave 0.18 −
                    // 0.014 − 0.115 = 0.051, so mawHalf is 0.166.
                    float mawExtra = Math.Min(0.07f * (float)Math.Pow(Sin(Pi * runT), 0.7), Math.Max(0f, rowWidth * 0.5f - 0.014f - halfOpen));
                    float mawHalf = halfOpen + mawExtra;
                    float mawZ = Surface(mawHalf) - 0.012f;
                    // Placed where the void ends after a full chest opening. It is nearly
                    // zero-sized until the maw channel grows it to the wider span, 1.2 times the
                    // void height.
                    parts.Add(new Part
                    {
                        Kind = Kind.Sphere,
                        Name = "Maw",
                        Parent = segment,
                        Pos = new V3(0f, rowY, openZ),
                        Size = new V3(0.001f, rowHeight, 0.001f),
                        Material = Hollow,
                        Opens = true,
                        Channel = 2,
                        OpenLag = lag,
                        OpenShift = new V3(0f, 0f, mawZ - openZ),
                        Resizes = true,
                        OpenSize = new V3(2.16f * mawHalf, voidHeight * Size, 2f * (backZ - mawZ) + 0.01f),
                    });

                    // Deep layers are built only on even rows. Their tape boxes are 2.05 rows
                    // tall, so they still cover the skipped rows.
                    if (row % 2 == 0)
                    {
                        for (int layer = 0; layer < Deeper.Length; layer++)
                        {
                            var (reach, deepMat) = Deeper[layer];
                            // Layers reach full size by openness 1/3, so rows near the zip's ends,
                            // where openness is small, keep them small.
                            float grow = Math.Min(1f, openness * 3f);
                            foreach (int side in new[] { 0, 1 })
                            {
                                float sign = side == 0 ? -1f : 1f;
                                float deepX = halfOpen * reach;
                                float deepMawX = mawHalf * reach;
                                float deepZ = VoidAt(deepX, openZ, backZ, 1.08f * halfOpen);
                                float deepMawZ = VoidAt(deepMawX, mawZ, backZ + 0.005f, 1.08f * mawHalf);
                                V3 anchor = new V3(0f, rowY, closedZ);
                                // A chest-channel joint moves from the closed centre to the
                                // layer's spot in the void. A maw-channel child then adds only the
                                // difference to the wider maw spot, so both openings stack.
                                int deep = Joint("Deep" + (side == 0 ? "L" : "R") + layer.ToString() + "_" + s.ToString() + "_" + row.ToString(), segment, anchor, default);
                                parts[deep].Opens = true;
                                parts[deep].OpenLag = lag;
                                parts[deep].OpenShift = new V3(sign * deepX, 0f, deepZ - closedZ);
                                int deepMaw = Joint("DeepMaw" + (side == 0 ? "L" : "R") + layer.ToString() + "_" + s.ToString() + "_" + row.ToString(), deep, V3.Zero, default);
                                parts[deepMaw].Opens = true;
                                parts[deepMaw].Channel = 2;
                                parts[deepMaw].OpenLag = lag;
                                parts[deepMaw].OpenShift = new V3(sign * (deepMawX - deepX), 0f, deepMawZ - deepZ);
                                // Both boxes start at 0.0002, effectively invisible, and grow only
                                // on the chest channel.
                                parts.Add(new Part
                                {
                                    Kind = Kind.Box,
                                    Name = "DeepTooth",
                                    Parent = deepMaw,
                                    Pos = new V3(-sign * 0.004f * reach, 0f, 0.001f),
                                    Size = new V3(0.0002f, 0.0002f, 0.0002f),
                                    Material = deepMat,
                                    Opens = true,
                                    OpenLag = lag,
                                    Resizes = true,
                                    OpenSize = new V3((0.02f * reach + 0.004f) * grow, rowHeight * 0.8f * grow, 0.004f),
                                });
                                parts.Add(new Part
                                {
                                    Kind = Kind.Box,
                                    Name = "DeepTape",
                                    Parent = deepMaw,
                                    Pos = new V3(sign * 0.008f * reach, 0f, 0f),
                                    Size = new V3(0.0002f, 0.0002f, 0.0002f),
                                    Material = layer + 1 < Deeper.Length ? Deeper[layer + 1].Item2 : Deep3,
                                    Opens = true,
                                    OpenLag = lag,
                                    Resizes = true,
                                    OpenSize = new V3(0.014f * reach * grow, rowHeight * 2.05f * grow, 0.003f),
                                });
                            }
                        }
                    }

                    foreach (int side in new[] { 0, 1 })
                    {
                        float sign = side == 0 ? -1f : 1f;
                        string slot = side == 0 ? "L" : "R";
                        // Each side's edge sits 0.006 in front of the torso surface, at ±0.007
                        // when shut and ±halfOpen when open.
                        V3 shut = new V3(sign * 0.007f, rowY, Surface(0.007f) + 0.006f);
                        V3 open = new V3(sign * halfOpen, rowY, Surface(halfOpen) + 0.006f);
                        // Central difference of the surface over ±0.005, sign-flipped. Turning the
                        // joint by its arctangent lets the edge lie along the curving front.
                        float slope = (Surface(halfOpen - 0.005f) - Surface(halfOpen + 0.005f)) / 0.01f;
                        int zipJoint = Joint("Zip" + slot + s.ToString() + "_" + row.ToString(), segment, shut, default);
                        parts[zipJoint].Opens = true;
                        parts[zipJoint].OpenLag = lag;
                        parts[zipJoint].OpenShift = open - shut;
                        float zipYaw = sign * (float)Math.Atan(slope) * 57.3f;
                        parts[zipJoint].OpenTurn = new V3(0f, zipYaw, 0f);
                        float mawSlope = (Surface(mawHalf - 0.005f) - Surface(mawHalf + 0.005f)) / 0.01f;
                        float mawYaw = sign * (float)Math.Atan(mawSlope) * 57.3f;
                        V3 mawAt = new V3(sign * mawHalf, rowY, Surface(mawHalf) + 0.006f);
                        float dx = mawAt.X - open.X;
                        float dz = mawAt.Z - open.Z;
                        // The maw joint is a child of the turned zip joint. Its shift is the
                        // world-space offset (dx, dz) rotated about Y by −zipYaw, the same formula
                        // as AboutY, to undo that added yaw. Its extra turn brings the total yaw
                        // to mawYaw.
                        float unturn = -zipYaw / 57.3f;
                        int maw = Joint("Maw" + slot + s.ToString() + "_" + row.ToString(), zipJoint, V3.Zero, default);
                        parts[maw].Opens = true;
                        parts[maw].Channel = 2;
                        parts[maw].OpenLag = lag;
                        parts[maw].OpenShift = new V3(dx * Cos(unturn) + dz * Sin(unturn), 0f, -dx * Sin(unturn) + dz * Cos(unturn));
                        parts[maw].OpenTurn = new V3(0f, mawYaw - zipYaw, 0f);
                        // && short-circuits, so the gore stream is drawn from only when bloody.
                        // Wider rows are more likely to be bloodied, and 55 % of bloodied lips are
                        // fresh rather than dry.
                        string lipMat = bloody && GoreChance(0.2 + 0.65 * openness) ? GoreChance(0.55) ? Blood : BloodDry : Fabric;
                        Sphere(maw, "Lip", new V3(sign * 0.017f, 0f, -0.008f), new V3(0.042f, rowHeight * 1.5f, 0.03f), lipMat, default, false);
                        Box(maw, "Tape", new V3(sign * 0.008f, 0f, 0.002f), new V3(0.018f, rowHeight * 1.05f, 0.005f), Stitch, default, false);
                        // Left fangs sit a quarter row up and right fangs a quarter row down, so
                        // the two rows of teeth interleave.
                        float fangY = (side == 0 ? 0.25f : -0.25f) * rowHeight;
                        int fang = Joint("Fang" + slot + s.ToString() + "_" + row.ToString(), maw, new V3(-sign * 0.002f, fangY, 0.006f), default);
                        parts[fang].Opens = true;
                        parts[fang].Channel = 2;
                        parts[fang].OpenLag = lag;
                        parts[fang].OpenShift = new V3(0f, 0f, 0.01f);
                        // Pitch cycles −5, 0, +5 degrees with the row. The yaw swings the fang to
                        // 72 degrees from the maw's own facing.
                        parts[fang].OpenTurn = new V3(sign * (row % 3 - 1) * 5f, sign * 72f - mawYaw, 0f);
                        parts.Add(new Part
                        {
                            Kind = Kind.Box,
                            Name = "Tooth",
                            Parent = fang,
                            Pos = V3.Zero,
                            Size = new V3(0.02f, rowHeight * 0.45f, 0.008f),
                            Material = bloody && GoreChance(0.35) ? BloodDry : Brass,
                            Opens = true,
                            OpenLag = lag,
                            OpenShift = new V3(-sign * 0.013f * openness, 0f, 0f),
                            OpenTurn = new V3(0f, 0f, Jitter(10f) * openness),
                            Resizes = true,
                            OpenSize = new V3(0.02f + 0.022f * openness, rowHeight * 0.42f, 0.011f),
                        });
                        float razorOut = 0.012f + 0.024f * openness;
                        parts.Add(new Part
                        {
                            Kind = Kind.Box,
                            Name = "Razor",
                            Parent = fang,
                            Pos = new V3(-sign * 0.002f, 0f, 0f),
                            Size = new V3(0.0002f, 0.0002f, 0.0002f),
                            Turn = new V3(0f, 0f, 45f),
                            Material = Razor,
                            Opens = true,
                            OpenLag = lag,
                            OpenShift = new V3(-sign * (razorOut - 0.004f), 0f, 0f),
                            Resizes = true,
                            OpenSize = new V3(0.015f + 0.007f * openness, 0.015f + 0.007f * openness, 0.0035f),
                        });
                        // Shafts grow from 0.06 to 0.36 with openness; rows 2 and 3 of every four
                        // are 30 % shorter.
                        float shaft = (0.06f + 0.3f * openness) * (row % 4 < 2 ? 1f : 0.7f);
                        // Only one side per row gets a shaft and tip, alternating: even rows use
                        // the right side, odd rows the left.
                        if ((row + side) % 2 != 0)
                        {
                            parts.Add(new Part
                            {
                                Kind = Kind.Box,
                                Name = "FangShaft",
                                Parent = fang,
                                Pos = new V3(-sign * 0.01f, 0f, 0f),
                                Size = new V3(0.0002f, 0.0002f, 0.0002f),
                                Material = Brass,
                                Opens = true,
                                Channel = 2,
                                OpenLag = lag,
                                OpenShift = new V3(-sign * (shaft / 2f + 0.004f), 0f, 0f),
                                Resizes = true,
                                OpenSize = new V3(shaft, rowHeight * 0.34f, 0.009f),
                            });
                            parts.Add(new Part
                            {
                                Kind = Kind.Box,
                                Name = "FangTip",
                                Parent = fang,
                                Pos = new V3(-sign * 0.01f, 0f, 0f),
                                Size = new V3(0.0002f, 0.0002f, 0.0002f),
                                Turn = new V3(0f, 0f, 45f),
                                Material = Razor,
                                Opens = true,
                                Channel = 2,
                                OpenLag = lag,
                                OpenShift = new V3(-sign * (shaft + 0.008f), 0f, 0f),
                                Resizes = true,
                                OpenSize = new V3(0.02f + 0.008f * openness, 0.02f + 0.008f * openness, 0.004f),
                            });
                        }
                    }
                }
                // Carries the run forward so the next segment's runT continues upward.
                zipRun += length;
            }

            Box(spine1, "Slider", new V3(0f, 0.012f, 0.117f), new V3(0.045f, 0.035f, 0.016f), Brass, default, false);
            int chestPull = Joint("ChestPull", spine1, new V3(0f, 0f, 0.127f), new V3(-8f, 0f, 3f));
            Box(chestPull, "Pull", new V3(0f, -0.045f, 0f), new V3(0.022f, 0.08f, 0.005f), Brass, default, false);
            Cylinder(chestPull, "PullEye", new V3(0f, -0.085f, 0f), new V3(0.026f, 0.003f, 0.026f), Brass, new V3(90f, 0f, 0f), false);

            // Eleven rags evenly spaced on an ellipse around the hips, each tilted outward by its
            // angle. Lengths of 0.16–0.42 come straight from rng.
            for (int r = 0; r < 11; r++)
            {
                float angle = r / 11f * Pi * 2f;
                float ragLength = 0.16f + (float)rng.NextDouble() * 0.26f;
                int rag = Joint("Rag" + r.ToString(), hips, new V3(Sin(angle) * 0.13f, 0.02f, Cos(angle) * 0.09f), new V3(Cos(angle) * 12f + 6f, Jitter(10f), -Sin(angle) * 12f));
                Sphere(rag, "Rag", new V3(0f, -ragLength / 2f, 0f), new V3(0.07f, ragLength, 0.02f), Fabric, new V3(0f, angle * 57.3f, 0f), false);
                // A thread hangs below every third rag: r 0, 3, 6 and 9.
                if (r % 3 == 0)
                {
                    Cylinder(rag, "Thread", new V3(0f, -ragLength / 2f - 0.1f, 0f), new V3(0.004f, ragLength / 2f + 0.1f, 0.004f), Stitch, default, false);
                }
            }

            int neck = Joint("Neck", spine3, new V3(0f, 0.26f, 0.02f), new V3(18f, 0f, -4f));
            // A negative length makes Limb stack the blobs upward from the joint instead of down.
            Limb(neck, "Neck", -0.28f, 0.05f, 0.045f, 3, Fabric, 0.12f);
            int head = Joint("Head", neck, new V3(0f, 0.28f, 0f), new V3(-45f, 0f, 6f));
            Sphere(head, "Head", new V3(0f, 0.17f, 0.03f), new V3(0.27f, 0.4f, 0.3f), Fabric, default, true);
            Sphere(head, "Jowl", new V3(0f, 0.06f, 0.02f), new V3(0.26f, 0.18f, 0.26f), Fabric, default, true);
            Sphere(head, "Back", new V3(0.01f, 0.15f, -0.06f), new V3(0.25f, 0.32f, 0.22f), Fabric, default, false);
            Sphere(head, "Flop", new V3(0.06f, 0.36f, -0.02f), new V3(0.13f, 0.12f, 0.13f), Fabric, new V3(0f, 0f, -30f), true);
            Sphere(head, "FlopTip", new V3(0.12f, 0.36f, -0.03f), new V3(0.08f, 0.07f, 0.08f), FabricDark, new V3(0f, 0f, -55f), false);
            StitchLine(head, new V3(0f, 0.34f, -0.1f), new V3(0f, 0.05f, -0.13f), 8);
            foreach (float sideSign in new[] { -1f, 1f })
            {
                Sphere(head, "Cheek", new V3(sideSign * 0.085f, 0.15f, Front(sideSign * 0.085f, 0.15f) - 0.035f), new V3(0.085f, 0.065f, 0.07f), Fabric, default, false);
                // The cheeks are on the grin channel and push out and up slightly as the grin
                // widens.
                parts[parts.Count - 1].Opens = true;
                parts[parts.Count - 1].Channel = 1;
                parts[parts.Count - 1].OpenShift = new V3(sideSign * 0.006f, 0.02f, -0.006f);
            }

            foreach (var (eyeX, eyeY, eyeRoll, scale, slot) in new[] { (-0.055f, 0.245f, 10f, 1f, "L"), (0.058f, 0.232f, -22f, 1.12f, "R") })
            {
                // Each eye sits 0.004 off the face curve. Its pitch and yaw grow with the offset
                // from the face centre, roughly following the bulge; the right eye is 12 % larger
                // and rolled the other way.
                int eye = Joint("Eye" + slot, head, new V3(eyeX, eyeY, Front(eyeX, eyeY) + 0.004f), new V3(-(eyeY - 0.17f) * 110f, eyeX * 150f, eyeRoll));
                // The 90 degree pitch stands each cylinder's axis along z, out of the face.
                V3 flat = new V3(90f, 0f, 0f);
                Cylinder(eye, "Button", V3.Zero, new V3(0.064f * scale, 0.006f, 0.064f * scale), Button, flat, false);
                Cylinder(eye, "Rim", new V3(0f, 0f, 0.002f), new V3(0.068f * scale, 0.005f, 0.068f * scale), Button, flat, false);
                Cylinder(eye, "Dish", new V3(0f, 0f, 0.0065f), new V3(0.046f * scale, 0.001f, 0.046f * scale), ButtonDark, flat, false);
                foreach (var (holeX, holeY) in new[] { (-0.008f, -0.008f), (0.008f, -0.008f), (-0.008f, 0.008f), (0.008f, 0.008f) })
                {
                    Cylinder(eye, "Hole", new V3(holeX * scale, holeY * scale, 0.007f), new V3(0.007f, 0.001f, 0.007f), Hollow, flat, false);
                }
                foreach (float threadAngle in new[] { 45f, -45f })
                {
                    Box(eye, "Thread", new V3(0f, 0f, 0.0085f), new V3(0.026f * scale, 0.003f, 0.002f), Stitch, new V3(0f, 0f, threadAngle), false);
                }
            }

            // The taped grin: each piece lies on the closed grin and opens onto the wide one.
            for (int t = 0; t < 27; t++)
            {
                // u runs −1 to 1 in 26 steps across the grin. At u 0, x is 0, y = GrinY(0) = 0.08,
                // and z = Front(0, 0.08) = 0.03 + 0.15 × √0.7975 ≈ 0.164.
                float u = -1f + 2f * t / 26f;
                float x = u * 0.235f / 2f;
                float y = GrinY(u);
                float z = Front(x, y);
                float wideX = u * 0.262f / 2f;
                float wideY = GrinAt(u, 0.262f, 0.13f);
                float wideZ = Front(wideX, wideY);
                V3 turn = Lie(u, 0.235f, 0.085f);
                V3 wideTurn = Lie(u, 0.262f, 0.13f);
                float tapeWidth = 0.013076924f;
                // Teeth alternate above and below the tape line.
                float toothOffset = t % 2 == 0 ? 0.0038f : -0.0038f;
                // Up to 0.006 at the centre, falling to 0 at |u| 0.6. It spreads the wide-grin
                // teeth apart by up to 1 + 0.96 times their offset.
                float gapeGrow = Math.Abs(u) < 0.6f ? (0.6f - Math.Abs(u)) * 0.01f : 0f;
                Box(head, "Tape", new V3(x, y, z - 0.002f), new V3(tapeWidth, 0.024f, 0.004f), Stitch, turn, false);
                // Must follow the Box it applies to, since OpensWithGrin edits the last part
                // added.
                OpensWithGrin(new V3(x, y, z - 0.002f), new V3(wideX, wideY, wideZ - 0.002f), turn, wideTurn);
                Box(head, "Tooth", new V3(x, y + toothOffset, z + 0.002f), new V3(0.0055f, 0.009f, 0.005f), bloody && (t % 5 == 1 || t % 7 == 3 || t % 4 == 2) ? BloodDry : Brass, turn, false);
                OpensWithGrin(new V3(x, y + toothOffset, z + 0.002f), new V3(wideX, wideY + toothOffset * (1f + gapeGrow * 160f), wideZ + 0.002f), turn, wideTurn);
                if (Math.Abs(u) < 0.6f)
                {
                    // The hollow behind the teeth is tallest at the centre, 0.006 + 0.45 × 0.012 =
                    // 0.0114. It is a thin 0.001 strip for 0.45 ≤ |u| < 0.6 and absent beyond.
                    float gapeHeight = Math.Abs(u) < 0.45f ? 0.006f + (0.45f - Math.Abs(u)) * 0.012f : 0.001f;
                    Box(head, "Gape", new V3(x, y, z + 0.0005f), new V3(0.011038462f, gapeHeight, 0.003f), Hollow, turn, false);
                    OpensWithGrin(new V3(x, y, z + 0.0005f), new V3(wideX, wideY, wideZ + 0.0005f), turn, wideTurn);
                    // OpensWithGrin leaves the gape as the last part, so this still refers to the
                    // same box.
                    Part gape = parts[parts.Count - 1];
                    gape.Resizes = true;
                    gape.OpenSize = new V3(tapeWidth, gapeHeight + gapeGrow * 1.6f, 0.003f);
                }
            }

            float sliderX = 0.1255f;
            // u 1.08 places the slider just past the grin's right end.
            float sliderY = GrinY(1.08f);
            float sliderZ = Front(sliderX, sliderY);
            float wideSliderX = 0.139f;
            float wideSliderY = GrinAt(1.08f, 0.262f, 0.13f);
            float wideSliderZ = Front(wideSliderX, wideSliderY);
            Box(head, "Slider", new V3(sliderX, sliderY, sliderZ + 0.004f), new V3(0.018f, 0.014f, 0.01f), Brass, new V3(0f, sliderX * 280f, 35f), false);
            OpensWithGrin(new V3(sliderX, sliderY, sliderZ + 0.004f), new V3(wideSliderX, wideSliderY, wideSliderZ + 0.004f), new V3(0f, sliderX * 280f, 35f), new V3(0f, wideSliderX * 280f, 48f));
            // The pull's pieces hang from this joint, so moving the joint with the grin carries
            // them without any turn change.
            int zipPull = Joint("ZipPull", head, new V3(sliderX, sliderY - 0.006f, sliderZ + 0.01f), default);
            OpensWithGrin(new V3(sliderX, sliderY - 0.006f, sliderZ + 0.01f), new V3(wideSliderX, wideSliderY - 0.006f, wideSliderZ + 0.01f), V3.Zero, V3.Zero);
            Box(zipPull, "Pull", new V3(0f, -0.022f, 0f), new V3(0.011f, 0.038f, 0.003f), Brass, default, false);
            Cylinder(zipPull, "PullEye", new V3(0f, -0.04f, 0f), new V3(0.014f, 0.002f, 0.014f), Brass, default, false);

            foreach (int side in new[] { 0, 1 })
            {
                float sign = side == 0 ? -1f : 1f;
                string slot = side == 0 ? "L" : "R";
                // Left and right shoulders get different angles, so the arms hang unevenly.
                int shoulder = Joint("Shoulder" + slot, spine3, new V3(sign * 0.22f, 0.16f, 0f), new V3(side == 0 ? -46f : -53f, 0f, sign * (side == 0 ? 6f : 3f)));
                Limb(shoulder, "UpperArm", 0.72f, 0.045f, 0.033f, 6, Fabric, 0.06f);
                int elbow = Joint("Elbow" + slot, shoulder, new V3(0f, -0.72f, 0f), new V3(side == 0 ? -17f : -9f, 0f, 0f));
                Sphere(elbow, "Elbow", V3.Zero, new V3(0.066f, 0.09f, 0.066f), Fabric, default, true);
                Limb(elbow, "Forearm", 0.78f, 0.036f, 0.026f, 6, Fabric, 0.06f);
                int wrist = Joint("Wrist" + slot, elbow, new V3(0f, -0.78f, 0f), default);
                Sphere(wrist, "Hand", new V3(0f, -0.04f, 0.005f), new V3(0.08f, 0.1f, 0.06f), Fabric, new V3(0f, 0f, sign * 8f), true);
                for (int digit = 0; digit < 5; digit++)
                {
                    // Spread runs −1 to 1 over the five digits. Outer digits are shorter, and
                    // digit 0 loses another 12 %: spread −1 gives scale 1 − 0.16 − 0.12 = 0.72,
                    // and digit 2 keeps 1.
                    float spread = (digit - 2f) / 2f;
                    float scale = 1f - Math.Abs(spread) * 0.16f - (digit == 0 ? 0.12f : 0f);
                    // Digit 0 sits back in z and yawed across the palm, unlike the other four.
                    int finger = Joint("Finger" + slot + digit.ToString(), wrist, new V3(spread * 0.026f, -0.075f, digit == 0 ? -0.018f : 0.006f), new V3(-8f + Math.Abs(spread) * 4f, digit == 0 ? -sign * 25f : 0f, spread * 17f * sign));
                    float firstLength = 0.18f * scale;
                    float secondLength = 0.14f * scale;
                    float bladeLength = 0.17f * scale;
                    Sphere(finger, "Binding", new V3(0f, -0.004f, 0f), new V3(0.03f, 0.026f, 0.018f), Stitch, default, false);
                    Cylinder(finger, "Claw", new V3(0f, -firstLength / 2f, 0f), new V3(0.019f, firstLength / 2f, 0.011f), Needle, default, false);
                    int knuckle = Joint("Knuckle" + slot + digit.ToString(), finger, new V3(0f, -firstLength, 0f), new V3(-16f + Jitter(4f), 0f, Jitter(3f)));
                    Sphere(knuckle, "Knuckle", V3.Zero, new V3(0.024f, 0.028f, 0.014f), Needle, default, false);
                    Cylinder(knuckle, "Claw", new V3(0f, -secondLength / 2f, 0f), new V3(0.014f, secondLength / 2f, 0.0085f), Needle, default, false);
                    int tip = Joint("ClawTip" + slot + digit.ToString(), knuckle, new V3(0f, -secondLength, 0f), new V3(-26f + Jitter(4f), 0f, Jitter(3f)));
                    Sphere(tip, "Knuckle", V3.Zero, new V3(0.017f, 0.02f, 0.0105f), Needle, default, false);
                    Box(tip, "Blade", new V3(0f, -bladeLength * 0.4f, 0.002f), new V3(0.005f, bladeLength * 0.8f, 0.016f), Razor, default, false);
                    Box(tip, "Blade", new V3(0f, -bladeLength * 0.8f, 0.0015f), new V3(0.0045f, bladeLength * 0.3f, 0.011f), Razor, default, false);
                    Box(tip, "BladePoint", new V3(0f, -bladeLength * 0.95f, 0.001f), new V3(0.004f, 0.02f, 0.02f), Razor, new V3(45f, 0f, 0f), false);
                    // Digit 0 never gets blood on its blade.
                    if (bloody && digit != 0)
                    {
                        Box(tip, "Blood", new V3(0f, -bladeLength * (0.5f + GoreJitter(0.06f)), 0.002f), new V3(0.0062f, bladeLength * (0.5f + GoreJitter(0.1f)), 0.0172f), GoreChance(0.5) ? Blood : BloodDry, default, false);
                    }
                }
            }

            // Wear: mould, torn holes with stuffing, and sewn-on patches.
            rot = new Random(23);
            // Every patch, tear and blob below draws from rot, so changing them leaves rng-driven
            // body shapes unaffected.
            MoldPatch(spine3, new V3(0.05f, 0.12f, -0.112f), 0.05f, 10, 0.03f);
            MoldPatch(spine2, new V3(0.1f, 0.06f, -0.09f), 0.035f, 6, 0.03f);
            MoldPatch(spine1, new V3(0.142f, 0.16f, 0f), 0.03f, 6, 0.03f);
            MoldPatch(spine3, new V3(-0.2f, 0.265f, 0.01f), 0.03f, 5, 0.026f);
            MoldPatch(head, new V3(-0.06f, 0.25f, -0.1f), 0.04f, 7, 0.03f);
            MoldPatch(head, new V3(-0.1f, 0.105f, Front(-0.1f, 0.105f) - 0.01f), 0.012f, 4, 0.02f);
            // FindJoint looks joints up by name after they exist. A name with no match yields −1,
            // which would parent the parts at the root.
            MoldPatch(FindJoint("HipR"), new V3(0.01f, -0.36f, 0.044f), 0.025f, 5, 0.026f);
            MoldPatch(FindJoint("ElbowL"), new V3(0f, -0.36f, 0.026f), 0.02f, 4, 0.022f);
            MoldPatch(FindJoint("AnkleL"), new V3(-0.02f, 0.02f, 0.04f), 0.015f, 4, 0.022f);
            MoldPatch(FindJoint("ShoulderR"), new V3(0.01f, -0.2f, -0.036f), 0.02f, 4, 0.022f);
            Tear(FindJoint("HipL"), new V3(0.005f, -0.24f, 0.046f), 0.05f);
            Tear(spine1, new V3(-0.05f, 0.17f, -0.1f), 0.06f);
            Tear(head, new V3(0.123f, 0.24f, 0.03f), 0.05f);
            Tear(FindJoint("KneeR"), new V3(-0.01f, -0.2f, -0.034f), 0.04f);
            // Laid on the surface by ray cast. If the cast misses every fabric sphere on that
            // joint, the patch and its stitches are silently left out.
            ClothPatch(spine3, PatchGrey, -52f, 0f, 0.15f, 7f, 0.119f, 0.105f);
            ClothPatch(spine1, PatchRed, -78f, 0f, 0.09f, -10f, 0.091f, 0.105f);
            ClothPatch(spine3, PatchKhaki, 200f, 0f, 0.08f, -6f, 0.14f, 0.119f);
            ClothPatch(spine1, PatchKhaki, 130f, 0f, 0.12f, 12f, 0.098f, 0.084f);
            ClothPatch(spine2, PatchRed, 80f, 0f, 0.15f, -4f, 0.084f, 0.126f);
            ClothPatch(head, PatchKhaki, -70f, 25f, 0.27f, 10f, 0.098f, 0.084f);
            ClothPatch(FindJoint("HipL"), PatchRed, -90f, 0f, -0.45f, 4f, 0.054f, 0.108f);
            ClothPatch(FindJoint("ElbowR"), PatchGrey, 0f, 0f, -0.3f, -8f, 0.048f, 0.09f);
            ClothPatch(FindJoint("KneeR"), PatchBrown, 180f, 0f, -0.46f, 6f, 0.046f, 0.096f);
            ClothPatch(FindJoint("ShoulderL"), PatchBrown, -90f, 0f, -0.15f, -5f, 0.05f, 0.084f);

            // Blood placement uses only the gore stream, so toggling it leaves shapes and wear
            // unchanged.
            if (bloody)
            {
                BloodSplash(head, 0f, -8f, 0.045f, 0.07f, 7, 0.14f, Blood);
                BloodSplash(head, -30f, 0f, 0.06f, 0.045f, 5, 0.14f, Blood);
                BloodSplash(head, 28f, -4f, 0.055f, 0.04f, 4, 0.14f, BloodDry);
                BloodSplash(head, -42f, 0f, 0.115f, 0.035f, 4, 0.14f, Blood);
                BloodSplash(head, 44f, 0f, 0.125f, 0.03f, 3, 0.14f, Blood);
                BloodSplash(head, -14f, 0f, 0.2f, 0.018f, 5, 0.14f, Blood);
                BloodSplash(head, 16f, 0f, 0.19f, 0.014f, 4, 0.14f, BloodDry);
                // Drips start at head height 0.06 below the splashes and run downward.
                foreach (var (dripYaw, dripLength) in new[] { (-22f, 0.05f), (-6f, 0.065f), (9f, 0.045f), (24f, 0.055f), (-38f, 0.04f) })
                {
                    BloodDrip(head, dripYaw, 0.06f, dripLength, Blood);
                }
                BloodSplash(spine3, 6f, 0f, 0.21f, 0.06f, 6, 0.17f, Blood);
                BloodSplash(spine3, -24f, 0f, 0.12f, 0.075f, 8, 0.18f, Blood);
                BloodSplash(spine3, 28f, 0f, 0.15f, 0.06f, 6, 0.18f, BloodDry);
                BloodSplash(spine2, 20f, 0f, 0.18f, 0.08f, 8, 0.16f, Blood);
                BloodSplash(spine2, -30f, 0f, 0.08f, 0.055f, 5, 0.16f, BloodDry);
                BloodSplash(spine1, -18f, 0f, 0.2f, 0.06f, 6, 0.14f, Blood);
                BloodSplash(spine1, 26f, 0f, 0.1f, 0.045f, 4, 0.14f, BloodDry);
                foreach (var (dripJoint, dripYaw, dripY, dripLength) in new[] { (spine3, -20f, 0.1f, 0.09f), (spine3, 12f, 0.19f, 0.12f), (spine2, 24f, 0.16f, 0.12f), (spine2, -14f, 0.2f, 0.1f), (spine1, -22f, 0.18f, 0.11f) })
                {
                    BloodDrip(dripJoint, dripYaw, dripY, dripLength, Blood);
                }
                foreach (string slot in new[] { "L", "R" })
                {
                    BloodSplash(FindJoint("Wrist" + slot), 0f, 0f, -0.045f, 0.045f, 4, 0.04f, Blood);
                    BloodSplash(FindJoint("Wrist" + slot), 180f, 0f, -0.04f, 0.035f, 3, 0.04f, BloodDry);
                    BloodSplash(FindJoint("Elbow" + slot), 10f, 0f, -0.62f, 0.04f, 4, 0.03f, Blood);
                    BloodSplash(FindJoint("Elbow" + slot), -20f, 0f, -0.35f, 0.03f, 3, 0.03f, BloodDry);
                    BloodDrip(FindJoint("Elbow" + slot), 0f, -0.5f, 0.07f, BloodDry);
                }
            }

            // Values within 0.001 of 1 skip scaling altogether.
            if (Math.Abs(thick - 1f) > 0.001f)
            {
                Thicken(parts, thick);
            }
            return parts;

            float Jitter(float amount)
            {
                // Uniform in [−amount, amount).
                return ((float)rng.NextDouble() * 2f - 1f) * amount;
            }

            float GoreJitter(float amount)
            {
                return ((float)gore.NextDouble() * 2f - 1f) * amount;
            }

            bool GoreChance(double p)
            {
                return gore.NextDouble() < p;
            }

            float RotJitter(float amount)
            {
                return ((float)rot.NextDouble() * 2f - 1f) * amount;
            }

            // Joints carry no size or material; only their position, turn and parent matter.
            int Joint(string name, int parent, V3 at, V3 turn = default)
            {
                parts.Add(new Part { Kind = Kind.Joint, Name = name, Parent = parent, Pos = at, Turn = turn });
                return parts.Count - 1;
            }

            void Add(Kind kind, int parent, string name, V3 at, V3 size, string mat, V3 turn = default, bool shadow = false)
            {
                parts.Add(new Part { Kind = kind, Name = name, Parent = parent, Pos = at, Size = size, Turn = turn, Material = mat, Shadow = shadow });
            }

            void Box(int parent, string name, V3 at, V3 size, string mat, V3 turn = default, bool shadow = false)
            {
                Add(Kind.Box, parent, name, at, size, mat, turn, shadow);
            }

            void Sphere(int parent, string name, V3 at, V3 size, string mat, V3 turn = default, bool shadow = false)
            {
                Add(Kind.Sphere, parent, name, at, size, mat, turn, shadow);
            }

            void Cylinder(int parent, string name, V3 at, V3 size, string mat, V3 turn = default, bool shadow = false)
            {
                Add(Kind.Cylinder, parent, name, at, size, mat, turn, shadow);
            }

            // A limb as a row of lumpy, overlapping blobs hanging from the joint.
            void Limb(int joint, string name, float length, float r0, float r1, int blobs, string mat, float lumpy = 0.06f)
            {
                // Blobs are 2.7 times the even share of the length, so they overlap. Inset keeps
                // the first and last blob ends about 0.02 past the limb's ends. Thigh example:
                // length 0.7 and 6 blobs give blobLength 0.315 and inset 0.1375, with centres from
                // 0.1375 to 0.5625 in steps of 0.085.
                for (int blob = 0; blob < blobs; blob++)
                {
                    float along = (blob + 0.5f) / blobs;
                    // Radius tapers from r0 to r1 by each blob's centre fraction, independent of
                    // the inset spacing.
                    float radius = r0 + (r1 - r0) * along;
                    float radiusX = radius * (1f + Jitter(lumpy));
                    float radiusZ = radius * (1f + Jitter(lumpy));
                    float blobLength = Math.Abs(length) / blobs * 2.7f;
                    float span = Math.Abs(length);
                    float inset = Math.Min(blobLength / 2f - 0.02f, span / 2f);
                    // A single blob sits at mid-span, avoiding a division by zero.
                    float down = inset + (span - 2f * inset) * (blobs == 1 ? 0.5f : blob / (blobs - 1f));
                    V3 at = new V3(Jitter(radius * 0.06f), -Math.Sign(length) * down, Jitter(radius * 0.06f));
                    Sphere(joint, name, at, new V3(radiusX * 2f, blobLength, radiusZ * 2f), mat, new V3(Jitter(6f), Jitter(20f), Jitter(6f)), true);
                }
            }

            void StitchLine(int joint, V3 from, V3 to, int count)
            {
                // Places count + 1 stitches, both ends included; count must be positive.
                for (int i = 0; i <= count; i++)
                {
                    float t = (float)i / count;
                    V3 at = new V3(from.X + (to.X - from.X) * t, from.Y + (to.Y - from.Y) * t, from.Z + (to.Z - from.Z) * t);
                    Sphere(joint, "Stitch", at, new V3(0.009f, 0.018f, 0.009f), Stitch, new V3(Jitter(25f), 0f, Jitter(25f)), false);
                }
            }

            // The part just added moves from the closed grin to the wide one.
            void OpensWithGrin(V3 shut, V3 wide, V3 turnShut, V3 turnWide)
            {
                // Applies to whichever part was added last, so it must be called straight after
                // the Box or Joint it is meant for.
                Part last = parts[parts.Count - 1];
                last.Opens = true;
                last.Channel = 1;
                last.OpenShift = wide - shut;
                last.OpenTurn = turnWide - turnShut;
            }

            int FindJoint(string name)
            {
                // Returns the first joint with that name, or −1 if none.
                return parts.FindIndex(p => p.Kind == Kind.Joint && p.Name == name);
            }

            void MoldPatch(int joint, V3 at, float spread, int count, float size = 0.03f)
            {
                for (int i = 0; i < count; i++)
                {
                    // Each blob is 0.33 to 0.75 of size. Every third is pale, and even-numbered
                    // blobs get a smaller pale cap on top.
                    float blob = size * 0.6f * (0.55f + (float)rot.NextDouble() * 0.7f);
                    V3 pos = at + new V3(RotJitter(spread), RotJitter(spread), RotJitter(spread * 0.4f));
                    Sphere(joint, "Mold", pos, new V3(blob, blob * (0.75f + RotJitter(0.2f)), blob), i % 3 == 2 ? MoldPale : Mold, new V3(RotJitter(30f), RotJitter(90f), RotJitter(30f)), false);
                    if (i % 2 == 0)
                    {
                        Sphere(joint, "Mold", pos + new V3(RotJitter(blob * 0.3f), blob * 0.25f, RotJitter(blob * 0.3f)), V3.All(blob * 0.5f), MoldPale, default, false);
                    }
                }
            }

            void Tear(int joint, V3 at, float size)
            {
                // The hole is drawn with the stitch material, and five stuffing puffs bulge
                // forward from it by about 0.22 of its size.
                Sphere(joint, "Hole", at, new V3(size, size * 0.8f, size * 0.7f), Stitch, new V3(0f, 0f, RotJitter(40f)), false);
                for (int i = 0; i < 5; i++)
                {
                    float puff = size * (0.35f + (float)rot.NextDouble() * 0.3f);
                    Sphere(joint, "Stuffing", at + new V3(RotJitter(size * 0.35f), RotJitter(size * 0.3f), size * 0.22f + RotJitter(size * 0.1f)), new V3(puff, puff * 0.85f, puff), Stuffing, new V3(RotJitter(40f), RotJitter(90f), RotJitter(40f)), false);
                }
            }

            // A patch laid on the body surface, with a running stitch along each edge.
            void ClothPatch(int joint, string mat, float yaw, float pitch, float y, float roll, float w, float h)
            {
                V3? hit = OnSurface(joint, yaw, pitch, y, out V3 normal);
                if (!hit.HasValue)
                {
                    return;
                }
                // These angles make the patch's local +Z follow the normal. Pitch −asin(ny) then
                // yaw atan2(nx, nz), applied to (0, 0, 1), give (nx, ny, nz). The clamp keeps asin
                // defined when rounding pushes ny past ±1.
                float facing = (float)Math.Atan2(normal.X, normal.Z) * 180f / Pi;
                float tilt = -(float)Math.Asin(Math.Max(-1f, Math.Min(1f, normal.Y))) * 180f / Pi;
                // A child joint sits 0.0015 out along the normal, so the patch and seams lie flat
                // in its own frame.
                int patch = Joint("Patch", joint, hit.Value + Times(normal, 0.0015f), new V3(tilt, facing, roll));
                Box(patch, "Patch", V3.Zero, new V3(w, h, 0.008f), mat, default, false);
                float seamZ = 0.0045f;
                float halfW = w / 2f - 0.004f;
                float halfH = h / 2f - 0.004f;
                Seam(new V3(-halfW, -halfH, 0f), new V3(halfW, -halfH, 0f), false);
                Seam(new V3(-halfW, halfH, 0f), new V3(halfW, halfH, 0f), false);
                Seam(new V3(-halfW, -halfH, 0f), new V3(-halfW, halfH, 0f), true);
                Seam(new V3(halfW, -halfH, 0f), new V3(halfW, halfH, 0f), true);

                void Seam(V3 from, V3 to, bool acrossX)
                {
                    float seamLength = Sqrt((to.X - from.X) * (to.X - from.X) + (to.Y - from.Y) * (to.Y - from.Y));
                    // At least 3 stitches per edge. An edge of 0.111 (w 0.119 minus insets) gives
                    // floor(7.9) = 7, so 8 stitches.
                    int count = Math.Max(2, (int)(seamLength / 0.014f));
                    for (int i = 0; i <= count; i++)
                    {
                        float t = (float)i / count;
                        V3 at = new V3(from.X + (to.X - from.X) * t + RotJitter(0.0015f), from.Y + (to.Y - from.Y) * t + RotJitter(0.0015f), seamZ);
                        // Each stitch box is long across its edge: horizontal edges get tall
                        // stitches and vertical edges get wide ones.
                        Box(patch, "Stitch", at, acrossX ? new V3(0.011f, 0.0025f, 0.002f) : new V3(0.0025f, 0.011f, 0.002f), Stitch, new V3(0f, 0f, RotJitter(14f)), false);
                    }
                }
            }

            void BloodSpot(int joint, float yaw, float pitch, float y, V3 size, string mat, float roll)
            {
                V3? hit = OnSurface(joint, yaw, pitch, y, out V3 normal);
                if (!hit.HasValue)
                {
                    return;
                }
                float facing = (float)Math.Atan2(normal.X, normal.Z) * 180f / Pi;
                float tilt = -(float)Math.Asin(Math.Max(-1f, Math.Min(1f, normal.Y))) * 180f / Pi;
                // Placed directly on the joint, 0.0006 off the surface, with the spot's thin z
                // axis along the normal.
                Sphere(joint, "Blood", hit.Value + Times(normal, 0.0006f), size, mat, new V3(tilt, facing, roll), false);
            }

            void BloodSplash(int joint, float yaw, float pitch, float y, float size, int drops, float radius, string mat)
            {
                // The main spot is up to 35 % flatter and randomly rolled. The drops follow with
                // their own random sizes.
                BloodSpot(joint, yaw, pitch, y, new V3(size, size * (0.65f + (float)gore.NextDouble() * 0.35f), 0.003f), mat, GoreJitter(90f));
                for (int i = 0; i < drops; i++)
                {
                    float drop = size * (0.12f + (float)gore.NextDouble() * 0.28f);
                    // Treats radius as the body's radius there, turning a sideways arc length into
                    // degrees of yaw. Size 0.07 on radius 0.14 allows up to 0.119/0.14 ≈ 0.85 rad,
                    // about 49 degrees. Vertical spread uses the class constant Size, 1.2.
                    BloodSpot(joint, yaw + GoreJitter(size * 1.7f) / radius * 57.3f, pitch, y + GoreJitter(size * Size), new V3(drop, drop * (0.7f + (float)gore.NextDouble() * 0.5f), 0.0025f), mat, GoreJitter(90f));
                }
            }

            void BloodDrip(int joint, float yaw, float y, float length, string mat)
            {
                // One spot per 0.009 of length, at least 2, each narrowing to 65 % down the run.
                // Length 0.05 gives 5 spots from y down to y − 0.036, then a larger bead at y −
                // 0.054.
                int count = Math.Max(2, (int)(length / 0.009f));
                for (int i = 0; i < count; i++)
                {
                    float t = (float)i / count;
                    BloodSpot(joint, yaw + GoreJitter(0.8f), 0f, y - i * 0.009f, new V3(0.012f * (1f - t * 0.35f), 0.015f, 0.0025f), mat, 0f);
                }
                BloodSpot(joint, yaw, 0f, y - length - 0.004f, new V3(0.016f, 0.019f, 0.0045f), mat, 0f);
            }
        }

        // Widens the body sideways and front-to-back, leaving height alone.
        private static void Thicken(List<Part> parts, float thick)
        {
            // Turns, open turns and heights stay as built. Only X and Z of positions and open
            // shifts scale, so the joint tree spreads outward from each joint's own origin.
            foreach (Part part in parts)
            {
                part.Pos = new V3(part.Pos.X * thick, part.Pos.Y, part.Pos.Z * thick);
                part.OpenShift = new V3(part.OpenShift.X * thick, part.OpenShift.Y, part.OpenShift.Z * thick);
                // Grin tape and teeth on the grin channel widen in X only, keeping their depth.
                if (part.Channel == 1 && (part.Name == "Tape" || part.Name == "Tooth"))
                {
                    part.Size = new V3(part.Size.X * thick, part.Size.Y, part.Size.Z);
                }
                // Only fabric and hollow parts change size. Brass, needle, razor, stitch and other
                // materials keep their built dimensions.
                if (part.Material == Fabric || part.Material == FabricDark || part.Material == Hollow)
                {
                    part.Size = new V3(part.Size.X * thick, part.Size.Y, part.Size.Z * thick);
                    if (part.Resizes)
                    {
                        part.OpenSize = new V3(part.OpenSize.X * thick, part.OpenSize.Y, part.OpenSize.Z * thick);
                    }
                }
            }
        }

        /// <summary>
        /// Pose tables pair a joint name with an Euler turn in degrees. Joints not named keep their
        /// built turn.
        /// </summary>
        public static readonly (string, V3)[] HoldingFace =
        {
            ("Spine", new V3(36f, 0f, 0f)),
            ("Neck", new V3(-24f, 0f, 0f)),
            ("Head", new V3(-15f, 0f, 0f)),
            ("ShoulderL", new V3(-32f, 0f, -6f)),
            ("ElbowL", new V3(-75f, 0f, 0f)),
            ("WristL", new V3(45f, 0f, 30f)),
            ("ShoulderR", new V3(-32f, 0f, 6f)),
            ("ElbowR", new V3(-75f, 0f, 0f)),
            ("WristR", new V3(45f, 0f, -30f)),
        };

        public static readonly (string, V3)[] Unfolded =
        {
            ("Spine", new V3(-10f, 0f, 0f)),
            ("Spine1", new V3(-12f, 0f, 0f)),
            ("Spine2", new V3(-11f, 0f, 0f)),
            ("Spine3", new V3(-9f, 0f, 0f)),
            ("Neck", new V3(12f, 0f, 0f)),
            ("Head", new V3(16f, 0f, 0f)),
            ("ShoulderL", new V3(-32f, 0f, -6f)),
            ("ElbowL", new V3(-75f, 0f, 0f)),
            ("ShoulderR", new V3(-32f, 0f, 6f)),
            ("ElbowR", new V3(-75f, 0f, 0f)),
        };

        /// <summary>
        /// Each leg's turns sum to zero, −64 + 128 − 64, so the feet end up at their standing angle
        /// while the knees bend.
        /// </summary>
        public static readonly (string, V3)[] Ducked =
        {
            ("HipL", new V3(-64f, 0f, 0f)),
            ("KneeL", new V3(128f, 0f, 0f)),
            ("AnkleL", new V3(-64f, 0f, 0f)),
            ("HipR", new V3(-64f, 0f, 0f)),
            ("KneeR", new V3(128f, 0f, 0f)),
            ("AnkleR", new V3(-64f, 0f, 0f)),
            ("Spine", new V3(36f, 0f, 0f)),
            ("Neck", new V3(-24f, 0f, 0f)),
            ("Head", new V3(-15f, 0f, 0f)),
            ("ShoulderL", new V3(-32f, 0f, -6f)),
            ("ElbowL", new V3(-75f, 0f, 0f)),
            ("ShoulderR", new V3(-32f, 0f, 6f)),
            ("ElbowR", new V3(-75f, 0f, 0f)),
        };

        public static readonly (string, V3)[] HoldingChest =
        {
            ("Spine", new V3(36f, 0f, 0f)),
            ("Neck", new V3(-24f, 0f, 0f)),
            ("Head", new V3(-15f, 0f, 0f)),
            ("ShoulderL", new V3(-32f, 0f, -6f)),
            ("ElbowL", new V3(-75f, 0f, 0f)),
            ("WristL", new V3(30f, 0f, 20f)),
            ("ShoulderR", new V3(-32f, 0f, 6f)),
            ("ElbowR", new V3(-75f, 0f, 0f)),
            ("WristR", new V3(30f, 0f, -20f)),
        };

        // Layers inside the chest maw: how far towards the edge each sits, and its material.
        private static readonly (float, string)[] Deeper =
        {
            (0.72f, Deep1),
            (0.47f, Deep2),
            (0.25f, Deep3),
        };

        public static readonly V3 BloodColour = new V3(0.4f, 0.025f, 0.022f);
        public static readonly V3 BloodDryColour = new V3(0.19f, 0.04f, 0.03f);
        public static readonly V3 FacilityFelt = new V3(0.45f, 0.5f, 0.68f);

        /// <summary>
        /// An immutable three-float vector with only add and subtract, so scaling goes through
        /// Times.
        /// </summary>
        internal readonly struct V3
        {
            public readonly float X;
            public readonly float Y;
            public readonly float Z;

            public V3(float x, float y, float z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            /// <summary>
            /// Part uses this to give new primitives a unit size by default.
            /// </summary>
            public static V3 All(float v)
            {
                return new V3(v, v, v);
            }

            public static V3 operator +(V3 a, V3 b)
            {
                return new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
            }

            public static V3 operator -(V3 a, V3 b)
            {
                return new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
            }

            public static readonly V3 Zero = new V3(0f, 0f, 0f);
        }

        /// <summary>
        /// A mutable record, shared by reference through the list, so WithOpen and Thicken change
        /// the caller's parts directly.
        /// </summary>
        internal sealed class Part
        {
            public Kind Kind;
            public V3 Pos;
            public V3 Turn;
            public bool Shadow;
            /// <summary>
            /// With Opens set, WithOpen moves the part by OpenShift and OpenTurn on its Channel.
            /// With Resizes also set, it blends Size towards OpenSize.
            /// </summary>
            public bool Opens;
            public bool Resizes;
            public V3 OpenShift;
            public V3 OpenTurn;
            public V3 OpenSize;
            /// <summary>
            /// The open value below which the part stays put; see Opened.
            /// </summary>
            public float OpenLag;
            public int Channel;
            public string Name = "";
            /// <summary>
            /// An index into the parts list; −1 marks a root.
            /// </summary>
            public int Parent = -1;
            /// <summary>
            /// Full extents, not radii; OnSurface halves it.
            /// </summary>
            public V3 Size = V3.All(1f);
            public string Material = "";
        }

        /// <summary>
        /// Joint parts are pivots only; the other kinds are drawn primitives whose Size gives their
        /// extents.
        /// </summary>
        internal enum Kind
        {
            Joint = 0,
            Box = 1,
            Sphere = 2,
            Cylinder = 3,
        }
    }
}
