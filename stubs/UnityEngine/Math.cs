// Stand-in for the Unity engine's math types: plain structs that really compute, with only the
// members the plug-in and its example call. Matrices follow Unity's convention (column vectors,
// mRC = row R, column C); System.Numerics does the work.
using System;
using N = System.Numerics;

namespace UnityEngine
{
	public struct Vector2
	{
		public float x, y;
		public Vector2(float x, float y) { this.x = x; this.y = y; }
		public void Set(float newX, float newY) { x = newX; y = newY; }
	}

	public struct Vector3
	{
		public float x, y, z;
		public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
		public Vector3(float x, float y) : this(x, y, 0) { }
		public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
		public static Vector3 one { get { return new Vector3(1, 1, 1); } }
		public static float Distance(Vector3 a, Vector3 b) { return N.Vector3.Distance(a.n, b.n); }
		public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }
		public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
		public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
		internal N.Vector3 n { get { return new N.Vector3(x, y, z); } }
	}

	public struct Quaternion
	{
		public float x, y, z, w;
		public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
		public static Quaternion identity { get { return new Quaternion(0, 0, 0, 1); } }
		public static Quaternion AngleAxis(float angle, Vector3 axis)
		{
			return From(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis.n), angle * MathF.PI / 180));
		}
		public static Quaternion Inverse(Quaternion q) { return From(N.Quaternion.Inverse(q.n)); }
		public static Quaternion operator *(Quaternion a, Quaternion b) { return From(a.n * b.n); }
		internal N.Quaternion n { get { return new N.Quaternion(x, y, z, w); } }
		internal static Quaternion From(N.Quaternion q) { return new Quaternion(q.X, q.Y, q.Z, q.W); }
	}

	public struct Matrix4x4
	{
		// Row-vector form of the same matrix, as System.Numerics keeps it: the transpose of Unity's.
		internal N.Matrix4x4 n;
		public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
		{
			return new Matrix4x4 { n = N.Matrix4x4.CreateScale(s.n) * N.Matrix4x4.CreateFromQuaternion(q.n) * N.Matrix4x4.CreateTranslation(pos.n) };
		}
		public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) { return new Matrix4x4 { n = b.n * a.n }; }
		public Matrix4x4 inverse { get { N.Matrix4x4 i; N.Matrix4x4.Invert(n, out i); return new Matrix4x4 { n = i }; } }
		/// <summary>
		/// N.Vector3.Transform applies the matrix without dividing by w, unlike Unity's
		/// MultiplyPoint, which divides; the two agree for affine matrices such as the ones TRS
		/// builds.
		/// </summary>
		public Vector3 MultiplyPoint(Vector3 p) { var r = N.Vector3.Transform(p.n, n); return new Vector3(r.X, r.Y, r.Z); }
		public float m00 { get { return n.M11; } }
		public float m10 { get { return n.M12; } }
		public float m20 { get { return n.M13; } }
		public float m30 { get { return n.M14; } }
		public float m01 { get { return n.M21; } }
		public float m11 { get { return n.M22; } }
		public float m21 { get { return n.M23; } }
		public float m31 { get { return n.M24; } }
		public float m02 { get { return n.M31; } }
		public float m12 { get { return n.M32; } }
		public float m22 { get { return n.M33; } }
		public float m32 { get { return n.M34; } }
		public float m03 { get { return n.M41; } }
		public float m13 { get { return n.M42; } }
		public float m23 { get { return n.M43; } }
		public float m33 { get { return n.M44; } }
	}

	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
		public Vector2 center { get { return new Vector2(x + width / 2, y + height / 2); } }
		public bool Overlaps(Rect other)
		{
			return other.x + other.width > x && other.x < x + width && other.y + other.height > y && other.y < y + height;
		}
	}

	public struct Bounds
	{
		public Vector3 center, size;
		public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
	}

	public struct Color
	{
		public float r, g, b, a;
		public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
	}
}
