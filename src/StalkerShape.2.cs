/*
 * Builds a stuffed fabric figure as a flat list of Part records, and moves the parts that open.
 * Build fills the shared static list through small adders (Joint, Sphere, Beam, Blob), and the
 * index each joint gets becomes the Parent of the parts hung on it. Jitter comes from two
 * generators with fixed seeds, so repeated builds come out the same. Patches are placed by casting
 * rays against the fabric spheres added earlier. Each part that opens carries a channel, a lag and
 * target offsets, and WithChest and WithGrin push each matching part an eased share of the way
 * toward its targets.
 */
using System;
using System.Collections.Generic;

namespace BagOfHolding
{
    internal static class StalkerShape
    {
        public const float Size = 1.2f;

        /// <summary>
        /// Material keys are plain strings stored on each Part; OnSurface compares against Fabric
        /// to decide which spheres a ray may land on.
        /// </summary>
        internal const string Razor = "razor";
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

        /// <summary>
        /// One node of the figure: a joint (no geometry) or a shape hung on a joint, with optional
        /// targets it moves toward when its channel opens.
        /// </summary>
        internal sealed class Part
        {
            public string Name = "";
            /// <summary>
            /// Index into the same list, -1 for the root; in Build every parent is added before its
            /// children, so this index is always smaller than the part's own.
            /// </summary>
            public int Parent = -1;
            public Kind Kind;
            /// <summary>
            /// Offset from the parent joint, in the parent's frame.
            /// </summary>
            public V3 Pos;
            /// <summary>
            /// Full extents on each axis; OnSurface halves them to get the ellipsoid radii.
            /// </summary>
            public V3 Size = V3.All(1);
            /// <summary>
            /// Euler angles in degrees, applied about Z, then X, then Y, the order Turned uses.
            /// </summary>
            public V3 Turn;
            public string Material = "";
            public bool Shadow;
            // opening parts, the mouth the seam the cheeks the zipper
            public bool Opens;
            /// <summary>
            /// Opening value below which the part stays shut; Opened rescales the remaining range
            /// to 0..1, so a lag of 0.3 starts moving at 0.3 and is fully open at 1.
            /// </summary>
            public float OpenLag;
            /// <summary>
            /// Offset added in full when the share reaches 1; OpenTurn does the same for the
            /// angles.
            /// </summary>
            public V3 OpenShift;
            public V3 OpenTurn;
            /// <summary>
            /// Only when set does OpenSize matter; Size then blends toward OpenSize by the share.
            /// </summary>
            public bool Resizes;
            public V3 OpenSize;
            public int Channel; // 0 chest, 1 grin
        }

        /// <summary>
        /// Joint parts carry no shape; the other three name the primitive that Beam, Sphere and
        /// Blob add.
        /// </summary>
        internal enum Kind { Joint, Box, Sphere, Cylinder }

        /// <summary>
        /// Small immutable vector; the operators build new values, so a Part's Pos is changed only
        /// by assigning a whole new V3.
        /// </summary>
        internal readonly struct V3
        {
            public readonly float X, Y, Z;
            public V3(float x, float y, float z) { X = x; Y = y; Z = z; }
            public static V3 All(float v) => new V3(v, v, v);
            public static V3 operator +(V3 a, V3 b) => new V3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
            public static V3 operator -(V3 a, V3 b) => new V3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
            public static readonly V3 Zero = new V3(0, 0, 0);
        }

        /// <summary>
        /// Float wrappers over System.Math so the geometry below stays in single precision.
        /// </summary>
        static float Sin(float a) => (float)Math.Sin(a);
        static float Cos(float a) => (float)Math.Cos(a);
        static float Sqrt(float a) => (float)Math.Sqrt(a);

        // set the chest lid or the mouth open, each part keeps where it came from
        // and only moves the share its place says
        public static List<Part> WithChest(List<Part> parts, float open)
        {
            // Channel 0 holds the chest zipper's voids, slat joints, teeth and razors.
            return WithOpen(parts, 0, open);
        }

        public static List<Part> WithGrin(List<Part> parts, float wide)
        {
            // Channel 1 holds the cheeks, the mouth tapes, teeth and gapes, the mouth slider and
            // the mouth pull joint.
            return WithOpen(parts, 1, wide);
        }

        /// <summary>
        /// Mutates the Part objects in place, adding the share to whatever Pos, Turn and Size they
        /// hold now, and returns the same list instance.
        /// </summary>
        static List<Part> WithOpen(List<Part> parts, int channel, float open)
        {
            foreach (var part in parts)
            {
                // Parts with Opens unset, or on the other channel, are left untouched.
                if (!part.Opens || part.Channel != channel) continue;
                var share = Opened(open, part.OpenLag);
                part.Pos += Times(part.OpenShift, share);
                part.Turn += Times(part.OpenTurn, share);
                // Moves Size the share of the way from its current value to OpenSize; with a share
                // of 1 it lands exactly on OpenSize.
                if (part.Resizes) part.Size += Times(part.OpenSize - part.Size, share);
            }
            return parts;
        }

        // how far a part with the given lag has opened, eased in and out
        public static float Opened(float open, float lag)
        {
            // Clamps the value above the lag to 0..1. For example, open 0.65 with lag 0.3 gives
            // 0.35 / 0.7 = 0.5; open 0.3 or lower gives 0. Every lag Build sets is at most 0.3,
            // which keeps the divisor positive.
            var share = Math.Min(1f, Math.Max(0f, (open - lag) / (1f - lag)));
            // Smoothstep, so movement starts and stops gently: 0.5 stays 0.5, while 0.25 becomes
            // 0.156.
            return share * share * (3f - 2f * share);
        }

        static V3 Times(V3 v, float k)
        {
            return new V3(v.X * k, v.Y * k, v.Z * k);
        }

        // turns a point by angles in degrees, or back again
        static V3 Turned(V3 v, V3 euler, bool back = false)
        {
            // Degrees to radians, using the Pi property below.
            var x = euler.X * Pi / 180f;
            var y = euler.Y * Pi / 180f;
            var z = euler.Z * Pi / 180f;
            // Forward applies Z, then X, then Y.
            if (!back) return AboutY(AboutX(AboutZ(v, z), x), y);
            // The inverse undoes each step with the negated angle in the reverse order, so
            // Turned(Turned(v, e), e, back: true) returns v.
            return AboutZ(AboutX(AboutY(v, -y), -x), -z);
        }

        /// <summary>
        /// Single-precision pi used for all degree and radian conversions here.
        /// </summary>
        static float Pi => 3.1415927f;

        /// <summary>
        /// Points at the same list as parts once Build runs; OnSurface reads through it.
        /// </summary>
        static List<Part> surfaceParts;
        /// <summary>
        /// Shared list that every adder appends to; Build replaces it at the start of each run, and
        /// JointNamed and Slat read it.
        /// </summary>
        static List<Part> parts;
        /// <summary>
        /// Seeded with 11 in Build and drawn by Jiggle and the rag lengths, so inserting or
        /// removing a single draw shifts every later jitter.
        /// </summary>
        static Random rng;
        /// <summary>
        /// Seeded with 23 just before the marks are added, so the mold, holes and patch stitches
        /// have their own sequence apart from the body jitter.
        /// </summary>
        static Random rot;

