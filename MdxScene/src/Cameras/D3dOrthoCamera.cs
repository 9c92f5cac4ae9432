/*
 * Provides an orthographic camera whose view volume is a Width × Height box centred on the view
 * axis. Changing either size clears the projection cache, and zooming scales both sizes directly.
 * In-plane moves come from D3dOrthoCameraBase.
 */
using Microsoft.DirectX;

namespace MdxScene.Cameras
{
    public class D3dOrthoCamera : D3dOrthoCameraBase
    {
        private float _width;
        private float _height;

        /// <summary>
        /// The base constructor runs first. Width and Height are then 1000 units each, in world
        /// units.
        /// </summary>
        public D3dOrthoCamera()
        {
            this.Width = 1000f;
            this.Height = 1000f;
        }

        #region Properties

        public float Width
        {
            get { return _width; }
            set
            {
                lock (this)
                {
                    // The projection is rebuilt on the next ProjectionMatrix read.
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
        /// Uses OrthoLH or OrthoRH by handedness, with the shared near and far planes.
        /// </summary>
        public override Matrix GetProjectionMatrix()
        {
            Matrix projectionMatrix;
            if (CameraCoordinateSystem.LeftHanded == CoordinateSystem)
            {
                projectionMatrix = Matrix.OrthoLH(Width, Height, ZNearPlane, ZFarPlane);
            }
            else
            {
                projectionMatrix = Matrix.OrthoRH(Width, Height, ZNearPlane, ZFarPlane);
            }

            return projectionMatrix;
        }

        #endregion

        #region Camera Transformation

        /// <summary>
        /// A factor of 0.5 halves the visible width or height, which doubles the apparent size of
        /// objects along that axis.
        /// </summary>
        public override void Zoom(float scalingFactorX, float scalingFactorY)
        {
            Width *= scalingFactorX;
            Height *= scalingFactorY;
        }

        #endregion
    }
}
