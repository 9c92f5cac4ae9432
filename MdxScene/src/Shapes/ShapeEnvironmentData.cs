using Microsoft.DirectX;

namespace MdxScene.Shapes
{
    /// <summary>
    /// What a shape needs to know of the scene it is rendered in: the camera's matrices of the
    /// current frame.
    /// </summary>
    public class ShapeEnvironmentData
    {
        public Matrix ViewMatrix { get; set; }

        public Matrix ProjectionMatrix { get; set; }
    }
}