        // where a ray coming in from the given direction first meets the joint's
        // fabric blobs, and which way the surface faces there
        static V3? OnSurface(int joint, float yaw, float pitch, float y, out V3 normal)
        {
            // Yaw turns about the vertical axis and pitch tilts up, both in degrees; yaw 0 and
            // pitch 0 give direction (0,0,1), a ray fired from (0, y, 2) toward the front of the
            // joint.
            var a = yaw * Pi / 180f;
            var p = pitch * Pi / 180f;
            var direction = new V3(Sin(a) * Cos(p), Sin(p), Cos(a) * Cos(p));
            // The ray starts 2 units out along the direction at height y, in the joint's own
            // frame, and travels back toward the joint's axis.
            var start = new V3(direction.X * 2, y + direction.Y * 2, direction.Z * 2);
            var back = Times(direction, -1);
            var nearest = float.MaxValue;
            normal = direction;
            V3? hit = null;
            foreach (var body in surfaceParts)
            {
                // Only fabric spheres hung directly on this joint count; children of child joints
                // and any other kind or material are skipped.
                if (body.Kind != Kind.Sphere || body.Parent != joint || body.Material != Fabric) continue;
                var half = Times(body.Size, 0.5f);
                // Brings the ray into the sphere's frame: remove its offset, then undo its turn.
                var start2 = Turned(start - body.Pos, body.Turn, back: true);
                var direction2 = Turned(back, body.Turn, back: true);
                // Dividing by the half sizes turns the ellipsoid into a unit sphere; the ray
                // parameter means the same distance along the ray in both frames, because the map
                // is affine.
                start2 = new V3(start2.X / half.X, start2.Y / half.Y, start2.Z / half.Z);
                direction2 = new V3(direction2.X / half.X, direction2.Y / half.Y, direction2.Z / half.Z);
                var a2 = direction2.X * direction2.X + direction2.Y * direction2.Y + direction2.Z * direction2.Z;
                var b = 2 * (start2.X * direction2.X + start2.Y * direction2.Y + start2.Z * direction2.Z);
                var c = start2.X * start2.X + start2.Y * start2.Y + start2.Z * start2.Z - 1;
                // Solves |start2 + t·direction2|² = 1; a negative discriminant means the ray
                // misses this sphere.
                var disc = b * b - 4 * a2 * c;
                if (disc < 0) continue;
                // The smaller root is the entry point; if the start lies inside the ellipsoid that
                // root is negative, and the sphere is skipped.
                var at = (-b - Sqrt(disc)) / (2 * a2);
                if (at <= 0 || at >= nearest) continue;
                nearest = at;
                var atLocal = new V3(start2.X + direction2.X * at, start2.Y + direction2.Y * at, start2.Z + direction2.Z * at);
                // Dividing the unit-sphere point by the half sizes again gives the ellipsoid's
                // gradient; turning it back into the joint frame and normalising gives the outward
                // normal.
                var atPart = Turned(new V3(atLocal.X / half.X, atLocal.Y / half.Y, atLocal.Z / half.Z), body.Turn);
                var length = Sqrt(atPart.X * atPart.X + atPart.Y * atPart.Y + atPart.Z * atPart.Z);
                normal = Times(atPart, 1 / length);
                // Keeps the hit point, in the joint's frame, of the nearest sphere the ray enters.
                hit = start + Times(back, at);
            }
            return hit;
        }

