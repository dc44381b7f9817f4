// Stand-in of UnityEngine.Matrix4x4: a column-major 4x4 transform matrix (mRowColumn), with Unity's constructors and products.
using System;

namespace UnityEngine
{
    public partial struct Matrix4x4 : IEquatable<Matrix4x4>
    {
        public float m00, m10, m20, m30;
        public float m01, m11, m21, m31;
        public float m02, m12, m22, m32;
        public float m03, m13, m23, m33;

        public float this[int row, int column]
        {
            get { return this[row + column * 4]; }
            set { this[row + column * 4] = value; }
        }

        // Elements in memory order: index = row + 4 * column.
        public float this[int index]
        {
            get
            {
                switch (index)
                {
                    case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30;
                    case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31;
                    case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32;
                    case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
            set
            {
                switch (index)
                {
                    case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break;
                    case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break;
                    case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break;
                    case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break;
                    default: throw new IndexOutOfRangeException("Invalid matrix index!");
                }
            }
        }

        public static Matrix4x4 identity => new Matrix4x4 { m00 = 1f, m11 = 1f, m22 = 1f, m33 = 1f };

        public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
        {
            var r = new Matrix4x4();
            for (int row = 0; row < 4; row++)
                for (int column = 0; column < 4; column++)
                    r[row, column] = lhs[row, 0] * rhs[0, column] + lhs[row, 1] * rhs[1, column] + lhs[row, 2] * rhs[2, column] + lhs[row, 3] * rhs[3, column];
            return r;
        }

        public static Vector4 operator *(Matrix4x4 lhs, Vector4 vector)
        {
            return new Vector4(
                lhs.m00 * vector.x + lhs.m01 * vector.y + lhs.m02 * vector.z + lhs.m03 * vector.w,
                lhs.m10 * vector.x + lhs.m11 * vector.y + lhs.m12 * vector.z + lhs.m13 * vector.w,
                lhs.m20 * vector.x + lhs.m21 * vector.y + lhs.m22 * vector.z + lhs.m23 * vector.w,
                lhs.m30 * vector.x + lhs.m31 * vector.y + lhs.m32 * vector.z + lhs.m33 * vector.w);
        }

        // A point through the full matrix, divided by the resulting w (projections).
        public Vector3 MultiplyPoint(Vector3 point)
        {
            float x = m00 * point.x + m01 * point.y + m02 * point.z + m03;
            float y = m10 * point.x + m11 * point.y + m12 * point.z + m13;
            float z = m20 * point.x + m21 * point.y + m22 * point.z + m23;
            float w = 1f / (m30 * point.x + m31 * point.y + m32 * point.z + m33);
            return new Vector3(x * w, y * w, z * w);
        }

        public Vector3 MultiplyPoint3x4(Vector3 point)
        {
            return new Vector3(
                m00 * point.x + m01 * point.y + m02 * point.z + m03,
                m10 * point.x + m11 * point.y + m12 * point.z + m13,
                m20 * point.x + m21 * point.y + m22 * point.z + m23);
        }

        public Vector3 MultiplyVector(Vector3 vector)
        {
            return new Vector3(
                m00 * vector.x + m01 * vector.y + m02 * vector.z,
                m10 * vector.x + m11 * vector.y + m12 * vector.z,
                m20 * vector.x + m21 * vector.y + m22 * vector.z);
        }

        public static Matrix4x4 Translate(Vector3 vector)
        {
            var m = identity;
            m.m03 = vector.x; m.m13 = vector.y; m.m23 = vector.z;
            return m;
        }

        public static Matrix4x4 Scale(Vector3 vector)
        {
            return new Matrix4x4 { m00 = vector.x, m11 = vector.y, m22 = vector.z, m33 = 1f };
        }

        public static Matrix4x4 Rotate(Quaternion q)
        {
            float x2 = q.x * 2f, y2 = q.y * 2f, z2 = q.z * 2f;
            float xx = q.x * x2, yy = q.y * y2, zz = q.z * z2;
            float xy = q.x * y2, xz = q.x * z2, yz = q.y * z2;
            float wx = q.w * x2, wy = q.w * y2, wz = q.w * z2;
            return new Matrix4x4
            {
                m00 = 1f - (yy + zz), m10 = xy + wz, m20 = xz - wy,
                m01 = xy - wz, m11 = 1f - (xx + zz), m21 = yz + wx,
                m02 = xz + wy, m12 = yz - wx, m22 = 1f - (xx + yy),
                m33 = 1f
            };
        }

        // Scale first, then rotate, then translate.
        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
        {
            var m = Rotate(q);
            m.m00 *= s.x; m.m10 *= s.x; m.m20 *= s.x;
            m.m01 *= s.y; m.m11 *= s.y; m.m21 *= s.y;
            m.m02 *= s.z; m.m12 *= s.z; m.m22 *= s.z;
            m.m03 = pos.x; m.m13 = pos.y; m.m23 = pos.z;
            return m;
        }

        // OpenGL-style projection, as Unity's: camera looks down -z, depth maps to [-1, 1].
        public static Matrix4x4 Perspective(float fov, float aspect, float zNear, float zFar)
        {
            float cotangent = 1f / (float)Math.Tan(fov * Mathf.Deg2Rad * 0.5f), depth = zNear - zFar;
            return new Matrix4x4
            {
                m00 = cotangent / aspect,
                m11 = cotangent,
                m22 = (zFar + zNear) / depth,
                m23 = 2f * zFar * zNear / depth,
                m32 = -1f
            };
        }

        public static Matrix4x4 Ortho(float left, float right, float bottom, float top, float zNear, float zFar)
        {
            return new Matrix4x4
            {
                m00 = 2f / (right - left),
                m11 = 2f / (top - bottom),
                m22 = -2f / (zFar - zNear),
                m03 = -(right + left) / (right - left),
                m13 = -(top + bottom) / (top - bottom),
                m23 = -(zFar + zNear) / (zFar - zNear),
                m33 = 1f
            };
        }

        public Matrix4x4 transpose
        {
            get
            {
                var t = new Matrix4x4();
                for (int row = 0; row < 4; row++)
                    for (int column = 0; column < 4; column++)
                        t[row, column] = this[column, row];
                return t;
            }
        }

        // As Unity's, a matrix that can't be inverted gives the zero matrix.
        public Matrix4x4 inverse
        {
            get
            {
                var a = new double[16];
                for (int i = 0; i < 16; i++) a[i] = this[i / 4, i % 4];
                // a is row-major here: a[row * 4 + column].
                double s0 = a[0] * a[5] - a[4] * a[1], s1 = a[0] * a[6] - a[4] * a[2], s2 = a[0] * a[7] - a[4] * a[3];
                double s3 = a[1] * a[6] - a[5] * a[2], s4 = a[1] * a[7] - a[5] * a[3], s5 = a[2] * a[7] - a[6] * a[3];
                double c5 = a[10] * a[15] - a[14] * a[11], c4 = a[9] * a[15] - a[13] * a[11], c3 = a[9] * a[14] - a[13] * a[10];
                double c2 = a[8] * a[15] - a[12] * a[11], c1 = a[8] * a[14] - a[12] * a[10], c0 = a[8] * a[13] - a[12] * a[9];
                double det = s0 * c5 - s1 * c4 + s2 * c3 + s3 * c2 - s4 * c1 + s5 * c0;
                if (det == 0 || double.IsNaN(det)) return new Matrix4x4();
                double d = 1.0 / det;
                var b = new double[16];
                b[0] = (a[5] * c5 - a[6] * c4 + a[7] * c3) * d;
                b[1] = (-a[1] * c5 + a[2] * c4 - a[3] * c3) * d;
                b[2] = (a[13] * s5 - a[14] * s4 + a[15] * s3) * d;
                b[3] = (-a[9] * s5 + a[10] * s4 - a[11] * s3) * d;
                b[4] = (-a[4] * c5 + a[6] * c2 - a[7] * c1) * d;
                b[5] = (a[0] * c5 - a[2] * c2 + a[3] * c1) * d;
                b[6] = (-a[12] * s5 + a[14] * s2 - a[15] * s1) * d;
                b[7] = (a[8] * s5 - a[10] * s2 + a[11] * s1) * d;
                b[8] = (a[4] * c4 - a[5] * c2 + a[7] * c0) * d;
                b[9] = (-a[0] * c4 + a[1] * c2 - a[3] * c0) * d;
                b[10] = (a[12] * s4 - a[13] * s2 + a[15] * s0) * d;
                b[11] = (-a[8] * s4 + a[9] * s2 - a[11] * s0) * d;
                b[12] = (-a[4] * c3 + a[5] * c1 - a[6] * c0) * d;
                b[13] = (a[0] * c3 - a[1] * c1 + a[2] * c0) * d;
                b[14] = (-a[12] * s3 + a[13] * s1 - a[14] * s0) * d;
                b[15] = (a[8] * s3 - a[9] * s1 + a[10] * s0) * d;
                var r = new Matrix4x4();
                for (int i = 0; i < 16; i++) r[i / 4, i % 4] = (float)b[i];
                return r;
            }
        }

        public bool Equals(Matrix4x4 other)
        {
            // Elements are compared with !=, so in this stub a matrix holding a NaN is not equal
            // to itself, unlike Unity, which compares columns as Vector4 values with float.Equals,
            // where NaN equals NaN.
            for (int i = 0; i < 16; i++) if (this[i] != other[i]) return false;
            return true;
        }

        public override bool Equals(object o) { return o is Matrix4x4 other && Equals(other); }

        public override int GetHashCode()
        {
            int h = 0;
            for (int i = 0; i < 16; i++) h = h * 31 + this[i].GetHashCode();
            return h;
        }
    }
}
