// Stand-in for the engine: the shape math under the physics queries and CharacterController.Move.
// Every collider is a convex core (a point, a segment or an oriented box) rounded by a radius; every query
// is a point or a segment rounded by a radius, swept along a direction. Math runs in double precision.
using System;

namespace UnityEngine
{
    internal readonly struct D3
    {
        public readonly double x, y, z;

        public D3(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public D3(Vector3 v) : this(v.x, v.y, v.z)
        {
        }

        public static D3 operator +(D3 a, D3 b) => new D3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static D3 operator -(D3 a, D3 b) => new D3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static D3 operator -(D3 a) => new D3(-a.x, -a.y, -a.z);
        public static D3 operator *(D3 a, double s) => new D3(a.x * s, a.y * s, a.z * s);
        public static double Dot(D3 a, D3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public double SqrLength => x * x + y * y + z * z;
        public double Length => Math.Sqrt(SqrLength);
        public Vector3 ToVector3() => new Vector3((float)x, (float)y, (float)z);
    }

    // A point (A == B), a segment A-B, or a box (centre A, unit axes, half extents), grown by Radius.
    internal struct PhysicsShape
    {
        public bool IsBox;
        public D3 A, B;
        public D3 AxisX, AxisY, AxisZ;
        public D3 Half;
        public double Radius;

        public static PhysicsShape Segment(D3 a, D3 b, double radius) => new PhysicsShape { A = a, B = b, Radius = radius };

        public static PhysicsShape Box(D3 center, Quaternion rotation, D3 half)
        {
            // The rotated axes are made orthonormal again in double precision (Gram-Schmidt).
            D3 x = Unit(new D3(rotation * Vector3.right)), y = new D3(rotation * Vector3.up);
            y = Unit(y - x * D3.Dot(y, x));
            D3 z = new D3(x.y * y.z - x.z * y.y, x.z * y.x - x.x * y.z, x.x * y.y - x.y * y.x);
            return new PhysicsShape { IsBox = true, A = center, B = center, AxisX = x, AxisY = y, AxisZ = z, Half = half };
        }

        static D3 Unit(D3 v) => v * (1 / v.Length);

        public Bounds Bounds()
        {
            D3 min, max;
            if (IsBox)
            {
                // Each world extent is the sum of the half sizes projected on that world axis.
                double ex = Math.Abs(AxisX.x) * Half.x + Math.Abs(AxisY.x) * Half.y + Math.Abs(AxisZ.x) * Half.z;
                double ey = Math.Abs(AxisX.y) * Half.x + Math.Abs(AxisY.y) * Half.y + Math.Abs(AxisZ.y) * Half.z;
                double ez = Math.Abs(AxisX.z) * Half.x + Math.Abs(AxisY.z) * Half.y + Math.Abs(AxisZ.z) * Half.z;
                min = A - new D3(ex, ey, ez);
                max = A + new D3(ex, ey, ez);
            }
            else
            {
                min = new D3(Math.Min(A.x, B.x) - Radius, Math.Min(A.y, B.y) - Radius, Math.Min(A.z, B.z) - Radius);
                max = new D3(Math.Max(A.x, B.x) + Radius, Math.Max(A.y, B.y) + Radius, Math.Max(A.z, B.z) + Radius);
            }
            return new Bounds(((min + max) * 0.5).ToVector3(), (max - min).ToVector3());
        }

        D3 ToLocal(D3 p)
        {
            D3 d = p - A;
            return new D3(D3.Dot(d, AxisX), D3.Dot(d, AxisY), D3.Dot(d, AxisZ));
        }

        // Distance between segment p-q and this shape's core (radius not subtracted), with the closest points.
        public double CoreDistance(D3 p, D3 q, out D3 onSegment, out D3 onCore)
        {
            if (IsBox)
            {
                double t = SegmentBoxParameter(ToLocal(p), ToLocal(q) - ToLocal(p), Half);
                onSegment = p + (q - p) * t;
                // Measured in the box's frame, so a point inside is at distance 0 exactly.
                D3 local = ToLocal(onSegment);
                double dx = Math.Clamp(local.x, -Half.x, Half.x) - local.x, dy = Math.Clamp(local.y, -Half.y, Half.y) - local.y,
                    dz = Math.Clamp(local.z, -Half.z, Half.z) - local.z;
                onCore = onSegment + AxisX * dx + AxisY * dy + AxisZ * dz;
                return Math.Sqrt(dx * dx + dy * dy + dz * dz);
            }
            else
            {
                SegmentSegment(p, q, A, B, out double s, out double t);
                onSegment = p + (q - p) * s;
                onCore = A + (B - A) * t;
            }
            return (onSegment - onCore).Length;
        }

        // Outward surface normal of the core at a point on it, for a contact with no separation to read it from.
        public D3 FaceNormal(D3 onCore, D3 fallback)
        {
            if (!IsBox)
            {
                return fallback;
            }
            D3 local = ToLocal(onCore);
            double bx = Math.Abs(local.x) - Half.x, by = Math.Abs(local.y) - Half.y, bz = Math.Abs(local.z) - Half.z;
            if (bx >= by && bx >= bz)
            {
                return AxisX * (local.x < 0 ? -1 : 1);
            }
            return by >= bz ? AxisY * (local.y < 0 ? -1 : 1) : AxisZ * (local.z < 0 ? -1 : 1);
        }

        // The parameter in [0, 1] of segment p + t d closest to the box [-h, h]: the squared distance is a
        // convex piecewise quadratic, minimised piece by piece between the points where a coordinate crosses a face.
        static double SegmentBoxParameter(D3 p, D3 d, D3 h)
        {
            Span<double> cuts = stackalloc double[8];
            int count = 0;
            cuts[count++] = 0;
            cuts[count++] = 1;
            AddCut(p.x, d.x, h.x, cuts, ref count);
            AddCut(p.y, d.y, h.y, cuts, ref count);
            AddCut(p.z, d.z, h.z, cuts, ref count);
            cuts.Slice(0, count).Sort();
            double best = double.PositiveInfinity, bestT = 0;
            for (int i = 0; i + 1 < count; i++)
            {
                double t0 = cuts[i], t1 = cuts[i + 1];
                if (t1 < t0)
                {
                    continue;
                }
                double mid = (t0 + t1) * 0.5, a = 0, b = 0, c = 0;
                Piece(p.x, d.x, h.x, mid, ref a, ref b, ref c);
                Piece(p.y, d.y, h.y, mid, ref a, ref b, ref c);
                Piece(p.z, d.z, h.z, mid, ref a, ref b, ref c);
                double t = a > 1e-300 ? Math.Clamp(-b / (2 * a), t0, t1) : b >= 0 ? t0 : t1;
                double value = (a * t + b) * t + c;
                if (value < best - 1e-15)
                {
                    best = value;
                    bestT = t;
                }
            }
            return bestT;
        }

        static void AddCut(double p, double d, double h, Span<double> cuts, ref int count)
        {
            if (d == 0)
            {
                return;
            }
            double t0 = (-h - p) / d, t1 = (h - p) / d;
            if (t0 > 0 && t0 < 1)
            {
                cuts[count++] = t0;
            }
            if (t1 > 0 && t1 < 1)
            {
                cuts[count++] = t1;
            }
        }

        // Adds the squared excess of one coordinate over the slab, as a quadratic in t, for the piece holding mid.
        static void Piece(double p, double d, double h, double mid, ref double a, ref double b, ref double c)
        {
            double v = p + d * mid;
            double bound = v > h ? h : v < -h ? -h : double.NaN;
            if (double.IsNaN(bound))
            {
                return;
            }
            double o = p - bound;
            a += d * d;
            b += 2 * d * o;
            c += o * o;
        }

        // Closest points of segments p1-q1 and p2-q2 as parameters s and t in [0, 1].
        static void SegmentSegment(D3 p1, D3 q1, D3 p2, D3 q2, out double s, out double t)
        {
            D3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            double a = D3.Dot(d1, d1), e = D3.Dot(d2, d2), f = D3.Dot(d2, r);
            const double Tiny = 1e-20;
            if (a <= Tiny && e <= Tiny)
            {
                s = t = 0;
                return;
            }
            if (a <= Tiny)
            {
                s = 0;
                t = Math.Clamp(f / e, 0, 1);
                return;
            }
            double c = D3.Dot(d1, r);
            if (e <= Tiny)
            {
                t = 0;
                s = Math.Clamp(-c / a, 0, 1);
                return;
            }
            double b = D3.Dot(d1, d2), denominator = a * e - b * b;
            s = denominator > Tiny * a * e ? Math.Clamp((b * f - c * e) / denominator, 0, 1) : 0;
            t = (b * s + f) / e;
            if (t < 0)
            {
                t = 0;
                s = Math.Clamp(-c / a, 0, 1);
            }
            else if (t > 1)
            {
                t = 1;
                s = Math.Clamp((b - c) / a, 0, 1);
            }
        }
    }

    // A swept query against one shape: segment p-q grown by radius, moving along a unit direction.
    internal enum SweepResult
    {
        Miss,
        Overlap,
        Hit,
    }

    internal static class Sweep
    {
        // The gap between the moved query and the shape, negative when they overlap.
        static double Gap(in PhysicsShape shape, D3 p, D3 q, double radius, D3 direction, double t, out D3 onQuery, out D3 onCore)
        {
            D3 shift = direction * t;
            return shape.CoreDistance(p + shift, q + shift, out onQuery, out onCore) - radius - shape.Radius;
        }

        // The gap is convex in t (distance between convex sets under translation), so the first touch is found
        // by a golden-section search for the minimum and a bisection of the falling side. approachOnly: an
        // overlap at the start counts only when the move goes deeper (CharacterController); otherwise any
        // overlap at the start is reported. distance is the last separated t (the touch is within 1e-9 of it).
        public static SweepResult Cast(in PhysicsShape shape, D3 p, D3 q, double radius, D3 direction, double maxDistance, bool approachOnly,
            out double distance, out D3 point, out D3 normal)
        {
            distance = 0;
            point = default;
            normal = -direction;
            double start = Gap(shape, p, q, radius, direction, 0, out _, out _);
            if (start <= 0)
            {
                if (!approachOnly)
                {
                    return SweepResult.Overlap;
                }
                double probe = Math.Min(1e-3, maxDistance);
                if (probe <= 0 || Gap(shape, p, q, radius, direction, probe, out _, out _) >= start - 1e-12)
                {
                    return SweepResult.Miss;
                }
                Contact(shape, p, q, radius, direction, 0, out point, out normal);
                return SweepResult.Overlap;
            }
            if (maxDistance <= 0)
            {
                return SweepResult.Miss;
            }
            // Distance changes at most 1 per unit of travel, so a gap wider than the sweep never closes.
            if (start > maxDistance)
            {
                return SweepResult.Miss;
            }
            double inside = -1;
            if (Gap(shape, p, q, radius, direction, maxDistance, out _, out _) <= 0)
            {
                inside = maxDistance;
            }
            else
            {
                const double Ratio = 0.6180339887498949;
                double lo = 0, hi = maxDistance;
                double x1 = hi - Ratio * (hi - lo), x2 = lo + Ratio * (hi - lo);
                double f1 = Gap(shape, p, q, radius, direction, x1, out _, out _);
                double f2 = Gap(shape, p, q, radius, direction, x2, out _, out _);
                for (int i = 0; i < 90 && inside < 0 && hi - lo > 1e-10; i++)
                {
                    if (f1 <= 0)
                    {
                        inside = x1;
                    }
                    else if (f2 <= 0)
                    {
                        inside = x2;
                    }
                    else if (f1 <= f2)
                    {
                        hi = x2;
                        x2 = x1;
                        f2 = f1;
                        x1 = hi - Ratio * (hi - lo);
                        f1 = Gap(shape, p, q, radius, direction, x1, out _, out _);
                    }
                    else
                    {
                        lo = x1;
                        x1 = x2;
                        f1 = f2;
                        x2 = lo + Ratio * (hi - lo);
                        f2 = Gap(shape, p, q, radius, direction, x2, out _, out _);
                    }
                }
                if (inside < 0)
                {
                    return SweepResult.Miss;
                }
            }
            double outside = 0;
            for (int i = 0; i < 80 && inside - outside > 1e-9; i++)
            {
                double mid = (outside + inside) * 0.5;
                if (Gap(shape, p, q, radius, direction, mid, out _, out _) <= 0)
                {
                    inside = mid;
                }
                else
                {
                    outside = mid;
                }
            }
            distance = outside;
            Contact(shape, p, q, radius, direction, outside, out point, out normal);
            return SweepResult.Hit;
        }

        // Contact point on the shape's surface and the normal pointing from the shape towards the query.
        static void Contact(in PhysicsShape shape, D3 p, D3 q, double radius, D3 direction, double t, out D3 point, out D3 normal)
        {
            Gap(shape, p, q, radius, direction, t, out D3 onQuery, out D3 onCore);
            D3 apart = onQuery - onCore;
            double length = apart.Length;
            normal = length > 1e-7 ? apart * (1 / length) : shape.FaceNormal(onCore, -direction);
            point = onCore + normal * shape.Radius;
        }
    }
}