        /// <summary>
        /// Rebuilds the figure from scratch into the shared list. Its output depends only on the
        /// fixed seeds and on the order of the adder calls, so the helpers below must run in this
        /// order.
        /// </summary>
        public static List<Part> Build()
        {
            // how far the face stands out at a place on it, a rounded bulge
            float Front(float dx, float dy)
            {
                // An elliptic footprint centred at height 0.17, 0.135 wide on each side and 0.2
                // high; outside it clip is 0.
                var clip = Math.Max(0, 1f - (dx / 0.135f) * (dx / 0.135f) - ((dy - 0.17f) / 0.2f) * ((dy - 0.17f) / 0.2f));
                // Depth ranges from 0.03 at the rim to 0.18 at (0, 0.17).
                return 0.03f + 0.15f * Sqrt(clip);
            }

            // the mouth's height at a place along it, z from -1 to 1, a is how much
            // it curves up towards the tips
            float GrinAt(float z, float width, float a)
            {
                // The width argument is not read. With a = 0.085 the centre sits at 0.08 and the
                // right tip (z = 1) at 0.08 + 0.0935 = 0.1735; the left tip rises only 0.92 as
                // much. A larger a lowers the centre by (a − 0.085) × 0.12.
                return 0.08f + a * z * z * (z > 0 ? 1.1f : 0.92f) - (a - 0.085f) * 0.12f;
            }
            float GrinY(float z)
            {
                return GrinAt(z, 0.235f, 0.085f);
            }

            V3 Lie(float z, float width, float a)
            {
                // Converts the position along the mouth, from −1 to 1, into a sideways offset.
                var reach = z * width / 2;
                var y = GrinAt(z, width, a);
                // Central difference of the curve height per unit of sideways offset, using steps
                // of ±0.01 in z.
                var slope = (GrinAt(z + 0.01f, width, a) - GrinAt(z - 0.01f, width, a)) / (0.02f * width / 2);
                // Gives a tilt about X from the height above 0.17, a yaw about Y of 280 degrees
                // per unit of sideways offset so slats follow the round face, and a roll about Z
                // matching the curve's slope (57.3 converts radians to degrees).
                return new V3(-(y - 0.17f) * 100, reach * 280, (float)Math.Atan(slope) * 57.3f);
            }

            // surfaceParts must alias the same list, or OnSurface would not see the spheres added
            // here.
            parts = new List<Part>();
            surfaceParts = parts;
            rng = new Random(11);

            // hips and the seat
            var hips = Joint("Hips", -1, new V3(0, 1.49f, 0));
            // The seat hangs on the root joint placed 1.49 up.
            Sphere(hips, "Seat", new V3(0, 0.01f, -0.02f), new V3(0.3f, 0.2f, 0.22f), Fabric, shadow: true);

            // legs, hip knee ankle, with a cuff, heel, arch and ball at the foot
            foreach (var side in new[] { 0, 1 })
            {
                // −1 for the left side, +1 for the right, to mirror every sideways offset.
                var mirror = side == 0 ? -1 : 1;
                var wording = side == 0 ? "L" : "R";
                var hip = Joint("Hip" + wording, hips, new V3(mirror * 0.11f, 0, 0));
                // Positive length, so the blobs run downward from the hip toward the knee joint
                // 0.7 below.
                Tube(hip, "Thigh", 0.7f, 0.058f, 0.04f, 6, Fabric, lumpy: 0.06f);
                // The joint angles are small fixed bends in degrees: +4 about X at the knee, −4
                // back at the ankle.
                var knee = Joint("Knee" + wording, hip, new V3(0, -0.7f, 0), new V3(4, 0, 0));
                Sphere(knee, "Knee", new V3(0, 0, 0.01f), new V3(0.08f + Jiggle(0.008f), 0.11f, 0.08f), Fabric, shadow: true);
                Tube(knee, "Shin", 0.74f, 0.044f, 0.03f, 6, Fabric, lumpy: 0.06f);
                Sphere(knee, "Lump", new V3(mirror * 0.02f, -0.33f, -0.03f), new V3(0.07f, 0.09f, 0.06f), Fabric);
                var ankle = Joint("Ankle" + wording, knee, new V3(0, -0.74f, 0), new V3(-4, 0, 0));
                // looking down at the sole, so side to side is mirrored
                var left = -mirror;
                Sphere(ankle, "Cuff", new V3(0, 0.012f, 0), new V3(0.088f, 0.05f, 0.09f), Fabric,
                    new V3(Jiggle(6), Jiggle(20), Jiggle(6)), shadow: true);
                Sphere(ankle, "Heel", new V3(0, -0.018f, -0.025f), new V3(0.08f, 0.075f, 0.095f), Fabric, shadow: true);
                Sphere(ankle, "Arch", new V3(left * 0.003f, -0.016f, 0.06f), new V3(0.086f, 0.07f, 0.15f), Fabric, new V3(-3, 0, 0), shadow: true);
                Sphere(ankle, "Ball", new V3(left * 0.006f, -0.02f, 0.14f), new V3(0.108f, 0.062f, 0.105f), Fabric, new V3(0, left * 6, 0), shadow: true);
                // four stubby toes, each with a needle point
                for (var toe = 0; toe < 4; toe++)
                {
                    // Toes fan across from the inner side; toe 0 sits at left × 0.034 and toe 3 at
                    // left × −0.035.
                    var nearer = left * (0.034f - toe * 0.023f);
                    // Reach shrinks with each toe: 0.205 for toe 0, down to 0.205 − 0.036 − 0.027
                    // = 0.142 for toe 3.
                    var forward = 0.205f - toe * 0.012f - toe * toe * 0.003f;
                    // The first toe is 0.036 wide, the rest 0.027, 0.025 and 0.023, each scaled by
                    // up to ±8% jitter.
                    var size = (toe == 0 ? 0.036f : 0.029f - toe * 0.002f) * (1 + Jiggle(0.08f));
                    var at = new V3(nearer, -0.031f + Jiggle(0.003f), forward);
                    // Each toe yaws a little more outward than the one before, by 5 degrees per
                    // toe.
                    var turn = new V3(Jiggle(6), -left * (toe * 5 - 3) + Jiggle(4), Jiggle(8));
                    Sphere(ankle, "Toe", at, new V3(size, size * 0.95f, size * 1.45f), Fabric, turn, shadow: true);
                    Sphere(ankle, "ToePoint", at + new V3(0, -0.004f, size * 0.75f),
                        new V3(0.005f, 0.005f, 0.022f), Needle, turn);
                }
                // A seam with count 3 places four stitches up the back of the heel.
                Seam(ankle, new V3(0, 0, -0.07f), new V3(0, -0.045f, -0.072f), 3);
            }

            // backbone, four joints, each filled with body blobs that taper into the next
            var spine = Joint("Spine", hips, new V3(0, 0.04f, 0), new V3(14, 0, 1.5f));
            // Each spine joint sits 0.28 to 0.3 above the previous one and bends forward a further
            // 11 to 14 degrees.
            var spine1 = Joint("Spine1", spine, new V3(0, 0.3f, 0), new V3(13, 0, -2));
            var spine2 = Joint("Spine2", spine1, new V3(0, 0.3f, 0), new V3(12, 0, 1));
            var spine3 = Joint("Spine3", spine2, new V3(0, 0.28f, 0), new V3(11, 0, 0));
            // Width and depth of the body at the base of each spine joint.
            var segments = new[] { (spine, 0.25f, 0.20f), (spine1, 0.27f, 0.21f), (spine2, 0.33f, 0.23f), (spine3, 0.40f, 0.24f) };
            for (var index = 0; index < segments.Length; index++)
            {
                var (joint, width, depth) = segments[index];
                // The last segment pairs with itself, so the top blobs keep the same size instead
                // of reading past the array.
                var (_, nextWidth, nextDepth) = segments[Math.Min(index + 1, segments.Length - 1)];
                foreach (var share in new[] { 0f, 0.33f, 0.66f })
                {
                    // Three overlapping blobs per joint, at heights 0.02, about 0.112 and about
                    // 0.205, each sized partway toward the next segment.
                    Sphere(joint, "Body",
                        new V3(Jiggle(0.012f), 0.02f + share * 0.28f, Jiggle(0.008f)),
                        new V3(
                            (width + (nextWidth - width) * share) * (1 + Jiggle(0.025f)),
                            0.46f,
                            (depth + (nextDepth - depth) * share) * (1 + Jiggle(0.03f))),
                        Fabric, new V3(Jiggle(2), Jiggle(10), Jiggle(2)), shadow: true);
                }
            }
            Sphere(spine3, "Lump", new V3(-0.09f, 0.08f, -0.08f), new V3(0.17f, 0.16f, 0.12f), Fabric, shadow: true);

            // shoulders, one rounded block on either side of the back
            foreach (var side in new[] { -1, 1 })
            {
                // Shoulder blocks sit 0.19 to each side of the top spine joint.
                Sphere(spine3, "Shoulder", new V3(side * 0.19f, 0.2f, 0),
                    new V3(0.15f + Jiggle(0.02f), 0.13f, 0.15f), Fabric, shadow: true);
            }

            // seams down the back
            Seam(spine, new V3(0, 0.02f, -0.094f), new V3(0, 0.28f, -0.098f), 6);
            Seam(spine1, new V3(0, 0, -0.098f), new V3(0, 0.28f, -0.104f), 6);
            Seam(spine2, new V3(0, 0, -0.104f), new V3(0, 0.26f, -0.11f), 6);
            Seam(spine3, new V3(0, 0, -0.11f), new V3(0, 0.22f, -0.108f), 5);
            // Runs up the right flank at x 0.165 to 0.17 rather than down the back.
            Seam(spine2, new V3(0.165f, 0, 0), new V3(0.17f, 0.26f, 0), 6); // a side seam
            // and a patch sewn on the back
            Sphere(spine2, "Patch", new V3(-0.07f, 0.14f, -0.1f), new V3(0.12f, 0.1f, 0.03f), PatchBrown, new V3(0, 20, 14));
            Seam(spine2, new V3(-0.125f, 0.12f, -0.108f), new V3(-0.02f, 0.18f, -0.112f), 5);

            // the zipper down the front, in slats along three spine joints, the two
            // sides part widest halfway down and the dark void behind them shows
            var chest = new[] { (spine1, 0.27f, 0.21f, 0.33f, 0.23f, 0.30f),
                                (spine2, 0.33f, 0.23f, 0.40f, 0.24f, 0.30f),
                                (spine3, 0.40f, 0.24f, 0.40f, 0.24f, 0.25f) };
            // Running height of the zipper covered by earlier layers; together with along it maps
            // each slat onto 0..1 over the whole zipper.
            var below = 0f;
            for (var layer = 0; layer < chest.Length; layer++)
            {
                var (part, width0, depth0, width1, depth1, total) = chest[layer];
                // Slats near 0.028 tall: 0.30 / 0.028 rounds to 11 and 0.25 / 0.028 rounds to 9,
                // giving slats of about 0.0273 and 0.0278.
                var slats = (int)Math.Round(total / 0.028f);
                var slat = total / slats;
                for (var i = 0; i < slats; i++)
                {
                    // Slat centres: the first at half a slat, the last half a slat below the
                    // layer's top.
                    var along = (i + 0.5f) * slat;
                    // Blends the body width and depth from this joint's values to the next joint's
                    // over the first 0.3 of the layer.
                    var twist = Math.Min(1f, Math.Max(0f, (along - 0.02f) / 0.28f));
                    var width = width0 + (width1 - width0) * twist;
                    var depth = depth0 + (depth1 - depth0) * twist;
                    // how far out the front is at a place across this slat
                    float Surface(float x)
                    {
                        // Half-ellipse profile of the body front: half the depth at x = 0, falling
                        // to 0 at x = ±width/2.
                        return depth * 0.5f * Sqrt(Math.Max(0f, 1f - 2f * x / width * (2f * x / width)));
                    }
                    // the higher slats open first, and the ones halfway down open widest
                    var up = (below + along) / 0.85f;
                    // The three layers total 0.85, so up runs from near 0 at the bottom to near 1
                    // at the top; lag falls from 0.3 to 0, so the top slats start first.
                    var lag = 0.3f * (1 - up);
                    // Half-width of the opening, largest at up = 0.5 (0.115) and at least 0.007
                    // near the ends. For example, the lowest slat (up ≈ 0.016) gets about 0.0142.
                    var open = Math.Max(0.007f, 0.115f * (float)Math.Pow(Sin(Pi * up), 0.7));
                    // Normalises the opening to a 0..1 range: 0.0142 gives about 0.063, and the
                    // middle gives about 0.94.
                    var spread = (open - 0.007f) / 0.115f;
                    // The void starts tucked 0.03 behind the centre of the surface and moves to
                    // 0.01 behind the surface at the opened edge.
                    var shut = Surface(0) - 0.03f;
                    var opened = Surface(open) - 0.01f;
                    var wide = Surface(0) + 0.018f;
                    // The void's height grows with the spread up to 2.6 slats, capped once the
                    // spread reaches 0.25, so neighbouring voids overlap and leave no gaps.
                    var gap = slat * (1.1f + 1.5f * Math.Min(1f, spread * 4));
                    // Starts 0.001 wide, so it is hidden while shut, and resizes to span both
                    // parted edges.
                    parts.Add(new Part { Kind = Kind.Sphere, Name = "Void", Parent = part,
                        Pos = new V3(0, along, shut),
                        Size = new V3(0.001f, slat, 0.03f), Material = Hollow,
                        Opens = true,
                        OpenLag = lag,
                        OpenShift = new V3(0, 0, opened - shut),
                        Resizes = true,
                        OpenSize = new V3(2.16f * open, gap, 2 * (wide - opened)) });
                    foreach (var sign in new[] { 0, 1 })
                    {
                        var side = sign == 0 ? -1f : 1f;
                        var wording = sign == 0 ? "L" : "R";
                        // Shut, each side sits 0.007 from the centre line just proud of the
                        // surface; open, it slides out to the opening width on the curved surface.
                        var at = new V3(side * 0.007f, along, Surface(0.007f) + 0.006f);
                        var wideAt = new V3(side * open, along, Surface(open) + 0.006f);
                        // The negative slope of the surface at the opened edge; its arctangent
                        // yaws the side joint so the lip lies along the curving body.
                        var slope = (Surface(open - 0.005f) - Surface(open + 0.005f)) / 0.01f;
                        // The joint name carries the side, the layer and the slat index, so no two
                        // zipper joints share a name.
                        var joint = Joint("Zip" + wording + layer + "_" + i, part, at);
                        parts[joint].Opens = true;
                        parts[joint].OpenLag = lag;
                        parts[joint].OpenShift = wideAt - at;
                        // Opposite sides yaw in opposite directions because of the side factor.
                        parts[joint].OpenTurn = new V3(0, side * (float)Math.Atan(slope) * 57.3f, 0);
                        Sphere(joint, "Lip", new V3(side * 0.017f, 0, -0.008f),
                            new V3(0.042f, slat * 1.5f, 0.03f), Fabric);
                        Beam(joint, "Tape", new V3(side * 0.008f, 0, 0.002f),
                            new V3(0.018f, slat * 1.05f, 0.005f), Stitch);
                        // the teeth of the two sides sit half a slat apart, so they interlock
                        var tooth = (sign == 0 ? 0.25f : -0.25f) * slat;
                        // Children of the moving side joint follow it; each tooth also slides
                        // toward the centre line, twists by a jittered roll and widens with the
                        // spread.
                        parts.Add(new Part { Kind = Kind.Box, Name = "Tooth", Parent = joint,
                            Pos = new V3(-side * 0.002f, tooth, 0.006f),
                            Size = new V3(0.02f, slat * 0.45f, 0.008f), Material = Brass,
                            Opens = true,
                            OpenLag = lag,
                            OpenShift = new V3(-side * 0.013f * spread, 0, 0),
                            OpenTurn = new V3(0, 0, Jiggle(10) * spread),
                            Resizes = true,
                            OpenSize = new V3(0.02f + 0.022f * spread, slat * 0.42f, 0.011f) });
                        // A wider spread pushes the razor farther across, from 0.008 at a spread
                        // of 0 to 0.032 at a spread of 1.
                        var edgeThickness = 0.012f + 0.024f * spread;
                        // a razor edge, out of sight while shut, that grows as the edge opens
                        parts.Add(new Part { Kind = Kind.Box, Name = "Razor", Parent = joint,
                            Pos = new V3(-side * 0.004f, tooth, 0.006f),
                            Size = new V3(0.0002f, 0.0002f, 0.0002f),
                            Turn = new V3(0, 0, 45), Material = Razor,
                            Opens = true,
                            OpenLag = lag,
                            OpenShift = new V3(-side * (edgeThickness - 0.004f), 0, 0),
                            Resizes = true,
                            OpenSize = new V3(0.015f + 0.007f * spread, 0.015f + 0.007f * spread, 0.0035f) });
                    }
                }
                // Advances the running height so the next layer continues where this one ends.
                below += total;
            }
            Beam(spine1, "Slider", new V3(0, 0.012f, 0.117f), new V3(0.045f, 0.035f, 0.016f), Brass);
            // The pull hangs from its own joint so it can be angled separately from the slider.
            var chestHand = Joint("ChestPull", spine1, new V3(0, 0, 0.127f), new V3(-8, 0, 3));
            Beam(chestHand, "Pull", new V3(0, -0.045f, 0), new V3(0.022f, 0.08f, 0.005f), Brass);
            Blob(chestHand, "PullEye", new V3(0, -0.085f, 0), new V3(0.026f, 0.003f, 0.026f), Brass, new V3(90, 0, 0));

            // trailing scraps hanging off the hips, each a random length
            for (var i = 0; i < 11; i++)
            {
                // Rags are spaced evenly around an ellipse on the hips, 0.13 wide sideways and
                // 0.09 front to back.
                var angle = i / 11f * Pi * 2;
                var length = 0.16f + (float)rng.NextDouble() * 0.26f;
                // The rag joint's tilt follows the rag's angle around the hips, so each one hangs
                // outward.
                var piece = Joint("Rag" + i, hips, new V3(Sin(angle) * 0.13f, 0.02f, Cos(angle) * 0.09f), new V3(Cos(angle) * 12 + 6, Jiggle(10), -Sin(angle) * 12));
                Sphere(piece, "Rag", new V3(0, -length / 2, 0), new V3(0.07f, length, 0.02f), Fabric, new V3(0, angle * 57.3f, 0));
                // every third one trails a thread
                if (i % 3 == 0) Blob(piece, "Thread", new V3(0, -length / 2 - 0.1f, 0), new V3(0.004f, length / 2 + 0.1f, 0.004f), Stitch);
            }

            // neck
            var neck = Joint("Neck", spine3, new V3(0, 0.26f, 0.02f), new V3(18, 0, -4));
            // A negative length makes Tube stack the blobs upward from the neck joint toward the
            // head.
            Tube(neck, "Neck", -0.28f, 0.05f, 0.045f, 3, Fabric, lumpy: 0.12f);

            // head, a pouch with jowls, a back and a flop hanging over to one side
            var head = Joint("Head", neck, new V3(0, 0.28f, 0), new V3(-45, 0, 6));
            // The head joint tips back 45 degrees; the front of the head is the face that Front
            // describes.
            Sphere(head, "Head", new V3(0, 0.17f, 0.03f), new V3(0.27f, 0.4f, 0.3f), Fabric, shadow: true);
            Sphere(head, "Jowl", new V3(0, 0.06f, 0.02f), new V3(0.26f, 0.18f, 0.26f), Fabric, shadow: true);
            Sphere(head, "Back", new V3(0.01f, 0.15f, -0.06f), new V3(0.25f, 0.32f, 0.22f), Fabric);
            Sphere(head, "Flop", new V3(0.06f, 0.36f, -0.02f), new V3(0.13f, 0.12f, 0.13f), Fabric, new V3(0, 0, -30), shadow: true);
            Sphere(head, "FlopTip", new V3(0.12f, 0.36f, -0.03f), new V3(0.08f, 0.07f, 0.08f), FabricDark, new V3(0, 0, -55));
            // a seam down the back of the head
            Seam(head, new V3(0, 0.34f, -0.1f), new V3(0, 0.05f, -0.13f), 8);
            foreach (var side in new[] { -1f, 1f })
            {
                // The cheeks are set 0.035 into the face bulge so they read as swellings.
                Sphere(head, "Cheek", new V3(side * 0.085f, 0.15f, Front(side * 0.085f, 0.15f) - 0.035f),
                    new V3(0.085f, 0.065f, 0.07f), Fabric);
                // the cheeks move with the grin
                parts[parts.Count - 1].Opens = true;
                parts[parts.Count - 1].Channel = 1;
                parts[parts.Count - 1].OpenShift = new V3(side * 0.006f, 0.02f, -0.006f);
            }

            // eyes are buttons, each with a rim, a dish, four holes and crossed thread,
            // each a little different in size and roll
            foreach (var (side, height, roll, size) in new[] { (-0.055f, 0.245f, 10f, 1f), (0.058f, 0.232f, -22f, 1.12f) })
            {
                // The eye is placed on the face bulge and turned to face along it: for the left
                // eye, X = −(0.075 × 110) = −8.25 and Y = −0.055 × 150 = −8.25.
                var eye = Joint("Eye" + (side < 0 ? "L" : "R"), head,
                    new V3(side, height, Front(side, height) + 0.004f),
                    new V3(-(height - 0.17f) * 110, side * 150, roll));
                // Turning 90 degrees about X carries the blob's local Y axis onto Z, so the thin
                // 0.006 axis points out of the face.
                var turn = new V3(90, 0, 0);
                var wide = size;
                Blob(eye, "Button", V3.Zero, new V3(0.064f * wide, 0.006f, 0.064f * wide), Button, turn);
                Blob(eye, "Rim", new V3(0, 0, 0.002f), new V3(0.068f * wide, 0.005f, 0.068f * wide), Button, turn);
                Blob(eye, "Dish", new V3(0, 0, 0.0065f), new V3(0.046f * wide, 0.001f, 0.046f * wide), ButtonDark, turn);
                // Four holes in a square 0.016 across, scaled with the button size.
                foreach (var (x, y) in new[] { (-0.008f, -0.008f), (0.008f, -0.008f), (-0.008f, 0.008f), (0.008f, 0.008f) })
                    Blob(eye, "Hole", new V3(x * wide, y * wide, 0.007f), new V3(0.007f, 0.001f, 0.007f), Hollow, turn);
                // the thread crossing over the button
                foreach (var crossing in new[] { 45f, -45f })
                    Beam(eye, "Thread", new V3(0, 0, 0.0085f), new V3(0.026f * wide, 0.003f, 0.002f), Stitch, new V3(0, 0, crossing));
            }

            // mouth, 27 slats along a curve, each moving from the shut curve to the
            // wide one as the grin opens
            for (var i = 0; i < 27; i++)
            {
                // Spans −1 to 1 in 26 equal steps, so slat 13 sits at the centre.
                var across = -1f + 2 * i / 26f;
                var x = across * 0.235f / 2;
                // The shut curve is 0.235 wide with curvature 0.085, the same values as the
                // shutLie below.
                var y = GrinY(across);
                var depth = Front(x, y);
                // where the slat goes when the grin is wide
                var shutReach = across * 0.262f / 2;
                // The names keep the word shut, but these values come from the wider, more curved
                // curve (0.262, 0.13) that the slat moves to when the grin opens.
                var shutY = GrinAt(across, 0.262f, 0.13f);
                var shutDepth = Front(shutReach, shutY);
                // the rotation kept for each slat's shut end
                var shutLie = Lie(across, 0.235f, 0.085f);
                // and the spread one
                var wideLie = Lie(across, 0.262f, 0.13f);
                // The spacing of 13 slats over 0.17 serves as the tape length.
                var span = 0.17f / 13f;
                // Teeth alternate 0.0038 above and below the tape line so the two rows interlock.
                var wobble = (i % 2 == 0 ? 1 : -1) * 0.0038f;
                // Zero beyond 0.6 from the centre and rising to 0.006 at the centre; it
                // exaggerates how far teeth and gape open in the middle.
                var inner = (Math.Abs(across) < 0.6f) ? ((0.6f - Math.Abs(across)) * 0.01f) : 0f;
                Beam(head, "Tape", new V3(x, y, depth - 0.002f), new V3(span, 0.024f, 0.004f), Stitch, shutLie);
                // Slat changes only the part added just before it, so each Slat call must directly
                // follow its Beam.
                Slat(new V3(x, y, depth - 0.002f), new V3(shutReach, shutY, shutDepth - 0.002f), shutLie, wideLie);
                Beam(head, "Tooth", new V3(x, y + wobble, depth + 0.002f), new V3(0.0055f, 0.009f, 0.005f), Brass, shutLie);
                // Opened, the tooth's offset is scaled by 1 + inner × 160; at the centre, inner
                // 0.006 nearly doubles it.
                Slat(new V3(x, y + wobble, depth + 0.002f), new V3(shutReach, shutY + wobble * (1 + inner * 160), shutDepth + 0.002f), shutLie, wideLie);
                // the gap the mouth opens between the teeth, only down the middle
                if (Math.Abs(across) < 0.6f)
                {
                    // The gap is 0.0114 at the centre, shrinking linearly to 0.006 at 0.45 from
                    // the centre, then 0.001 out to 0.6.
                    var apart = Math.Abs(across) < 0.45f ? (0.006f + (0.45f - Math.Abs(across)) * 0.012f) : 0.001f;
                    Beam(head, "Gape", new V3(x, y, depth + 0.0005f),
                        new V3(0.011038462f, apart, 0.003f), Hollow, shutLie);
                    Slat(new V3(x, y, depth + 0.0005f), new V3(shutReach, shutY, shutDepth + 0.0005f), shutLie, wideLie);
                    // the gape also grows as the grin opens
                    var gape = parts[parts.Count - 1];
                    // Slat adds nothing, so the last part is still this gape; opening also widens
                    // it from 0.011 to the full span.
                    gape.Resizes = true;
                    gape.OpenSize = new V3(span, apart + inner * 1.6f, 0.003f);
                }
            }
            // the slider at the mouth's end
            {
                // The slider sits just past the right tip of the mouth, at z = 1.08 on the shut
                // curve.
                var edgeAcross = 0.1255f;
                var edgeY = GrinY(1.08f);
                var edgeDepth = Front(edgeAcross, edgeY);
                var shutAcross = 0.139f;
                var shutY = GrinAt(1.08f, 0.262f, 0.13f);
                var shutDepth = Front(shutAcross, shutY);
                Beam(head, "Slider", new V3(edgeAcross, edgeY, edgeDepth + 0.004f), new V3(0.018f, 0.014f, 0.01f), Brass, new V3(0, edgeAcross * 280, 35));
                // Moves along with the mouth slats from the shut curve to the wide one, and its
                // roll changes from 35 to 48 degrees.
                Slat(new V3(edgeAcross, edgeY, edgeDepth + 0.004f), new V3(shutAcross, shutY, shutDepth + 0.004f),
                     new V3(0, edgeAcross * 280, 35), new V3(0, shutAcross * 280, 48));
            }

            // and its pull, hanging off it
            var slot = Joint("ZipPull", head, new V3(0.1255f, GrinY(1.08f) - 0.006f, Front(0.1255f, GrinY(1.08f)) + 0.010f));
            // Here Slat is applied to the joint itself, so the pull and its eye follow without
            // their own open data.
            Slat(new V3(0.1255f, GrinY(1.08f) - 0.006f, Front(0.1255f, GrinY(1.08f)) + 0.010f), new V3(0.139f, GrinAt(1.08f, 0.262f, 0.13f) - 0.006f, Front(0.139f, GrinAt(1.08f, 0.262f, 0.13f)) + 0.010f), V3.Zero, V3.Zero);
            Beam(slot, "Pull", new V3(0, -0.022f, 0), new V3(0.011f, 0.038f, 0.003f), Brass);
            Blob(slot, "PullEye", new V3(0, -0.04f, 0), new V3(0.014f, 0.002f, 0.014f), Brass);

            // arms hang off the shoulders
            foreach (var side in new[] { 0, 1 })
            {
                var mirror = side == 0 ? -1 : 1;
                var wording = side == 0 ? "L" : "R";
                // The two shoulders use slightly different angles so the arms do not hang as
                // mirror images.
                var shoulder = Joint("Shoulder" + wording, spine3, new V3(mirror * 0.22f, 0.16f, 0), new V3(side == 0 ? -46 : -53, 0, mirror * (side == 0 ? 6 : 3)));
                Tube(shoulder, "UpperArm", 0.72f, 0.045f, 0.033f, 6, Fabric, lumpy: 0.06f);
                var elbow = Joint("Elbow" + wording, shoulder, new V3(0, -0.72f, 0), new V3(side == 0 ? -17 : -9, 0, 0));
                Sphere(elbow, "Elbow", V3.Zero, new V3(0.066f, 0.09f, 0.066f), Fabric, shadow: true);
                Tube(elbow, "Forearm", 0.78f, 0.036f, 0.026f, 6, Fabric, lumpy: 0.06f);
                var wrist = Joint("Wrist" + wording, elbow, new V3(0, -0.78f, 0));
                // the hand is a pad with five needle fingers
                Sphere(wrist, "Hand", new V3(0, -0.04f, 0.005f), new V3(0.08f, 0.1f, 0.06f), Fabric, new V3(0, 0, mirror * 8), shadow: true);
                for (var finger = 0; finger < 5; finger++)
                {
                    // Runs −1, −0.5, 0, 0.5, 1, fanning the fingers evenly about the middle one;
                    // finger 0 is set 0.015 back.
                    var across = (finger - 2) / 2f;
                    var fingerJoint = Joint("Finger" + wording + finger, wrist, new V3(across * 0.024f, -0.07f, finger == 0 ? -0.015f : 0.005f), new V3(-6 + Math.Abs(across) * 4, 0, across * 9 * mirror));
                    // The middle finger is 0.25 long and the outer ones 0.2.
                    var length = 0.25f - Math.Abs(across) * 0.05f;
                    Blob(fingerJoint, "Needle", new V3(0, -length / 2, 0), new V3(0.009f, length / 2, 0.009f), Needle);
                    Sphere(fingerJoint, "Point", new V3(0, -length - 0.012f, 0), new V3(0.006f, 0.014f, 0.006f), Needle);
                }
            }

            // mold spots, torn holes with stuffing and sewn patches
            rot = new Random(23);
            // The first argument picks the joint, the second the cluster's centre in that joint's
            // frame, and the third its spread.
            StainRing(spine3, new V3(0.05f, 0.12f, -0.112f), 0.05f, 10, size: 0.03f);
            StainRing(spine2, new V3(0.10f, 0.06f, -0.09f), 0.035f, 6, size: 0.03f);
            StainRing(spine1, new V3(0.142f, 0.16f, 0), 0.03f, count: 6, size: 0.03f);
            StainRing(spine3, new V3(-0.20f, 0.265f, 0.01f), 0.03f, count: 5, size: 0.026f);
            StainRing(head, new V3(-0.06f, 0.25f, -0.1f), 0.04f, count: 7, size: 0.03f);
            StainRing(head, new V3(-0.10f, 0.105f, Front(-0.1f, 0.105f) - 0.01f), 0.012f, count: 4, size: 0.02f);
            // JointNamed finds the limb joints Build created above by their composed names, such
            // as "Hip" + "R".
            StainRing(JointNamed("HipR"), new V3(0.01f, -0.36f, 0.044f), 0.025f, count: 5, size: 0.026f);
            StainRing(JointNamed("ElbowL"), new V3(0, -0.36f, 0.026f), 0.02f, count: 4, size: 0.022f);
            StainRing(JointNamed("AnkleL"), new V3(-0.02f, 0.02f, 0.04f), 0.015f, count: 4, size: 0.022f);
            StainRing(JointNamed("ShoulderR"), new V3(0.01f, -0.2f, -0.036f), 0.02f, count: 4, size: 0.022f);
            HoleFor(JointNamed("HipL"), new V3(0.005f, -0.24f, 0.046f), 0.05f);
            HoleFor(spine1, new V3(-0.05f, 0.17f, -0.1f), 0.06f);
            HoleFor(head, new V3(0.123f, 0.24f, 0.03f), 0.05f);
            HoleFor(JointNamed("KneeR"), new V3(-0.01f, -0.2f, -0.034f), 0.04f);

            // patches sewn on where they land on the body's surface
            Stain(spine3, PatchGrey, -52, 0, 0.15f, 7, 0.119f, 0.105f);
            // The arguments are yaw, pitch, height along the joint, roll, width and height; the
            // hit point comes from a ray cast at the fabric spheres already on that joint.
            Stain(spine1, PatchRed, -78, 0, 0.09f, -10, 0.091f, 0.105f);
            Stain(spine3, PatchKhaki, 200, 0, 0.08f, -6, 0.14f, 0.119f);
            Stain(spine1, PatchKhaki, 130, 0, 0.12f, 12, 0.098f, 0.084f);
            Stain(spine2, PatchRed, 80, 0, 0.15f, -4, 0.084f, 0.126f);
            Stain(head, PatchKhaki, -70, 25, 0.27f, 10, 0.098f, 0.084f);
            Stain(JointNamed("HipL"), PatchRed, -90, 0, -0.45f, 4, 0.054f, 0.108f);
            Stain(JointNamed("ElbowR"), PatchGrey, 0, 0, -0.3f, -8, 0.048f, 0.09f);
            Stain(JointNamed("KneeR"), PatchBrown, 180, 0, -0.46f, 6, 0.046f, 0.096f);
            Stain(JointNamed("ShoulderL"), PatchBrown, -90, 0, -0.15f, -5, 0.050f, 0.084f);
            // The same list instance stays referenced by the static fields after return.
            return parts;
        }

