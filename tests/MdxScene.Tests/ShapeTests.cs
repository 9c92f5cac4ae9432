/*
 * Tests of shape placement and bounds. They cover how a shape's world matrix is built from
 * scaling, rotation, translation and its parent, how a composed shape hands its placement and
 * settings down to its children when drawn, and how bounding boxes are computed before a shape's
 * own transform. Points are transformed by full matrices and compared with a small tolerance to
 * absorb float error from trigonometry.
 */
using System;
using System.Linq;
using MdxScene.Shapes;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace MdxScene.Tests
{
    public class ShapeTests
    {
        /// <summary>
        /// TransformCoordinate applies the whole matrix, translation included, and divides by w.
        /// </summary>
        private static Vector3 Transformed(float x, float y, float z, Matrix matrix)
        {
            Vector3 position = new Vector3(x, y, z);
            position.TransformCoordinate(matrix);
            return position;
        }

        /// <summary>
        /// Compares each component within 0.0001, because sin and cos of a float pi/2 are not
        /// exact.
        /// </summary>
        private static void AssertNear(Vector3 expected, Vector3 actual)
        {
            Assert.Equal(expected.X, actual.X, 0.0001f);
            Assert.Equal(expected.Y, actual.Y, 0.0001f);
            Assert.Equal(expected.Z, actual.Z, 0.0001f);
        }

        private static float[] Extent(BoundingBox box)
        {
            return new[] { box.GetMinimalX(), box.GetMinimalY(), box.GetMinimalZ(), box.GetMaximalX(), box.GetMaximalY(), box.GetMaximalZ() };
        }

        [Fact]
        public void WorldMatrixScalesRotatesAboutXYZTranslatesThenAppliesTheParent()
        {
            D3dComposedShape parent = new D3dComposedShape { TranslationY = 10 };
            D3dBox spike = new D3dBox { ScalingY = 2, RotationZ = (float)Math.PI / 2, TranslationX = 5, Parent = parent };
            D3dBox turned = new D3dBox { RotationX = (float)Math.PI / 2, RotationY = (float)Math.PI / 2 };

            // Trace: (0, 0.5, 0) scaled by 2 on Y gives (0, 1, 0). Rotating a quarter turn about Z
            // gives (-1, 0, 0). Translating by 5 on X gives (4, 0, 0). The parent's Y translation
            // of 10 then gives (4, 10, 0).
            AssertNear(new Vector3(4, 10, 0), Transformed(0, 0.5f, 0, spike.GetActualWorldMatrix()));
            // Rotating about X first takes (0, 0.5, 0) to (0, 0, 0.5), and rotating about Y then
            // takes it to (0.5, 0, 0), which fixes the X-then-Y order.
            AssertNear(new Vector3(0.5f, 0, 0), Transformed(0, 0.5f, 0, turned.GetActualWorldMatrix()));
        }

        [Fact]
        public void ComposedShapeDrawsItsChildrenWithItsPlacementAndSettings()
        {
            Device device = TestScene.CreateDevice();
            D3dScene scene = new D3dScene();
            D3dComposedShape composed = new D3dComposedShape { TranslationX = 100, RenderShapesParallelly = true };
            CountingBox child = new CountingBox { TranslationY = 1 };
            CountingBox childOutOfView = new CountingBox { TranslationX = 5000 };
            // The null entry is expected to be skipped rather than to throw.
            composed.Shapes.AddRange(new D3dShape[] { child, null, childOutOfView });
            scene.Shapes.Add(composed);

            scene.Render(device);
            Assert.Same(composed, child.Parent);
            Assert.Same(composed.EnvironmentData, child.EnvironmentData);
            // The child's world matrix is its own transformation followed by the parent's world
            // matrix.
            Assert.Equal(child.GetTransformationMatrix() * composed.GetActualWorldMatrix(), child.WorldWhenDrawn);
            Assert.Equal(new[] { 1, 0 }, new[] { child.DrawCount, childOutOfView.DrawCount });

            scene.RenderShapesAlsoIfOutOfView = true;
            scene.Render(device);
            Assert.Equal(new[] { 2, 1 }, new[] { child.DrawCount, childOutOfView.DrawCount });

            composed.IsVisible = false;
            scene.Render(device);
            // Hiding the composed shape stops all of its children from drawing, even with
            // out-of-view rendering on.
            Assert.Equal(new[] { 2, 1 }, new[] { child.DrawCount, childOutOfView.DrawCount });
        }

        [Fact]
        public void BoundingBoxesComeFromTrianglesAndFromChildrenMovedByTheirOwnTransforms()
        {
            D3dComposedShape composed = new D3dComposedShape { TranslationX = 1000, ScalingX = 3 };
            // With no children the box is all zeros, and the composed shape's own translation and
            // scaling are not applied.
            Assert.Equal(new float[6], Extent(composed.GetBoundingBoxBeforeTransformation()));

            composed.Shapes.Add(new D3dBox { TranslationX = 2 });
            composed.Shapes.Add(new D3dBox { ScalingY = 4, RotationZ = (float)Math.PI / 2 });

            // A unit box spans -0.5 to 0.5 on each axis, whatever its own translation.
            Assert.Equal(new[] { -0.5f, -0.5f, -0.5f, 0.5f, 0.5f, 0.5f }, Extent(new D3dBox { TranslationX = 7 }.GetBoundingBoxBeforeTransformation()));
            float[] union = Extent(composed.GetBoundingBoxBeforeTransformation());
            // The first child spans X 1.5 to 2.5. The second child's Y span of plus or minus 2
            // turns into an X span of plus or minus 2. Their union on X is therefore -2 to 2.5,
            // and it is rounded because the rotation leaves tiny float residue.
            Assert.Equal(new[] { -2f, -0.5f, -0.5f, 2.5f, 0.5f, 0.5f }, union.Select((v) => (float)Math.Round(v, 4)));
        }
    }
}
