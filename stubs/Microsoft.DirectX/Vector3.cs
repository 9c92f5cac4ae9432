// Stand-in for Managed DirectX's Microsoft.DirectX.Vector3: only the members that MdxScene calls.
// Row vectors as in Direct3D (v x M); the math is handed on to System.Numerics.
using Microsoft.DirectX.Direct3D;
using Numerics = System.Numerics;

namespace Microsoft.DirectX
{
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float valueX, float valueY, float valueZ)
        {
            X = valueX;
            Y = valueY;
            Z = valueZ;
        }

        internal Vector3(Numerics.Vector3 value) : this(value.X, value.Y, value.Z)
        {
        }

        internal Numerics.Vector3 ToNumerics()
        {
            return new Numerics.Vector3(X, Y, Z);
        }

        /// <summary>
        /// (X, Y, Z, 1) times the matrix, divided by the resulting w.
        /// </summary>
        public void TransformCoordinate(Matrix sourceMatrix)
        {
            Numerics.Vector4 result = Numerics.Vector4.Transform(new Numerics.Vector4(ToNumerics(), 1f), sourceMatrix.Value);
            this = new Vector3(result.X / result.W, result.Y / result.W, result.Z / result.W);
        }

        /// <summary>
        /// (X, Y, Z, 0) times the matrix: the translation does not apply.
        /// </summary>
        public void TransformNormal(Matrix sourceMatrix)
        {
            this = new Vector3(Numerics.Vector3.TransformNormal(ToNumerics(), sourceMatrix.Value));
        }

        public void Normalize()
        {
            this = new Vector3(Numerics.Vector3.Normalize(ToNumerics()));
        }

        public void Multiply(float s)
        {
            this = new Vector3(ToNumerics() * s);
        }

        /// <summary>
        /// Turns a point of the viewport (pixels, with its depth between MinZ and MaxZ) back into
        /// the space that world, view and projection start from.
        /// </summary>
        public void Unproject(Viewport viewport, Matrix projection, Matrix view, Matrix world)
        {
            Vector3 projected = new Vector3(
                (X - viewport.X) / viewport.Width * 2f - 1f,
                1f - (Y - viewport.Y) / viewport.Height * 2f,
                (Z - viewport.MinZ) / (viewport.MaxZ - viewport.MinZ));
            projected.TransformCoordinate(Matrix.Invert(world * view * projection));
            this = projected;
        }

        public static Vector3 Subtract(Vector3 left, Vector3 right)
        {
            return new Vector3(left.ToNumerics() - right.ToNumerics());
        }

        public static Vector3 operator -(Vector3 left, Vector3 right)
        {
            return Subtract(left, right);
        }
    }
}