        // makes the last part move with the grin, from its shut place and turn to
        // its wide ones
        static void Slat(V3 shut, V3 wide, V3 turnShut, V3 turnWide)
        {
            // Must be called straight after adding the part it describes, since it always edits
            // the last one.
            var part = parts[parts.Count - 1];
            part.Opens = true;
            part.Channel = 1;
            part.OpenShift = wide - shut;
            part.OpenTurn = turnWide - turnShut;
        }

        /// <summary>
        /// Draws from the marks generator in the range [−amount, amount).
        /// </summary>
        static float Rot(float amount)
        {
            return ((float)rot.NextDouble() * 2 - 1) * amount;
        }

        // a joint by its name
        static int JointNamed(string name)
        {
            // Returns the first joint with that name, or −1 if none exists, as List.FindIndex
            // does; several joints share the name Patch.
            return parts.FindIndex(p => p.Kind == Kind.Joint && p.Name == name);
        }

        // a patch sewn onto the surface with stitches all round its edge
        static void Stain(int joint, string material, float yaw, float pitch, float y, float roll, float width, float height)
        {
            // The ray is cast in the joint's frame against fabric spheres on that joint only.
            var hit = OnSurface(joint, yaw, pitch, y, out var normal);
            // When the ray misses, nothing is added and no draws are taken from rot, so later mark
            // jitter shifts.
            if (!hit.HasValue) return;
            var at = hit.Value;
            // Yaw toward the normal's horizontal direction.
            var turnY = (float)Math.Atan2(normal.X, normal.Z) * 180 / Pi;
            // Pitch from the normal's height, clamped into Asin's domain. Applied in Turned's
            // order, these two angles carry local +Z onto the normal.
            var turnX = -(float)Math.Asin(Math.Max(-1, Math.Min(1, normal.Y))) * 180 / Pi;
            // The patch joint sits 0.0015 out along the normal so the patch clears the fabric.
            var patch = Joint("Patch", joint, at + Times(normal, 0.0015f), new V3(turnX, turnY, roll));
            Beam(patch, "Patch", V3.Zero, new V3(width, height, 0.008f), material);
            // The stitches sit at z 0.0045, just above the patch's 0.008-thick front face, inset
            // 0.004 from its edges.
            var z = 0.0045f; var halfX = width / 2 - 0.004f; var halfY = height / 2 - 0.004f;
            // Stitches run along an edge from one corner to the other, each drawn across the edge.
            void Edge(V3 from, V3 to, bool acrossX)
            {
                var length = Sqrt((to.X - from.X) * (to.X - from.X) + (to.Y - from.Y) * (to.Y - from.Y));
                // About one stitch per 0.014, never fewer than 2 steps. For example, a width of
                // 0.119 gives an edge of 0.111, so 7 steps and 8 stitches.
                var steps = Math.Max(2, (int)(length / 0.014f));
                // Inclusive, so both corners get a stitch, and each corner is stitched once by
                // each edge that meets there.
                for (var step = 0; step <= steps; step++)
                {
                    var share = step / (float)steps;
                    var at2 = new V3(from.X + (to.X - from.X) * share + Rot(0.0015f), from.Y + (to.Y - from.Y) * share + Rot(0.0015f), z);
                    // Along the top and bottom edges the stitch is long in Y; along the side edges
                    // it is long in X.
                    Beam(patch, "Stitch", at2, acrossX ? new V3(0.011f, 0.0025f, 0.002f) : new V3(0.0025f, 0.011f, 0.002f), Stitch, new V3(0, 0, Rot(14)));
                }
            }
            // Bottom and top edges first, then left and right; changing this order changes which
            // rot draws each stitch gets.
            Edge(new V3(-halfX, -halfY, 0), new V3(halfX, -halfY, 0), false);
            Edge(new V3(-halfX, halfY, 0), new V3(halfX, halfY, 0), false);
            Edge(new V3(-halfX, -halfY, 0), new V3(-halfX, halfY, 0), true);
            Edge(new V3(halfX, -halfY, 0), new V3(halfX, halfY, 0), true);
        }

