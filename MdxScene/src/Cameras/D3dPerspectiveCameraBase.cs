/*
 * Pans a perspective camera by turning it about its own position rather than translating it.
 */
using Microsoft.DirectX;

namespace MdxScene.Cameras
{
    public abstract class D3dPerspectiveCameraBase : D3dCamera
    {
        #region Camera Transformation

        #region Relative Move

        /// <summary>
        /// Full horizontal and vertical viewing angles in radians.
        /// </summary>
        public abstract void GetFov(out float fovX, out float fovY);

        /// <summary>
        /// A relative offset of 1 turns by half the field of view, which brings the view edge to
        /// the centre. The yaw is applied first; the pitch then uses the x axis recomputed after
        /// the yaw.
        /// </summary>
        public override void RelativeXyMove(float relativeDistanceX, float relativeDistanceY)
        {
            // Simulate X-Y moving on the projection plane (Z near)

            float fovX, fovY;
            GetFov(out fovX, out fovY);

            Vector3 rotationAxis = GetRelativeYAxisDirection();
            float rotationAngleX = fovX / 2 * relativeDistanceX;
            if (CameraCoordinateSystem.RightHanded == CoordinateSystem)
            {
                // The yaw is negated in RH and the pitch in LH, so that a positive offset turns
                // the view right and up in both systems.
                rotationAngleX *= -1;
            }

            Matrix xRotation = Matrix.RotationAxis(rotationAxis, rotationAngleX);
            Rotate(xRotation, CameraTransformationCenterPosition.CameraPosition);

            rotationAxis = GetRelativeXAxisDirection();
            float rotationAngleY = fovY / 2 * relativeDistanceY;
            if (CameraCoordinateSystem.LeftHanded == CoordinateSystem)
            {
                rotationAngleY *= -1;
            }

            Matrix yRotation = Matrix.RotationAxis(rotationAxis, rotationAngleY);
            Rotate(yRotation, CameraTransformationCenterPosition.CameraPosition);
        }

        #endregion

        #endregion
    }
}
