/*
 * Checks that a bounding box made from two opposite corners in either order reports its extents,
 * recomputes them from all eight corners after a transform, and counts as outside another box only
 * when separated on some axis, so touching faces still overlap.
 */
using System;
using Microsoft.DirectX;
using Xunit;

namespace MdxScene.Tests
{
    public class BoundingBoxTests
    {
        [Fact]
        public void ExtentsAfterATransformComeFromEveryCorner()
        {
            BoundingBox box = new BoundingBox(new Vector3(1, 1, 1), new Vector3(-1, -1, -1));
            Assert.Equal(-1f, box.GetMinimalX());
            Assert.Equal(1f, box.GetMaximalY());

            // Turning the 2-unit cube by 45° about z puts its corners √2 from the axis in x and y;
            // moving 10 along z gives z 9 to 11.
            box.TransformCoordinates(Matrix.RotationZ((float)Math.PI / 4) * Matrix.Translation(0, 0, 10));

            Assert.Equal(-Math.Sqrt(2), box.GetMinimalX(), 4);
            Assert.Equal(Math.Sqrt(2), box.GetMaximalX(), 4);
            Assert.Equal(Math.Sqrt(2), box.GetMaximalY(), 4);
            Assert.Equal(new[] { 9f, 11f }, new[] { box.GetMinimalZ(), box.GetMaximalZ() });
        }

        [Fact]
        public void IsOutOfBoundingBoxOnlyWhenSeparatedOnAnAxis()
        {
            BoundingBox box = new BoundingBox(new Vector3(2, 0, 0), new Vector3(5, 1, 1));

            Assert.False(box.IsOutOfBoundingBox(new Vector3(5, 0, 0), new Vector3(9, 1, 1)));
            Assert.False(box.IsOutOfBoundingBox(3, -5, -5, 4, 5, 5));
            Assert.True(box.IsOutOfBoundingBox(5.01f, 0, 0, 9, 1, 1));
            Assert.True(box.IsOutOfBoundingBox(2, 0, 1.5f, 5, 1, 3));
            Assert.True(box.IsOutOfBoundingBox(-3, 0, 0, 1.99f, 1, 1));
        }
    }
}