        /// <summary>
        /// A pose as a list of joint names with turns in degrees; each name matches a joint Build
        /// creates.
        /// </summary>
        public static readonly (string joint, V3 turn)[] HoldingFace = {
            ("Spine", new V3(-8, 0, 0)), ("Neck", new V3(4, 0, 0)), ("Head", new V3(8, 0, 0)),
            ("ShoulderL", new V3(-30, 20, -25)), ("ElbowL", new V3(-115, 0, 0)), ("WristL", new V3(45, 0, 30)),
            ("ShoulderR", new V3(-25, -10, 0)), ("ElbowR", new V3(-125, 0, 0)), ("WristR", new V3(45, 0, -30)),
        };

        /// <summary>
        /// A second pose on the same joints, with the arms swung forward and in.
        /// </summary>
        public static readonly (string joint, V3 turn)[] HoldingChest = {
            ("Spine", new V3(4, 0, 0)), ("Neck", new V3(-6, 0, 0)), ("Head", new V3(-4, 0, 0)),
            ("ShoulderL", new V3(60, 90, -60)), ("ElbowL", new V3(-135, 0, 0)), ("WristL", new V3(30, 0, 20)),
            ("ShoulderR", new V3(65, -90, 60)), ("ElbowR", new V3(-145, 0, 0)), ("WristR", new V3(30, 0, -20)),
        };

