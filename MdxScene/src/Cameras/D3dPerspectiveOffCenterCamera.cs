using System;

using Microsoft.DirectX;

namespace MdxScene.Cameras
{
    /// <summary>
    /// Encapsulates a D3D perspective off-center camera used to display 3-D objects.
    /// </summary>
    public class D3dPerspectiveOffCenterCamera : D3dPerspectiveCameraBase
    {
        private float _left;
        private float _right;
        private float _bottom;
        private float _top;

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="D3dPerspectiveOffCenterCamera"/> class.
        /// </summary>
        public D3dPerspectiveOffCenterCamera()
        {
            this.Left = -0.5f;
            this.Right = 0.5f;
            this.Bottom = -0.5f;
            this.Top = 0.5f;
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
                return Matrix.PerspectiveOffCenterRH(this.Left, this.Right, this.Bottom, this.Top, this.ZNearPlane, this.ZFarPlane);
            }
            else
            {
                return Matrix.PerspectiveOffCenterLH(this.Left, this.Right, this.Bottom, this.Top, this.ZNearPlane, this.ZFarPlane);
            }
        }

        /// <summary>
        /// Zooms in or out on the camera's field of view.
        /// </summary>
        /// <param name="scalingFactorX">The horizontal scaling factor.</param>
        /// <param name="scalingFactorY">The vertical scaling factor.</param>
        public override void Zoom(float scalingFactorX, float scalingFactorY)
        {
            // Zoom scales the frustum about its own centre, so an off-center frustum stays
            // off-center by the same amount.
            float oldCenterX = 0.5f * (this.Left + this.Right);
            float oldCenterY = 0.5f * (this.Bottom + this.Top);
            // This and oldHeight are half-extents, so centre ± new half-extent restores the full
            // span. For example, Left -0.5 and Right 0.5 with factor 2 give centre 0 and
            // half-width 0.5 → 1, so the new bounds are -1 and 1.
            float oldWidth = 0.5f * (this.Right - this.Left);
            // The sign is kept: if Top is below Bottom, the half-height is negative and the new
            // bounds keep that orientation. With the defaults and factor 2, Bottom goes -0.5 → -1
            // and Top goes 0.5 → 1.
            float oldHeight = 0.5f * (this.Top - this.Bottom);
            // A factor above 1 widens the frustum (zooms out) and below 1 narrows it. Zero
            // collapses it to a point.
            float newWidth = oldWidth * scalingFactorX;
            float newHeight = oldHeight * scalingFactorY;
            // Each assignment goes through a setter, so each one marks the projection matrix as
            // needing a rebuild.
            this.Left = oldCenterX - newWidth;
            this.Right = oldCenterX + newWidth;
            this.Bottom = oldCenterY - newHeight;
            this.Top = oldCenterY + newHeight;
        }

        /// <summary>
        /// Gets the horizontal and vertical fields of view.
        /// </summary>
        /// <param name="fovX">The horizontal field of view.</param>
        /// <param name="fovY">The vertical field of view.</param>
        public override void GetFov(out float fovX, out float fovY)
        {
            float w = this.Right - this.Left;
            float h = this.Top - this.Bottom;
            // The frustum bounds lie on the near plane, so the full angle is twice the angle whose
            // tangent is half the extent over the near distance. For example, width 1 at near 1
            // gives 2·atan(0.5) ≈ 0.927 rad.
            fovX = (float)Math.Atan(w / (2 * this.ZNearPlane)) * 2;
            fovY = (float)Math.Atan(h / (2 * this.ZNearPlane)) * 2;
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Gets or sets the left coordinate of the view frustum.
        /// </summary>
        /// <value>The left coordinate.</value>
        public float Left
        {
            get
            {
                return _left;
            }
            set
            {
                // The write and the invalidation happen together under the lock, so another locker
                // never sees the new bound with a still-valid matrix flag.
                lock (this)
                {
                    _left = value;
                    _isProjectionMatrixValid = false;
                }
            }
        }

        /// <summary>
        /// Gets or sets the right coordinate of the view frustum.
        /// </summary>
        /// <value>The right coordinate.</value>
        public float Right
        {
            get
            {
                return _right;
            }
            set
            {
                lock (this)
                {
                    _right = value;
                    _isProjectionMatrixValid = false;
                }
            }
        }

        /// <summary>
        /// Gets or sets the bottom coordinate of the view frustum.
        /// </summary>
        /// <value>The bottom coordinate.</value>
        public float Bottom
        {
            get
            {
                return _bottom;
            }
            set
            {
                lock (this)
                {
                    _bottom = value;
                    _isProjectionMatrixValid = false;
                }
            }
        }

        /// <summary>
        /// Gets or sets the top coordinate of the view frustum.
        /// </summary>
        /// <value>The top coordinate.</value>
        public float Top
        {
            get
            {
                return _top;
            }
            set
            {
                lock (this)
                {
                    _top = value;
                    _isProjectionMatrixValid = false;
                }
            }
        }

        #endregion
    }
}
