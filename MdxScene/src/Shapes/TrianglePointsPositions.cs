using Microsoft.DirectX;

namespace MdxScene.Shapes
{
    /// <summary>
    /// The three corners of one triangle of a shape, in the shape's own space.
    /// </summary>
    public struct TrianglePointsPositions
    {
        public Vector3 Position1 { get; set; }

        public Vector3 Position2 { get; set; }

        public Vector3 Position3 { get; set; }
    }
}