        // turns a point about one axis, the angle in radians
        internal static V3 AboutZ(V3 p, float a) => new V3(p.X * Cos(a) - p.Y * Sin(a), p.X * Sin(a) + p.Y * Cos(a), p.Z);
        /// <summary>
        /// Right-handed turn about X by a radians.
        /// </summary>
        internal static V3 AboutX(V3 p, float a) => new V3(p.X, p.Y * Cos(a) - p.Z * Sin(a), p.Y * Sin(a) + p.Z * Cos(a));
        /// <summary>
        /// Right-handed turn about Y; a point on +Z swings toward +X.
        /// </summary>
        internal static V3 AboutY(V3 p, float a) => new V3(p.X * Cos(a) + p.Z * Sin(a), p.Y, -p.X * Sin(a) + p.Z * Cos(a));

        /// <summary>
        /// Draws from the body generator in the range [−amount, amount); the order of calls decides
        /// which value each part gets.
        /// </summary>
        static float Jiggle(float amount)
        {
            return ((float)rng.NextDouble() * 2 - 1) * amount;
        }

        /// <summary>
        /// Returns the new joint's index, which callers pass as Parent to the parts hung on it.
        /// </summary>
        static int Joint(string name, int parent, V3 at, V3 turn = default)
        {
            parts.Add(new Part { Kind = Kind.Joint, Name = name, Parent = parent, Pos = at, Turn = turn });
            return parts.Count - 1;
        }

