// Stand-in for the parts of the Unity engine that the mod calls: plain math types, a seeded
// random source, and a clock that the stand-in world advances by one 0.05 s step per tick.
using System;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// Only a null reference is false here; Unity's operator also returns false for an object
        /// that has been destroyed.
        /// </summary>
        public static implicit operator bool(Object _object) => !ReferenceEquals(_object, null);
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float _x, float _y, float _z)
        {
            x = _x;
            y = _y;
            z = _z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => MathF.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1E-05f ? this / magnitude : zero;

        public static float Distance(Vector3 _a, Vector3 _b) => (_a - _b).magnitude;

        public static Vector3 operator +(Vector3 _a, Vector3 _b) => new Vector3(_a.x + _b.x, _a.y + _b.y, _a.z + _b.z);
        public static Vector3 operator -(Vector3 _a, Vector3 _b) => new Vector3(_a.x - _b.x, _a.y - _b.y, _a.z - _b.z);
        public static Vector3 operator *(Vector3 _a, float _d) => new Vector3(_a.x * _d, _a.y * _d, _a.z * _d);
        public static Vector3 operator /(Vector3 _a, float _d) => new Vector3(_a.x / _d, _a.y / _d, _a.z / _d);

        public override string ToString() => $"({x:0.0}, {y:0.0}, {z:0.0})";
    }

    public struct Vector2
    {
        public float x;
        public float y;
    }

    /// <summary>
    /// Holds Euler angles in degrees and rotates as Unity does: about z, then x, then y.
    /// </summary>
    public struct Quaternion
    {
        private float _x;
        private float _y;
        private float _z;

        public static Quaternion Euler(float _x, float _y, float _z) => new Quaternion { _x = _x, _y = _y, _z = _z };

        public static Vector3 operator *(Quaternion _rotation, Vector3 _v)
        {
            float sin = MathF.Sin(_rotation._z * MathF.PI / 180f), cos = MathF.Cos(_rotation._z * MathF.PI / 180f);
            _v = new Vector3(_v.x * cos - _v.y * sin, _v.x * sin + _v.y * cos, _v.z);
            sin = MathF.Sin(_rotation._x * MathF.PI / 180f);
            cos = MathF.Cos(_rotation._x * MathF.PI / 180f);
            _v = new Vector3(_v.x, _v.y * cos - _v.z * sin, _v.y * sin + _v.z * cos);
            sin = MathF.Sin(_rotation._y * MathF.PI / 180f);
            cos = MathF.Cos(_rotation._y * MathF.PI / 180f);
            return new Vector3(_v.x * cos + _v.z * sin, _v.y, -_v.x * sin + _v.z * cos);
        }
    }

    public struct Bounds
    {
        private readonly Vector3 _min;
        private readonly Vector3 _max;

        public Bounds(Vector3 _center, Vector3 _size)
        {
            _min = _center - _size / 2f;
            _max = _center + _size / 2f;
        }

        public bool Contains(Vector3 _point) =>
            _point.x >= _min.x && _point.x <= _max.x
            && _point.y >= _min.y && _point.y <= _max.y
            && _point.z >= _min.z && _point.z <= _max.z;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public static Color white => new Color { r = 1f, g = 1f, b = 1f, a = 1f };
    }

    public static class Mathf
    {
        public static float Abs(float _f) => MathF.Abs(_f);
        public static float Sqrt(float _f) => MathF.Sqrt(_f);
        public static float Pow(float _f, float _p) => MathF.Pow(_f, _p);
        public static float Min(float _a, float _b) => MathF.Min(_a, _b);
        public static float Max(float _a, float _b) => MathF.Max(_a, _b);
        public static float Clamp(float _value, float _min, float _max) => _value < _min ? _min : _value > _max ? _max : _value;
        public static float Clamp01(float _value) => Clamp(_value, 0f, 1f);

        /// <summary>
        /// Halves go to the even neighbour, as in Unity.
        /// </summary>
        public static int RoundToInt(float _f) => (int)MathF.Round(_f, MidpointRounding.ToEven);
    }

    /// <summary>
    /// One seeded source for every roll, so a run repeats exactly for one seed.
    /// </summary>
    public static class Random
    {
        private static System.Random _random = new System.Random(0);

        /// <summary>
        /// NextDouble never returns 1, while Unity's Random.value can return 1 as well as 0.
        /// </summary>
        public static float value => (float)_random.NextDouble();

        public static void InitState(int _seed)
        {
            _random = new System.Random(_seed);
        }
    }

    /// <summary>
    /// Counts world ticks; each is one AI step of 0.05 s.
    /// </summary>
    public static class Time
    {
        public const float STEP = 0.05f;

        public static int frameCount { get; private set; }
        public static float time => frameCount * STEP;
        /// <summary>
        /// Unity's counts real seconds since startup; this stub returns the simulated tick time.
        /// </summary>
        public static float realtimeSinceStartup => time;

        internal static void Advance()
        {
            frameCount++;
        }
    }

    public static class Debug
    {
        public static void LogWarning(object _message)
        {
            // Unity sends warnings to its log; this stub prints them to the console with a WRN
            // prefix.
            Console.WriteLine("WRN " + _message);
        }
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute
    {
    }
}
