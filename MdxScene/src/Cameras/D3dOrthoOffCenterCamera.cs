/*
 * Provides an orthographic camera whose view rectangle is given by its four edges, so the
 * rectangle need not be centred on the view axis. Each edge setter clears the projection cache,
 * and Zoom scales the rectangle about its own centre.
 */
using Microsoft.DirectX;

namespace MdxScene.Cameras
{
    public class D3dOrthoOffCenterCamera : D3dOrthoCameraBase
    {
        private float _left;
        private float _right;
        private float _bottom;
        private float _top;

        /// <summary>
        /// The view rectangle starts as 1000 × 1000 units, centred on the view axis.
        /// </summary>
        public D3dOrthoOffCenterCamera()
        {
            // Assume initial view region to be a square on xOy plane (Z=0)
            this.Left = -500f;
            this.Right = 500f;
            this.Bottom = -500f;
            this.Top = 500f;
        }

        #region Properties

        public float Left
        {
            get { return _left; }
            set
            {
                lock (this)
                {
                    // All four edge setters clear the same cache flag, so setting several edges in
                    // a row costs only one rebuild on the next read.
                    _left = value;
                    _isProjectionMatrixValid = false;
                }
            }
        }

        public float Right
        {
            get { return _right; }
            set
            {
                lock (this)
                {
                    _right = value;
                    _isProjectionMatrixValid = false;
                }
            }
        }

        public float Bottom
        {
            get { return _bottom; }
            set
            {
                lock (this)
                {
                    _bottom = value;
                    _isProjectionMatrixValid = false;
                }
            }
        }

        public float Top
        {
            get { return _top; }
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

        #region Projection Matrix

        /// <summary>
        /// Passes the four edges and the shared near and far planes to OrthoOffCenterLH or
        /// OrthoOffCenterRH, chosen by handedness.
        /// </summary>
        public override Matrix GetProjectionMatrix()
        {
            Matrix projectionMatrix;
            if (CameraCoordinateSystem.LeftHanded == CoordinateSystem)
            {
                projectionMatrix = Matrix.OrthoOffCenterLH(Left, Right, Bottom, Top, ZNearPlane, ZFarPlane);
            }
            else
            {
                projectionMatrix = Matrix.OrthoOffCenterRH(Left, Right, Bottom, Top, ZNearPlane, ZFarPlane);
            }

            return projectionMatrix;
        }

        #endregion

        #region Camera Transformation

        /// <summary>
        /// Scales the half-extents about the rectangle's centre. For example, with Left -500, Right
        /// 500 and factor 0.5, the centre stays 0 and the half-width becomes 250, giving -250..250.
        /// </summary>
        public override void Zoom(float scalingFactorX, float scalingFactorY)
        {
            float centerX = (Left + Right) / 2;
            float centerY = (Bottom + Top) / 2;
            float width = (Right - Left) / 2 * scalingFactorX;
            float height = (Top - Bottom) / 2 * scalingFactorY;
            Left = centerX - width;
            Right = centerX + width;
            Bottom = centerY - height;
            Top = centerY + height;
        }

        #endregion
    }
}