        /// <summary>
        /// Adds a Box.
        /// </summary>
        static void Beam(int parent, string name, V3 at, V3 size, string mat, V3 turn = default, bool shadow = false)
        {
            parts.Add(new Part { Kind = Kind.Box, Name = name, Parent = parent, Pos = at, Size = size, Turn = turn, Material = mat, Shadow = shadow });
        }

        /// <summary>
        /// Adds a Sphere; OnSurface can hit only parts made here with Fabric material.
        /// </summary>
        static void Sphere(int parent, string name, V3 at, V3 size, string mat, V3 turn = default, bool shadow = false)
        {
            parts.Add(new Part { Kind = Kind.Sphere, Name = name, Parent = parent, Pos = at, Size = size, Turn = turn, Material = mat, Shadow = shadow });
        }

        /// <summary>
        /// Adds a Cylinder.
        /// </summary>
        static void Blob(int parent, string name, V3 at, V3 size, string mat, V3 turn = default, bool shadow = false)
        {
            parts.Add(new Part { Kind = Kind.Cylinder, Name = name, Parent = parent, Pos = at, Size = size, Turn = turn, Material = mat, Shadow = shadow });
        }

        // a limb of stacked blobs, stuffed and a little lumpy, never a clean tube
        static void Tube(int joint, string name, float length, float r0, float r1, int blobs, string mat, float lumpy = 0.06f)
        {
            // The sign of length chooses the direction: positive runs down the joint's −Y,
            // negative runs up.
            for (var blob = 0; blob < blobs; blob++)
            {
                // Each blob's radius is taken at its own place along the limb, blending from r0 to
                // r1.
                var share = (blob + 0.5f) / blobs;
                var radius = r0 + (r1 - r0) * share;
                var across = radius * (1 + Jiggle(lumpy));
                var other = radius * (1 + Jiggle(lumpy));
                // Each blob is 2.7 times its even share of the length, so neighbours overlap.
                var height = Math.Abs(length) / blobs * 2.7f;
                // the end blobs sit about half their height in from either end,
                // the rest spread evenly between them
                var itsHalf = Math.Abs(length);
                // Keeps the end blobs 0.02 short of their half height, capped at half the length.
                // For example, a thigh 0.7 long with 6 blobs gets height 0.315 and half 0.1375.
                var half = Math.Min(height / 2 - 0.02f, itsHalf / 2);
                // Centres are spread evenly between the ends; for that thigh they run from 0.1375
                // to 0.5625 in steps of 0.085. A single blob sits in the middle.
                var along = half + (itsHalf - 2 * half) * (blobs == 1 ? 0.5f : blob / (blobs - 1f));
                // The blob goes opposite to the sign of length.
                var at = new V3(Jiggle(radius * 0.06f), -Math.Sign(length) * along, Jiggle(radius * 0.06f));
                Sphere(joint, name, at, new V3(across * 2, height, other * 2), mat, new V3(Jiggle(6), Jiggle(20), Jiggle(6)), shadow: true);
            }
        }

