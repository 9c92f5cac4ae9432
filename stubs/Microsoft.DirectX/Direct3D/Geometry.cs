// Stand-in for Managed DirectX's Direct3D Geometry.IntersectTri, IntersectInformation and
// CustomVertex.PositionNormal: only the members that MdxScene and its example call.
using Numerics = System.Numerics;

namespace Microsoft.DirectX.Direct3D
{
    public static class Geometry
    {
        /// <summary>
        /// Ray against a triangle, seen from either side. On a hit, Dist is the ray parameter, in
        /// units of the direction's length, and U and V weigh p1 and p2 in the point hit
        /// (p0 + U (p1 - p0) + V (p2 - p0)). Points behind the ray's position are not hits.
        /// </summary>
        public static bool IntersectTri(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 rayPosition, Vector3 rayDirection, out IntersectInformation intersectInformation)
        {
            intersectInformation = new IntersectInformation();

            Numerics.Vector3 direction = rayDirection.ToNumerics();
            Numerics.Vector3 edge1 = p1.ToNumerics() - p0.ToNumerics();
            Numerics.Vector3 edge2 = p2.ToNumerics() - p0.ToNumerics();
            Numerics.Vector3 p = Numerics.Vector3.Cross(direction, edge2);
            float determinant = Numerics.Vector3.Dot(edge1, p);
            if (0f == determinant) return false;

            Numerics.Vector3 fromP0 = rayPosition.ToNumerics() - p0.ToNumerics();
            float u = Numerics.Vector3.Dot(fromP0, p) / determinant;
            if (u < 0f || u > 1f) return false;

            Numerics.Vector3 q = Numerics.Vector3.Cross(fromP0, edge1);
            float v = Numerics.Vector3.Dot(direction, q) / determinant;
            if (v < 0f || u + v > 1f) return false;

            float distance = Numerics.Vector3.Dot(edge2, q) / determinant;
            if (distance < 0f) return false;

            intersectInformation = new IntersectInformation { Dist = distance, U = u, V = v };
            return true;
        }
    }

    public struct IntersectInformation
    {
        public float Dist { get; set; }
        public float U { get; set; }
        public float V { get; set; }
    }

    public static class CustomVertex
    {
        public struct PositionNormal
        {
            public Vector3 Position;
            public Vector3 Normal;
        }
    }
}
