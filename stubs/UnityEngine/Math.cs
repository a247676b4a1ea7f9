// Stand-in for the Unity engine's math (UnityEngine.CoreModule): vectors, quaternions, matrices,
// bounds, planes and the frustum test. Real math, handed on to System.Numerics; Unity's matrices act
// on column vectors, so a Matrix4x4 keeps the transpose of its System.Numerics counterpart.
using System;
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;

        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Math.Max(a.x, b.x), Math.Max(a.y, b.y), Math.Max(a.z, b.z));

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

        public static implicit operator N.Vector3(Vector3 v) => new N.Vector3(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);

        /// <summary>
        /// Components print unrounded; Unity's Vector3.ToString rounds each one to a fixed number
        /// of decimals.
        /// </summary>
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }

    public struct Vector4
    {
        public float x, y, z, w;

        public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    }

    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        private Quaternion(N.Quaternion q) { x = q.X; y = q.Y; z = q.Z; w = q.W; }

        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);

        // Unity's order: z first, then x, then y, in degrees
        public static Quaternion Euler(float x, float y, float z)
        {
            const float d = (float)(Math.PI / 180.0);
            return new Quaternion(N.Quaternion.CreateFromYawPitchRoll(y * d, x * d, z * d));
        }

        internal N.Quaternion Num => new N.Quaternion(x, y, z, w);

        public static Quaternion Inverse(Quaternion q) => new Quaternion(N.Quaternion.Inverse(q.Num));

        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.Num * b.Num);
        public static Vector3 operator *(Quaternion q, Vector3 v) => N.Vector3.Transform(v, q.Num);
    }

    public struct Matrix4x4
    {
        private N.Matrix4x4 m_t;   // the transpose: System.Numerics acts on row vectors

        private Matrix4x4(N.Matrix4x4 t) { m_t = t; }

        public static Matrix4x4 identity => new Matrix4x4(N.Matrix4x4.Identity);

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            return new Matrix4x4(N.Matrix4x4.CreateScale(s) * N.Matrix4x4.CreateFromQuaternion(q.Num) * N.Matrix4x4.CreateTranslation(pos));
        }

        public static Matrix4x4 Translate(Vector3 v) => new Matrix4x4(N.Matrix4x4.CreateTranslation(v));

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new Matrix4x4(b.m_t * a.m_t);

        public Vector3 MultiplyPoint3x4(Vector3 p) => N.Vector3.Transform(p, m_t);
        public Vector3 MultiplyVector(Vector3 v) => N.Vector3.TransformNormal(v, m_t);

        public Matrix4x4 inverse
        {
            get
            {
                N.Matrix4x4 inv;
                return N.Matrix4x4.Invert(m_t, out inv) ? new Matrix4x4(inv) : default(Matrix4x4);
            }
        }

        public Matrix4x4 transpose => new Matrix4x4(N.Matrix4x4.Transpose(m_t));
        public float determinant => m_t.GetDeterminant();
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 extents;

        public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

        public Vector3 size => extents * 2f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        public void Encapsulate(Vector3 p)
        {
            Vector3 lo = Vector3.Min(min, p), hi = Vector3.Max(max, p);
            center = (lo + hi) * 0.5f;
            extents = (hi - lo) * 0.5f;
        }
    }

    public struct Plane
    {
        public Vector3 normal;
        public float distance;

        public Plane(Vector3 inNormal, Vector3 inPoint)
        {
            normal = inNormal.normalized;
            distance = -Vector3.Dot(normal, inPoint);
        }
    }

    public static class Mathf
    {
        public static int Clamp(int v, int min, int max) => v < min ? min : (v > max ? max : v);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
    }

    public static class GeometryUtility
    {
        // near, far, left, right, bottom, top; each normal points into the frustum
        public static Plane[] CalculateFrustumPlanes(Camera cam)
        {
            Transform t = cam.transform;
            Vector3 p = t.position, f = t.rotation * new Vector3(0f, 0f, 1f);
            Vector3 r = t.rotation * new Vector3(1f, 0f, 0f), u = t.rotation * new Vector3(0f, 1f, 0f);
            double v = cam.fieldOfView * Math.PI / 360.0, h = Math.Atan(Math.Tan(v) * cam.aspect);
            float cv = (float)Math.Cos(v), sv = (float)Math.Sin(v), ch = (float)Math.Cos(h), sh = (float)Math.Sin(h);
            // The planes come back as near, far, left, right, bottom, top; Unity returns left,
            // right, bottom, top, near, far, so code that picks one plane by index gets a
            // different plane here.
            return new[]
            {
                new Plane(f, p + f * cam.nearClipPlane), new Plane(-f, p + f * cam.farClipPlane),
                new Plane(r * ch + f * sh, p), new Plane(-r * ch + f * sh, p),
                new Plane(u * cv + f * sv, p), new Plane(-u * cv + f * sv, p)
            };
        }

        public static bool TestPlanesAABB(Plane[] planes, Bounds b)
        {
            foreach (Plane pl in planes)
            {
                Vector3 n = pl.normal, e = b.extents;
                float reach = Math.Abs(n.x) * e.x + Math.Abs(n.y) * e.y + Math.Abs(n.z) * e.z;
                if (Vector3.Dot(n, b.center) + pl.distance + reach < 0f) return false;
            }
            return true;
        }
    }
}
