// Stand-in for the Unity engine, which is not rebuilt here: only the members that the plug-in and the
// other stand-ins call. The vector math hands on to System.Numerics; Time.unscaledTime moves only when
// whatever plays the engine's frame loop (the example, or a test) advances it.
using System;
using System.Globalization;
using Num = System.Numerics;

namespace UnityEngine
{
    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Abs(float f) => Math.Abs(f);
        public static float InverseLerp(float a, float b, float value) => a == b ? 0f : Clamp01((value - a) / (b - a));
        public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    }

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

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float sqrMagnitude => Numerics.LengthSquared();
        /// <summary>
        /// Normalizing a zero vector gives NaN components here, whereas Unity returns the zero
        /// vector for very short vectors.
        /// </summary>
        public Vector3 normalized => From(Num.Vector3.Normalize(Numerics));

        public static float Distance(Vector3 a, Vector3 b) => Num.Vector3.Distance(a.Numerics, b.Numerics);
        public static Vector3 operator +(Vector3 a, Vector3 b) => From(a.Numerics + b.Numerics);
        public static Vector3 operator -(Vector3 a, Vector3 b) => From(a.Numerics - b.Numerics);
        public static Vector3 operator *(Vector3 a, float d) => From(a.Numerics * d);

        public override string ToString()
            => string.Format(CultureInfo.InvariantCulture, "({0:F4}, {1:F4}, {2:F4})", x, y, z);

        internal Num.Vector3 Numerics => new Num.Vector3(x, y, z);
        internal static Vector3 From(Num.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    public struct Quaternion
    {
        internal Num.Quaternion Numerics;

        internal Quaternion(Num.Quaternion numerics) => Numerics = numerics;

        /// <summary>
        /// Degrees, applied z first, then x, then y, as the engine does.
        /// </summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            const float radians = (float)(Math.PI / 180.0);
            return new Quaternion(Num.Quaternion.CreateFromYawPitchRoll(y * radians, x * radians, z * radians));
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.Numerics * b.Numerics);
        public static Vector3 operator *(Quaternion q, Vector3 v) => Vector3.From(Num.Vector3.Transform(v.Numerics, q.Numerics));
    }

    public class Transform
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = new Quaternion(Num.Quaternion.Identity);
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);
        public Vector3 up => rotation * new Vector3(0f, 1f, 0f);

        public Vector3 InverseTransformDirection(Vector3 direction)
            => new Quaternion(Num.Quaternion.Inverse(rotation.Numerics)) * direction;
    }

    public static class Time
    {
        /// <summary>
        /// Settable here so the frame loop can advance it; in Unity it is read-only and set by the
        /// engine.
        /// </summary>
        public static float unscaledTime { get; set; }
    }

    public class MonoBehaviour
    {
        public Transform transform { get; } = new Transform();
    }
}
