using MdxScene.Shapes;

namespace MdxScene.Cameras
{
    public abstract class D3dOrthoCameraBase : D3dCamera
    {
        #region Camera Transformation

        #region Relative Move

        /// <summary>
        /// Converts a projection-space offset to a view-space distance through the inverse
        /// projection, then slides position and target together so the view direction is kept.
        /// </summary>
        public override void RelativeXyMove(float relativeDistanceX, float relativeDistanceY)
        {
            Microsoft.DirectX.Vector3 moveDistance = new Microsoft.DirectX.Vector3(relativeDistanceX, relativeDistanceY, 0f);
            Microsoft.DirectX.Matrix projectionMatrix = Microsoft.DirectX.Matrix.Invert(ProjectionMatrix);
            moveDistance.TransformNormal(projectionMatrix);

            Microsoft.DirectX.Vector3 xAxisDirection = GetRelativeXAxisDirection();
            xAxisDirection.Multiply(moveDistance.X);

            Microsoft.DirectX.Vector3 yAxisDirection = GetRelativeYAxisDirection();
            yAxisDirection.Multiply(moveDistance.Y);

            Microsoft.DirectX.Matrix moveTransformation = Microsoft.DirectX.Matrix.Translation(xAxisDirection) * Microsoft.DirectX.Matrix.Translation(yAxisDirection);
            TransformPosition(moveTransformation);
            TransformTarget(moveTransformation);
        }

        #endregion

        #endregion
    }
}
