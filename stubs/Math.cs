// A plain stand-in of the engine (UnityEngine) for running the script outside it: vectors, colours, matrices and bounds.
using System;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b)
        {
            return new Vector2(a.x + b.x, a.y + b.y);
        }

        public static Vector2 operator /(Vector2 a, float d)
        {
            return new Vector2(a.x / d, a.y / d);
        }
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

        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public static Vector3 one { get { return new Vector3(1, 1, 1); } }
        public static Vector3 up { get { return new Vector3(0, 1, 0); } }

        public float magnitude { get { return (float)Math.Sqrt(Dot(this, this)); } }

        public Vector3 normalized
        {
            get
            {
                var length = magnitude;
                return length > 1e-5f ? this / length : zero;
            }
        }

        public static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        }

        public static float Dot(Vector3 a, Vector3 b)
        {
            return a.x * b.x + a.y * b.y + a.z * b.z;
        }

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

        public static Vector3 operator /(Vector3 a, float d)
        {
            return new Vector3(a.x / d, a.y / d, a.z / d);
        }

        /// <summary>
        /// Compares each component exactly. Unity's == treats vectors less than about 1e-5 apart as
        /// equal, while its Equals is exact, as here.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b)
        {
            return a.x == b.x && a.y == b.y && a.z == b.z;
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

        /// <summary>
        /// Prints the components in full, where Unity rounds each to a fixed few decimals.
        /// </summary>
        public override string ToString()
        {
            return $"({x}, {y}, {z})";
        }
    }

    public struct Vector4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Vector4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        /// <summary>
        /// t is not clamped here, while Unity's Color.Lerp clamps it to 0..1.
        /// </summary>
        public static Color Lerp(Color a, Color b, float t)
        {
            return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
        }
    }

    // Column-major, in the engine's field order (mRowColumn).
    public struct Matrix4x4
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public static Matrix4x4 identity { get { return new Matrix4x4 { m00 = 1, m11 = 1, m22 = 1, m33 = 1 }; } }

        public static Matrix4x4 Translate(Vector3 vector)
        {
            var matrix = identity;
            matrix.m03 = vector.x;
            matrix.m13 = vector.y;
            matrix.m23 = vector.z;
            return matrix;
        }

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            float[] a = lhs.Columns(), b = rhs.Columns(), product = new float[16];
            for (int column = 0; column < 4; ++column)
            {
                for (int row = 0; row < 4; ++row)
                {
                    for (int k = 0; k < 4; ++k)
                    {
                        product[column * 4 + row] += a[k * 4 + row] * b[column * 4 + k];
                    }
                }
            }
            return FromColumns(product);
        }

        public Vector3 MultiplyPoint(Vector3 point)
        {
            var m = Columns();
            float w = m[3] * point.x + m[7] * point.y + m[11] * point.z + m[15];
            return new Vector3(
                m[0] * point.x + m[4] * point.y + m[8] * point.z + m[12],
                m[1] * point.x + m[5] * point.y + m[9] * point.z + m[13],
                m[2] * point.x + m[6] * point.y + m[10] * point.z + m[14]) / w;
        }

        float[] Columns()
        {
            return new[] { m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33 };
        }

        static Matrix4x4 FromColumns(float[] m)
        {
            return new Matrix4x4
            {
                m00 = m[0], m10 = m[1], m20 = m[2], m30 = m[3],
                m01 = m[4], m11 = m[5], m21 = m[6], m31 = m[7],
                m02 = m[8], m12 = m[9], m22 = m[10], m32 = m[11],
                m03 = m[12], m13 = m[13], m23 = m[14], m33 = m[15]
            };
        }
    }

    public struct Bounds
    {
        public Vector3 center { get; set; }
        public Vector3 extents { get; set; }

        public Vector3 min
        {
            get { return center - extents; }
            set { SetMinMax(value, max); }
        }

        public Vector3 max
        {
            get { return center + extents; }
            set { SetMinMax(min, value); }
        }

        void SetMinMax(Vector3 min, Vector3 max)
        {
            extents = (max - min) * 0.5f;
            center = min + extents;
        }
    }

    public struct BoneWeight
    {
        public float weight0;
        public float weight1;
        public float weight2;
        public float weight3;
        public int boneIndex0;
        public int boneIndex1;
        public int boneIndex2;
        public int boneIndex3;
    }

    public static class Mathf
    {
        public static int CeilToInt(float f)
        {
            return (int)Math.Ceiling(f);
        }

        public static int Clamp(int value, int min, int max)
        {
            return Math.Min(Math.Max(value, min), max);
        }

        // NaN gives b, as a comparison does.
        public static float Max(float a, float b)
        {
            return a > b ? a : b;
        }
    }

    public static class Random
    {
        static readonly System.Random s_random = new System.Random();

        public static float value { get { return (float)s_random.NextDouble(); } }

        public static float Range(float minInclusive, float maxInclusive)
        {
            return minInclusive + value * (maxInclusive - minInclusive);
        }
    }
}
