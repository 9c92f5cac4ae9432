using System;

using Microsoft.DirectX;

namespace MdxScene.Cameras
{
    /// <summary>
    /// Encapsulates a D3D perspective camera used to display 3-D objects.
    /// </summary>
    public class D3dPerspectiveFovCamera : D3dPerspectiveCameraBase
    {
        private float _fieldOfViewY;
        private float _aspectRatio;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="D3dPerspectiveFovCamera"/> class.
        /// </summary>
        public D3dPerspectiveFovCamera()
        {
            // The angle is stored in radians, since the Direct3D matrix helpers take radians. 45°
            // ≈ 0.785 rad.
            this.FieldOfViewY = 45f / 180f * (float)Math.PI;
            this.AspectRatio = 1.0f;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Gets a projection matrix calculated based on the camera's current position and settings.
        /// </summary>
        /// <returns>A projection <see cref="Matrix"/> calculated based on the camera's current position and settings.</returns>
        public override Matrix GetProjectionMatrix()
        {
            // Any coordinate system other than LeftHanded gets the right-handed matrix.
            if (CameraCoordinateSystem.LeftHanded != this.CoordinateSystem)
            {
                return Matrix.PerspectiveFovRH(this.FieldOfViewY, this.AspectRatio, this.ZNearPlane, this.ZFarPlane);
            }
            else
            {
                return Matrix.PerspectiveFovLH(this.FieldOfViewY, this.AspectRatio, this.ZNearPlane, this.ZFarPlane);
            }
        }

        /// <summary>
        /// Zooms in or out on the camera's field of view.
        /// </summary>
        /// <param name="scalingFactorX">The horizontal scaling factor.</param>
        /// <param name="scalingFactorY">The vertical scaling factor.</param>
        public override void Zoom(float scalingFactorX, float scalingFactorY)
        {
            // The scaling works on the tangent of the half angle, not the angle, so the visible
            // extent at a given depth scales linearly. For example, 45° with factor 2 gives tan
            // 22.5° ≈ 0.414 → 0.828, and the new angle is 2·atan(0.828) ≈ 79.3°.
            double tanHalfFovY = Math.Tan(this.FieldOfViewY / 2) * scalingFactorY;
            this.FieldOfViewY = (float)(Math.Atan(tanHalfFovY) * 2);
            // Multiplying the aspect ratio by x/y makes the horizontal extent scale by
            // scalingFactorX. scalingFactorY must be nonzero here.
            this.AspectRatio *= scalingFactorX / scalingFactorY;
        }

        /// <summary>
        /// Gets the horizontal and vertical fields of view.
        /// </summary>
        /// <param name="fovX">The horizontal field of view.</param>
        /// <param name="fovY">The vertical field of view.</param>
        public override void GetFov(out float fovX, out float fovY)
        {
            // The aspect ratio scales the tangent of the half angle, not the angle.
            fovX = (float)(Math.Atan(Math.Tan(this.FieldOfViewY / 2) * this.AspectRatio) * 2);
            fovY = this.FieldOfViewY;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the camera's field of view.
        /// </summary>
        /// <value>The camera's field of view.</value>
        public float FieldOfViewY
        {
            get
            {
                return _fieldOfViewY;
            }
            set
            {
                // The value and the invalidation flag change together under the lock, so the next
                // matrix request rebuilds from the new value.
                lock (this)
                {
                    _fieldOfViewY = value;
                    _isProjectionMatrixValid = false;
                }
            }
        }

        /// <summary>
        /// Gets or sets the camera's aspect ratio.
        /// </summary>
        /// <value>The camera's aspect ratio.</value>
        public float AspectRatio
        {
            get
            {
                return _aspectRatio;
            }
            set
            {
                lock (this)
                {
                    _aspectRatio = value;
                    _isProjectionMatrixValid = false;

                }
            }
        }
        #endregion
    }
}
