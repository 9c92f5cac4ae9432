using System.Collections.Generic;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace MdxScene.Shapes
{
    /// <summary>
    /// A unit cube centred on its origin, -0.5..0.5 on each axis: twelve triangles wound like the
    /// example's Pyramid, with outward normals.
    /// </summary>
    public class D3dBox : D3dSingleShape
    {
        private const int _trianglesNumber = 12;

        /// <summary>
        /// Corner i has x, y and z at +0.5 where bit 0, 1 and 2 of i is set, else at -0.5. Each
        /// face lists its four corners in order, counter-clockwise seen from outside in
        /// right-handed coordinates.
        /// </summary>
        private static readonly int[,] _faceCorners = { { 1, 3, 7, 5 }, { 0, 4, 6, 2 }, { 2, 6, 7, 3 }, { 0, 1, 5, 4 }, { 4, 5, 7, 6 }, { 0, 2, 3, 1 } };
        private static readonly Vector3[] _faceNormals = { new Vector3(1, 0, 0), new Vector3(-1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, -1, 0), new Vector3(0, 0, 1), new Vector3(0, 0, -1) };

        private static CustomVertex.PositionNormal[] _boxVertices;
        private static TrianglePointsPositions[] _boxTriangles;

        protected override void InitDrawing()
        {
            if (_boxTriangles != null) return;

            lock (_shapeLoaderLock)
            {
                if (_boxTriangles != null) return;

                var vertices = new CustomVertex.PositionNormal[_trianglesNumber * 3];
                var triangles = new TrianglePointsPositions[_trianglesNumber];
                for (var face = 0; face < _faceNormals.Length; face++)
                {
                    // Two triangles a face: corners 0, 1, 2 and 2, 3, 0.
                    for (var i = 0; i < 6; i++)
                    {
                        var corner = _faceCorners[face, (i < 3 ? i : i - 1) % 4];
                        vertices[face * 6 + i].Position = new Vector3((corner & 1) == 0 ? -0.5f : 0.5f, (corner & 2) == 0 ? -0.5f : 0.5f, (corner & 4) == 0 ? -0.5f : 0.5f);
                        vertices[face * 6 + i].Normal = _faceNormals[face];
                    }
                }

                for (var i = 0; i < _trianglesNumber; i++)
                {
                    triangles[i] = new TrianglePointsPositions
                    {
                        Position1 = vertices[i * 3].Position,
                        Position2 = vertices[i * 3 + 1].Position,
                        Position3 = vertices[i * 3 + 2].Position,
                    };
                }

                _boxVertices = vertices;
                _boxTriangles = triangles;
            }
        }

        protected override void Draw(Device d3dDevice)
        {
            d3dDevice.VertexFormat = VertexFormats.Position | VertexFormats.Normal;
            d3dDevice.DrawUserPrimitives(PrimitiveType.TriangleList, _trianglesNumber, _boxVertices);
        }

        protected override IEnumerable<TrianglePointsPositions> GetTrianglesPointsPositions()
        {
            return _boxTriangles;
        }
    }
}
