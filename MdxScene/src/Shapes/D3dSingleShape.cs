using System.Collections.Generic;
using System.Linq;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace MdxScene.Shapes
{
    /// <summary>
    /// A shape drawn from one set of triangles. Its bounding box and its ray intersections come
    /// from those triangles.
    /// </summary>
    public abstract class D3dSingleShape : D3dShape
    {
        /// <summary>
        /// Shared by the shapes that build static geometry once for all their instances.
        /// </summary>
        protected static readonly object _shapeLoaderLock = new object();

        /// <summary>
        /// Builds the geometry. It runs before anything draws or reads the triangles, possibly
        /// from several threads at once.
        /// </summary>
        protected abstract void InitDrawing();

        /// <summary>
        /// Draws the shape. The world matrix and DefaultMaterial are already set on the device,
        /// and the device is locked.
        /// </summary>
        protected abstract void Draw(Device d3dDevice);

        /// <summary>
        /// The triangles in the shape's own space; may be null before InitDrawing ran.
        /// </summary>
        protected abstract IEnumerable<TrianglePointsPositions> GetTrianglesPointsPositions();

        public override void Render(Device d3dDevice)
        {
            if (!IsToBeRendered()) return;

            InitDrawing();
            Matrix worldMatrix = GetActualWorldMatrix();
            lock (d3dDevice)
            {
                d3dDevice.Transform.World = worldMatrix;
                d3dDevice.Material = DefaultMaterial;
                Draw(d3dDevice);
            }
        }

        /// <summary>
        /// The ray is moved into the shape's own space. That move is affine, so a point's ray
        /// parameter, and with it the distance in units of the given direction, stays the same.
        /// </summary>
        public override void AddRayIntersections(Vector3 rayOrigin, Vector3 rayDirection, List<IntersectResult> targetIntersectionsList)
        {
            if (!IsHitTestVisible) return;

            IEnumerable<TrianglePointsPositions> triangles = GetTriangles();
            if (null == triangles) return;

            Matrix toShapeSpace = Matrix.Invert(GetActualWorldMatrix());
            rayOrigin.TransformCoordinate(toShapeSpace);
            rayDirection.TransformNormal(toShapeSpace);

            IntersectResult result = new IntersectResult() { Shape = this };
            foreach (TrianglePointsPositions triangle in triangles)
            {
                IntersectInformation intersection;
                if (Geometry.IntersectTri(triangle.Position1, triangle.Position2, triangle.Position3, rayOrigin, rayDirection, out intersection))
                {
                    result.TriangleIntersections.Add(intersection);
                }
            }

            if (result.TriangleIntersections.Any())
            {
                targetIntersectionsList.Add(result);
            }
        }

        public override BoundingBox GetBoundingBoxBeforeTransformation()
        {
            IEnumerable<TrianglePointsPositions> triangles = GetTriangles() ?? Enumerable.Empty<TrianglePointsPositions>();
            return GetBoundingBox(triangles.SelectMany((t) => new[] { t.Position1, t.Position2, t.Position3 }));
        }

        private IEnumerable<TrianglePointsPositions> GetTriangles()
        {
            InitDrawing();
            return GetTrianglesPointsPositions();
        }
    }
}
