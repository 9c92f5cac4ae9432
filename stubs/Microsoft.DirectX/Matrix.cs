// Stand-in for Managed DirectX's Microsoft.DirectX.Matrix: only the members that MdxScene calls.
// Row vectors as in Direct3D (v x M), depth 0..1 after projection, left- and right-handed forms;
// the math is handed on to System.Numerics, whose matrices follow the same conventions.
using Numerics = System.Numerics;

namespace Microsoft.DirectX
{
    public struct Matrix
    {
        /// <summary>
        /// Managed DirectX's Matrix exposes its entries as public fields M11 to M44; this stub
        /// keeps them only in a System.Numerics matrix, so code outside this assembly cannot read
        /// or set single entries.
        /// </summary>
        internal Numerics.Matrix4x4 Value;

        private Matrix(Numerics.Matrix4x4 value)
        {
            Value = value;
        }

        public static Matrix Identity
        {
            get { return new Matrix(Numerics.Matrix4x4.Identity); }
        }

        public static Matrix operator *(Matrix left, Matrix right)
        {
            return new Matrix(left.Value * right.Value);
        }

        /// <summary>
        /// A matrix that has no inverse gives a matrix of NaN.
        /// </summary>
        public static Matrix Invert(Matrix source)
        {
            Numerics.Matrix4x4 result;
            Numerics.Matrix4x4.Invert(source.Value, out result);
            return new Matrix(result);
        }

        public static Matrix Translation(float offsetX, float offsetY, float offsetZ)
        {
            return new Matrix(Numerics.Matrix4x4.CreateTranslation(offsetX, offsetY, offsetZ));
        }

        public static Matrix Translation(Vector3 offset)
        {
            return new Matrix(Numerics.Matrix4x4.CreateTranslation(offset.ToNumerics()));
        }

        public static Matrix Scaling(float scaleX, float scaleY, float scaleZ)
        {
            return new Matrix(Numerics.Matrix4x4.CreateScale(scaleX, scaleY, scaleZ));
        }

        public static Matrix RotationX(float angle)
        {
            return new Matrix(Numerics.Matrix4x4.CreateRotationX(angle));
        }

        public static Matrix RotationY(float angle)
        {
            return new Matrix(Numerics.Matrix4x4.CreateRotationY(angle));
        }

        public static Matrix RotationZ(float angle)
        {
            return new Matrix(Numerics.Matrix4x4.CreateRotationZ(angle));
        }

        /// <summary>
        /// The axis need not be normalised.
        /// </summary>
        public static Matrix RotationAxis(Vector3 axisRotation, float angle)
        {
            return new Matrix(Numerics.Matrix4x4.CreateFromAxisAngle(Numerics.Vector3.Normalize(axisRotation.ToNumerics()), angle));
        }

        public static Matrix LookAtLH(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector)
        {
            return new Matrix(Numerics.Matrix4x4.CreateLookAtLeftHanded(cameraPosition.ToNumerics(), cameraTarget.ToNumerics(), cameraUpVector.ToNumerics()));
        }

        public static Matrix LookAtRH(Vector3 cameraPosition, Vector3 cameraTarget, Vector3 cameraUpVector)
        {
            return new Matrix(Numerics.Matrix4x4.CreateLookAt(cameraPosition.ToNumerics(), cameraTarget.ToNumerics(), cameraUpVector.ToNumerics()));
        }

        /// <summary>
        /// System.Numerics throws ArgumentOutOfRangeException when a near plane is zero or less or
        /// not nearer than the far plane, or a field of view is outside 0 to π; Direct3D's helpers
        /// build a matrix from any values, so these perspective forms can throw where Managed
        /// DirectX does not.
        /// </summary>
        public static Matrix PerspectiveLH(float width, float height, float znearPlane, float zfarPlane)
        {
            return new Matrix(Numerics.Matrix4x4.CreatePerspectiveLeftHanded(width, height, znearPlane, zfarPlane));
        }

        public static Matrix PerspectiveRH(float width, float height, float znearPlane, float zfarPlane)
        {
            return new Matrix(Numerics.Matrix4x4.CreatePerspective(width, height, znearPlane, zfarPlane));
        }

        public static Matrix PerspectiveFovLH(float fieldOfViewY, float aspectRatio, float znearPlane, float zfarPlane)
        {
            return new Matrix(Numerics.Matrix4x4.CreatePerspectiveFieldOfViewLeftHanded(fieldOfViewY, aspectRatio, znearPlane, zfarPlane));
        }

        public static Matrix PerspectiveFovRH(float fieldOfViewY, float aspectRatio, float znearPlane, float zfarPlane)
        {
            return new Matrix(Numerics.Matrix4x4.CreatePerspectiveFieldOfView(fieldOfViewY, aspectRatio, znearPlane, zfarPlane));
        }

        public static Matrix PerspectiveOffCenterLH(float left, float right, float bottom, float top, float znearPlane, float zfarPlane)
        {
            return new Matrix(Numerics.Matrix4x4.CreatePerspectiveOffCenterLeftHanded(left, right, bottom, top, znearPlane, zfarPlane));
        }

        public static Matrix PerspectiveOffCenterRH(float left, float right, float bottom, float top, float znearPlane, float zfarPlane)
        {
            return new Matrix(Numerics.Matrix4x4.CreatePerspectiveOffCenter(left, right, bottom, top, znearPlane, zfarPlane));
        }

        public static Matrix OrthoLH(float width, float height, float znearPlane, float zfarPlane)
        {
            return new Matrix(Numerics.Matrix4x4.CreateOrthographicLeftHanded(width, height, znearPlane, zfarPlane));
        }

        public static Matrix OrthoRH(float width, float height, float znearPlane, float zfarPlane)
        {
            return new Matrix(Numerics.Matrix4x4.CreateOrthographic(width, height, znearPlane, zfarPlane));
        }

        public static Matrix OrthoOffCenterLH(float left, float right, float bottom, float top, float znearPlane, float zfarPlane)
        {
            return new Matrix(Numerics.Matrix4x4.CreateOrthographicOffCenterLeftHanded(left, right, bottom, top, znearPlane, zfarPlane));
        }

        public static Matrix OrthoOffCenterRH(float left, float right, float bottom, float top, float znearPlane, float zfarPlane)
        {
            return new Matrix(Numerics.Matrix4x4.CreateOrthographicOffCenter(left, right, bottom, top, znearPlane, zfarPlane));
        }
    }
}