        /// <summary>
        /// Places count + 1 stitches, including both end points; count must be positive to avoid
        /// dividing by zero.
        /// </summary>
        static void Seam(int joint, V3 from, V3 to, int count)
        {
            for (var i = 0; i <= count; i++)
            {
                // The share runs from 0 at from to 1 at to.
                var share = (float)i / count;
                var at = new V3(from.X + (to.X - from.X) * share, from.Y + (to.Y - from.Y) * share, from.Z + (to.Z - from.Z) * share);
                Sphere(joint, "Stitch", at, new V3(0.009f, 0.018f, 0.009f), Stitch, new V3(Jiggle(25), 0, Jiggle(25)));
            }
        }

        // a cluster of mold spots, some with a paler bit on top
        static void StainRing(int joint, V3 at, float spread, int count, float size = 0.03f)
        {
            for (var i = 0; i < count; i++)
            {
                // Spot size ranges from 0.33 to 0.75 times size.
                var blob = size * 0.6f * (0.55f + (float)rot.NextDouble() * 0.7f);
                var place = at + new V3(Rot(spread), Rot(spread), Rot(spread * 0.4f));
                // Every third spot, when i % 3 is 2, uses the paler material.
                Sphere(joint, "Mold", place, new V3(blob, blob * (0.75f + Rot(0.2f)), blob), i % 3 == 2 ? MoldPale : Mold, new V3(Rot(30), Rot(90), Rot(30)));
                // Every even spot also gets a smaller pale cap, so a count of 4 adds 6 spheres.
                if (i % 2 == 0)
                    Sphere(joint, "Mold", place + new V3(Rot(blob * 0.3f), blob * 0.25f, Rot(blob * 0.3f)), V3.All(blob * 0.5f), MoldPale);
            }
        }

        // a torn hole with stuffing poking out of it
        static void HoleFor(int joint, V3 at, float size)
        {
            // The hole is a flattened sphere, 0.8 as tall and 0.7 as deep as it is wide, randomly
            // rolled.
            Sphere(joint, "Hole", at, new V3(size, size * 0.8f, size * 0.7f), Stitch, new V3(0, 0, Rot(40)));
            for (var i = 0; i < 5; i++)
            {
                // The five stuffing lumps, each 0.35 to 0.65 of the hole size, sit about 0.22 ×
                // size forward of the hole's centre so they poke out.
                var lump = size * (0.35f + (float)rot.NextDouble() * 0.3f);
                Sphere(joint, "Stuffing", at + new V3(Rot(size * 0.35f), Rot(size * 0.3f), size * 0.22f + Rot(size * 0.1f)),
                    new V3(lump, lump * 0.85f, lump), Stuffing, new V3(Rot(40), Rot(90), Rot(40)));
            }
        }
    }
}
