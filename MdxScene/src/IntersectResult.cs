/*
 * Pairs one shape with the triangle hits a pick ray made on it. The hit list is created on first
 * read, so it is never null.
 */
using System.Collections.Generic;
using Microsoft.DirectX.Direct3D;
using MdxScene.Shapes;

namespace MdxScene
{
    public class IntersectResult
    {
        private List<IntersectInformation> _triangleIntersections;

        public D3dShape Shape { get; set; }

        public List<IntersectInformation> TriangleIntersections
        {
            get { return _triangleIntersections ?? (_triangleIntersections = new List<IntersectInformation>()); }
        }
    }
}
