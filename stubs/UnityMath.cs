// Stand-in for Unity's value types (UnityEngine): vectors, rectangles, bounds, colours, rotation
// and 4x4 matrices, with the arithmetic Unity gives them.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }

        public float sqrMagnitude => x * x + y * y;
        public Vector2 normalized
        {
            get
            {
                var m = (float)Math.Sqrt(sqrMagnitude);
                return m > 1e-5f ? this / m : new Vector2(0f, 0f);
            }
        }

        public static float Dot(Vector2 a, Vector2 b) => a.x * b.x + a.y * b.y;
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a - b).sqrMagnitude);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);

        /// <summary>
        /// Prints at most two decimals and drops trailing zeros, as (1, 2.5), whereas Unity prints
        /// a fixed number of decimals.
        /// </summary>
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new(0f, 0f, 0f);
        public static Vector3 one => new(1f, 1f, 1f);
        public static Vector3 up => new(0f, 1f, 0f);

        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);

        public void Normalize()
        {
            var m = magnitude;
            this = m > 1e-5f ? this / m : zero;
        }

        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

        public static Quaternion identity => new(0f, 0f, 0f, 1f);

        /// <summary>Degrees; Unity turns about z, then x, then y.</summary>
        public static Quaternion Euler(float x, float y, float z)
        {
            Quaternion Axis(float deg, float ax, float ay, float az)
            {
                var h = deg * Mathf.Deg2Rad / 2f;
                var s = (float)Math.Sin(h);
                return new Quaternion(ax * s, ay * s, az * s, (float)Math.Cos(h));
            }
            return Axis(y, 0f, 1f, 0f) * Axis(x, 1f, 0f, 0f) * Axis(z, 0f, 0f, 1f);
        }

        public static Quaternion operator *(Quaternion a, Quaternion b) => new(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y - a.x * b.z + a.y * b.w + a.z * b.x,
            a.w * b.z + a.x * b.y - a.y * b.x + a.z * b.w,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    }

    public struct Matrix4x4
    {
        // Row-major: m[row * 4 + column].
        private float[] _m;

        private Matrix4x4(float[] m) => _m = m;

        /// <summary>
        /// A default Matrix4x4 has no array and reads as the identity here, while Unity's default
        /// matrix is all zeros.
        /// </summary>
        private float this[int r, int c] => (_m ?? Identity())[r * 4 + c];

        private static float[] Identity() => new float[] { 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1 };

        public static Matrix4x4 identity => new(Identity());

        public static Matrix4x4 Scale(Vector3 s) => new(new[] { s.x, 0, 0, 0, 0, s.y, 0, 0, 0, 0, s.z, 0, 0, 0, 0, 1f });

        /// <summary>Translation, rotation and scale: scaled first, then turned, then moved.</summary>
        public static Matrix4x4 TRS(Vector3 t, Quaternion q, Vector3 s)
        {
            float x = q.x, y = q.y, z = q.z, w = q.w;
            return new(new[]
            {
                (1 - 2 * (y * y + z * z)) * s.x, 2 * (x * y - z * w) * s.y, 2 * (x * z + y * w) * s.z, t.x,
                2 * (x * y + z * w) * s.x, (1 - 2 * (x * x + z * z)) * s.y, 2 * (y * z - x * w) * s.z, t.y,
                2 * (x * z - y * w) * s.x, 2 * (y * z + x * w) * s.y, (1 - 2 * (x * x + y * y)) * s.z, t.z,
                0, 0, 0, 1f,
            });
        }

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b)
        {
            var m = new float[16];
            for (var r = 0; r < 4; r++)
                for (var c = 0; c < 4; c++)
                    for (var k = 0; k < 4; k++)
                        m[r * 4 + c] += a[r, k] * b[k, c];
            return new Matrix4x4(m);
        }

        public Vector3 MultiplyPoint3x4(Vector3 p) => new(
            this[0, 0] * p.x + this[0, 1] * p.y + this[0, 2] * p.z + this[0, 3],
            this[1, 0] * p.x + this[1, 1] * p.y + this[1, 2] * p.z + this[1, 3],
            this[2, 0] * p.x + this[2, 1] * p.y + this[2, 2] * p.z + this[2, 3]);

        /// <summary>The inverse of an affine matrix (what GUI.matrix always is).</summary>
        public Matrix4x4 inverse
        {
            get
            {
                float a = this[0, 0], b = this[0, 1], c = this[0, 2], d = this[1, 0], e = this[1, 1], f = this[1, 2], g = this[2, 0], h = this[2, 1], i = this[2, 2];
                var det = a * (e * i - f * h) - b * (d * i - f * g) + c * (d * h - e * g);
                var r = new[]
                {
                    (e * i - f * h) / det, (c * h - b * i) / det, (b * f - c * e) / det, 0,
                    (f * g - d * i) / det, (a * i - c * g) / det, (c * d - a * f) / det, 0,
                    (d * h - e * g) / det, (b * g - a * h) / det, (a * e - b * d) / det, 0,
                    0, 0, 0, 1f,
                };
                var inv = new Matrix4x4(r);
                var t = inv.MultiplyPoint3x4(new Vector3(this[0, 3], this[1, 3], this[2, 3]));
                r[3] = -t.x;
                r[7] = -t.y;
                r[11] = -t.z;
                return inv;
            }
        }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white => new(1f, 1f, 1f);
        public static Color black => new(0f, 0f, 0f);

        /// <summary>
        /// Drops trailing zeros, whereas Unity prints each channel with three fixed decimals, as
        /// RGBA(1.000, 0.500, 0.000, 1.000).
        /// </summary>
        public override string ToString() => $"RGBA({r:0.##}, {g:0.##}, {b:0.##}, {a:0.##})";
    }

    public struct Rect
    {
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new(x + width / 2f, y + height / 2f);

        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;

        /// <summary>
        /// Gives (x, y, widthxheight), whereas Unity writes the labelled form (x:…, y:…, width:…,
        /// height:…).
        /// </summary>
        public override string ToString() => $"({x:0.#}, {y:0.#}, {width:0.#}x{height:0.#})";
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            extents = size / 2f;
        }

        public Vector3 size => new(extents.x * 2f, extents.y * 2f, extents.z * 2f);
        private Vector3 min => center - extents;
        private Vector3 max => center + extents;

        public void Encapsulate(Bounds other)
        {
            Vector3 lo = min, hi = max, olo = other.min, ohi = other.max;
            var newMin = new Vector3(Math.Min(lo.x, olo.x), Math.Min(lo.y, olo.y), Math.Min(lo.z, olo.z));
            var newMax = new Vector3(Math.Max(hi.x, ohi.x), Math.Max(hi.y, ohi.y), Math.Max(hi.z, ohi.z));
            center = (newMin + newMax) / 2f;
            extents = (newMax - newMin) / 2f;
        }

        /// <summary>Grows the whole size by the amount, so each side moves out by half of it.</summary>
        public void Expand(float amount) => extents += new Vector3(amount / 2f, amount / 2f, amount / 2f);

        public bool Contains(Vector3 p) =>
            p.x >= min.x && p.x <= max.x && p.y >= min.y && p.y <= max.y && p.z >= min.z && p.z <= max.z;
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)(Math.PI / 180.0);
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        // Unity rounds halves to even, as Math.Round does.
        public static int RoundToInt(float f) => (int)Math.Round(f);
        public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
    }
}
