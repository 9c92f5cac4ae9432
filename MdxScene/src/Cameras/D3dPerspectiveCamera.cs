/*
 * Provides a perspective camera defined by the width and height of its view window at the near
 * plane. Changing either clears the projection cache. Zoom scales the window, and GetFov converts
 * it into the viewing angles that D3dPerspectiveCameraBase uses to turn the camera.
 */
using Microsoft.DirectX;
using System;

namespace MdxScene.Cameras
{
    public class D3dPerspectiveCamera : D3dPerspectiveCameraBase
    {
        private float _width;
        private float _height;

        #region Constructor

        /// <summary>
        /// The window is 1 × 1 at the near plane. With the default near plane of 1, this gives
        /// about 0.927 radians of view in each direction.
        /// </summary>
        public D3dPerspectiveCamera()
        {
            this.Width = 1.0f;
            this.Height = 1.0f;
        }

        #endregion

        #region Properties

        public float Width
        {
            get { return _width; }
            set
            {
                lock (this)
                {
                    _width = value;
                    _isProjectionMatrixValid = false;
                }
            }
        }

        public float Height
        {
            get { return _height; }
            set
            {
                lock (this)
                {
                    _height = value;
                    _isProjectionMatrixValid = false;
                }
            }
        }

        #endregion

        #region Projection Matrix

        /// <summary>
        /// Chooses PerspectiveLH or PerspectiveRH by handedness, using the window size and the
        /// shared planes.
        /// </summary>
        public override Matrix GetProjectionMatrix()
        {
            Matrix projectionMatrix;
            if (CameraCoordinateSystem.LeftHanded == CoordinateSystem)
            {
                projectionMatrix = Matrix.PerspectiveLH(Width, Height, ZNearPlane, ZFarPlane);
            }
            else
            {
                projectionMatrix = Matrix.PerspectiveRH(Width, Height, ZNearPlane, ZFarPlane);
            }

            return projectionMatrix;
        }

        #endregion

        #region Camera Transformation

        /// <summary>
        /// Scaling the near-plane window narrows or widens the field of view; a factor below 1
        /// magnifies the scene.
        /// </summary>
        public override void Zoom(float scalingFactorX, float scalingFactorY)
        {
            Width *= scalingFactorX;
            Height *= scalingFactorY;
        }

        /// <summary>
        /// The full angle is twice the half-angle, whose tangent is half the window size over the
        /// near distance. With Width 1 and near plane 1, fovX = 2·atan(0.5) ≈ 0.927 radians.
        /// </summary>
        public override void GetFov(out float fovX, out float fovY)
        {
            // angle of (x or y) axis = atan(Width / (2 * ZNearPlane)) * 2

            fovX = (float)Math.Atan(Width / (2f * ZNearPlane)) * 2.0f;
            fovY = (float)Math.Atan(Height / (2f * ZNearPlane)) * 2.0f;
        }

        #endregion
    }
}
