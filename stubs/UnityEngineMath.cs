// Stand-in for the Unity engine's math types: Vector3, Quaternion, Bounds and Mathf, the rotations handed
// to System.Numerics.
using System.Globalization;
using Numerics = System.Numerics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero { get { return new Vector3(0f, 0f, 0f); } }

        public static Vector3 one { get { return new Vector3(1f, 1f, 1f); } }

        public static Vector3 right { get { return new Vector3(1f, 0f, 0f); } }

        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }

        public static Vector3 forward { get { return new Vector3(0f, 0f, 1f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        }

        public static Vector3 operator *(Vector3 a, float d)
        {
            return new Vector3(a.x * d, a.y * d, a.z * d);
        }

        public static Vector3 operator *(float d, Vector3 a)
        {
            return a * d;
        }

        // Unity compares vectors within a small tolerance
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            return (a - b).sqrMagnitude < 1e-10f;
        }

        public static bool operator !=(Vector3 a, Vector3 b)
        {
            return !(a == b);
        }

        public override bool Equals(object other)
        {
            return other is Vector3 vector && this == vector;
        }

        public override int GetHashCode()
        {
            return (x, y, z).GetHashCode();
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
        }

        internal static Vector3 Scale(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        }

        internal static Vector3 Divide(Vector3 a, Vector3 b)
        {
            return new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);
        }

        internal Numerics.Vector3 ToNumerics()
        {
            return new Numerics.Vector3(x, y, z);
        }

        internal static Vector3 From(Numerics.Vector3 vector)
        {
            return new Vector3(vector.X, vector.Y, vector.Z);
        }
    }

    public struct Quaternion
    {
        private readonly Numerics.Quaternion value;

        private Quaternion(Numerics.Quaternion value)
        {
            this.value = value;
        }

        public static Quaternion identity { get { return new Quaternion(Numerics.Quaternion.Identity); } }

        public static Quaternion operator *(Quaternion a, Quaternion b)
        {
            return new Quaternion(a.value * b.value);
        }

        public static Vector3 operator *(Quaternion rotation, Vector3 point)
        {
            return Vector3.From(Numerics.Vector3.Transform(point.ToNumerics(), rotation.value));
        }

        public static Quaternion Inverse(Quaternion rotation)
        {
            return new Quaternion(Numerics.Quaternion.Inverse(rotation.value));
        }

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            return new Quaternion(Numerics.Quaternion.CreateFromAxisAngle(
                Numerics.Vector3.Normalize(axis.ToNumerics()), angle * System.MathF.PI / 180f));
        }

        // Turns the z axis onto forward and the y axis towards upwards
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // A zero forward, or one parallel to upwards, gives a zero vector that Normalize turns
            // into NaN here, so the rotation comes out NaN; Unity's LookRotation returns the
            // identity for a zero forward instead.
            var z = Numerics.Vector3.Normalize(forward.ToNumerics());
            var x = Numerics.Vector3.Normalize(Numerics.Vector3.Cross(upwards.ToNumerics(), z));
            var y = Numerics.Vector3.Cross(z, x);
            return new Quaternion(Numerics.Quaternion.CreateFromRotationMatrix(new Numerics.Matrix4x4(
                x.X, x.Y, x.Z, 0f, y.X, y.Y, y.Z, 0f, z.X, z.Y, z.Z, 0f, 0f, 0f, 0f, 1f)));
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2}, {3:F2})",
                value.X, value.Y, value.Z, value.W);
        }
    }

    public struct Bounds
    {
        private Vector3 min;
        private Vector3 max;

        public Bounds(Vector3 center, Vector3 size)
        {
            min = center - size * 0.5f;
            max = center + size * 0.5f;
        }

        public Vector3 center { get { return (min + max) * 0.5f; } }

        public Vector3 size { get { return max - min; } }

        public Vector3 extents { get { return size * 0.5f; } }

        public void Encapsulate(Vector3 point)
        {
            min = new Vector3(Mathf.Min(min.x, point.x), Mathf.Min(min.y, point.y), Mathf.Min(min.z, point.z));
            max = new Vector3(Mathf.Max(max.x, point.x), Mathf.Max(max.y, point.y), Mathf.Max(max.z, point.z));
        }

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }
    }

    public static class Mathf
    {
        public static float Min(float a, float b)
        {
            // With a NaN argument this gives NaN, as System.Math.Min does, while Unity's Mathf.Min
            // returns a < b ? a : b and so the second argument; Max differs the same way.
            return System.Math.Min(a, b);
        }

        public static float Max(float a, float b)
        {
            return System.Math.Max(a, b);
        }

        public static float Clamp(float value, float min, float max)
        {
            // A min above max makes System.Math.Clamp throw ArgumentException, while Unity's
            // Mathf.Clamp returns without throwing.
            return System.Math.Clamp(value, min, max);
        }

        public static float Abs(float value)
        {
            return System.Math.Abs(value);
        }
    }
}
