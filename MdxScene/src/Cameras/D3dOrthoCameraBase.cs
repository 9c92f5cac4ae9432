/*
 * Moves an orthographic camera sideways without turning it.
 */
using Microsoft.DirectX;

namespace MdxScene.Cameras
{
    public abstract class D3dOrthoCameraBase : D3dCamera
    {
        #region Camera Transformation

        #region Relative Move

        /// <summary>
        /// Converts projection-space offsets to world units with the inverse projection.
        /// TransformNormal ignores translation, so only the scale applies. With Width 1000, an x
        /// offset of 0.5 becomes 250 units along the camera x axis. Position and target then shift
        /// together.
        /// </summary>
        public override void RelativeXyMove(float relativeDistanceX, float relativeDistanceY)
        {
            Vector3 moveDistance = new Vector3(relativeDistanceX, relativeDistanceY, 0f);
            Matrix inverseProjectionMatrix = Matrix.Invert(ProjectionMatrix);
            moveDistance.TransformNormal(inverseProjectionMatrix);

            Vector3 xAxisDirection = GetRelativeXAxisDirection();
            xAxisDirection.Multiply(moveDistance.X);

            Vector3 yAxisDirection = GetRelativeYAxisDirection();
            yAxisDirection.Multiply(moveDistance.Y);

            Matrix moveTransformation = Matrix.Translation(xAxisDirection) * Matrix.Translation(yAxisDirection);
            TransformPosition(moveTransformation);
            TransformTarget(moveTransformation);
        }

        #endregion

        #endregion
    }
}
