// Stand-in for the Unity engine's math types: the members this project calls, computed for real
// with the engine's conventions (left-handed, y up, +z forward, matrices on column vectors).
// System.Numerics does the work.
using System.Globalization;
using Num = System.Numerics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);

        public static Vector3 operator +(Vector3 a, Vector3 b) => From(a.N + b.N);
        public static Vector3 operator -(Vector3 a, Vector3 b) => From(a.N - b.N);
        public static Vector3 operator -(Vector3 a) => From(-a.N);
        public static Vector3 operator *(Vector3 a, float d) => From(a.N * d);
        public static Vector3 Scale(Vector3 a, Vector3 b) => From(a.N * b.N);

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);

        internal Num.Vector3 N => new Num.Vector3(x, y, z);
        internal static Vector3 From(Num.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        // The rotation that turns +z onto forward and keeps +y as near to upwards as it can

        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // A zero forward normalises to NaN here, where Unity logs a message and returns the
            // identity.
            Num.Vector3 f = Num.Vector3.Normalize(forward.N);
            Num.Vector3 r = Num.Vector3.Normalize(Num.Vector3.Cross(upwards.N, f));
            Num.Vector3 u = Num.Vector3.Cross(f, r);
            var q = Num.Quaternion.CreateFromRotationMatrix(new Num.Matrix4x4(
                r.X, r.Y, r.Z, 0f, u.X, u.Y, u.Z, 0f, f.X, f.Y, f.Z, 0f, 0f, 0f, 0f, 1f));
            return new Quaternion(q.X, q.Y, q.Z, q.W);
        }

        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(Num.Vector3.Transform(v.N, q.N));

        internal Num.Quaternion N => new Num.Quaternion(x, y, z, w);
    }

    // Kept as the transposed System.Numerics matrix, which works on row vectors: a * b still
    // applies b first, as in the engine

    public struct Matrix4x4
    {
        readonly Num.Matrix4x4 m;

        Matrix4x4(Num.Matrix4x4 m)
        {
            this.m = m;
        }

        public static Matrix4x4 TRS(Vector3 position, Quaternion rotation, Vector3 scale) =>
            new Matrix4x4(Num.Matrix4x4.CreateScale(scale.N) * Num.Matrix4x4.CreateFromQuaternion(rotation.N) *
                          Num.Matrix4x4.CreateTranslation(position.N));

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b.m * a.m);

        public Matrix4x4 inverse
        {
            get
            {
                Num.Matrix4x4.Invert(m, out Num.Matrix4x4 inverted);
                return new Matrix4x4(inverted);
            }
        }

        public Vector3 MultiplyPoint3x4(Vector3 point) => Vector3.From(Num.Vector3.Transform(point.N, m));
    }

    public struct Bounds
    {
        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size * 0.5f;
        }

        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }
        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 point)
        {
            Num.Vector3 low = Num.Vector3.Min(min.N, point.N), high = Num.Vector3.Max(max.N, point.N);
            center = Vector3.From((low + high) * 0.5f);
            extents = Vector3.From((high - low) * 0.5f);
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => System.Math.Min(a, b);
        public static float Max(float a, float b) => System.Math.Max(a, b);
        /// <summary>
        /// An empty array throws here, from Enumerable.Max, where Unity's Mathf.Max returns 0.
        /// </summary>
        public static float Max(params float[] values) => System.Linq.Enumerable.Max(values);
    }
}
