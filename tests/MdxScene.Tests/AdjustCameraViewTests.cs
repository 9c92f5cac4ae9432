/*
 * Checks that fitting a camera to shapes leaves their projected region inside the clip volume, x
 * and y from -1 to 1 and z from 0 to 1. It also checks that the region is fitted rather than
 * merely contained, that the far plane is moved behind deep shapes, and that the region of no
 * shapes is the whole view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MdxScene.Cameras;
using MdxScene.Shapes;
using Xunit;

namespace MdxScene.Tests
{
    public class AdjustCameraViewTests
    {
        /// <summary>
        /// Four camera kinds, two of them left-handed, so that centred and off-centre, perspective
        /// and orthographic projections are all checked.
        /// </summary>
        public static IEnumerable<object[]> Cameras()
        {
            yield return new object[] { new D3dPerspectiveFovCamera() };
            yield return new object[] { new D3dPerspectiveCamera { CoordinateSystem = CameraCoordinateSystem.LeftHanded } };
            yield return new object[] { new D3dOrthoCamera() };
            yield return new object[] { new D3dOrthoOffCenterCamera { CoordinateSystem = CameraCoordinateSystem.LeftHanded } };
        }

        [Theory]
        [MemberData(nameof(Cameras))]
        public void AdjustCameraViewFitsEveryVisibleShapeIntoView(D3dCamera camera)
        {
            D3dScene scene = new D3dScene { Camera = camera };
            D3dShape[] visible =
            {
                new D3dBox { TranslationX = 3000, ScalingX = 50, ScalingY = 50, ScalingZ = 50 },
                new D3dBox { TranslationX = 3300, TranslationY = 200, TranslationZ = -400, ScalingX = 50, ScalingY = 50, ScalingZ = 50 },
            };
            scene.Shapes.AddRange(visible);
            // A hidden box far off on the other side; had it been counted, the two visible boxes
            // could not reach the edge of the view in the check below.
            scene.Shapes.Add(new D3dBox { TranslationX = -90000, IsVisible = false });

            scene.AdjustCameraView();

            BoundingBox region = camera.GetShapesProjectionBoundingBox(visible);
            Assert.InRange(region.GetMinimalX(), -1.001f, 1f);
            Assert.InRange(region.GetMaximalX(), -1f, 1.001f);
            Assert.InRange(region.GetMinimalY(), -1.001f, 1f);
            Assert.InRange(region.GetMaximalY(), -1f, 1.001f);
            Assert.InRange(region.GetMinimalZ(), 0f, 1f);
            Assert.InRange(region.GetMaximalZ(), 0f, 1f);
            // Fitted, not only in view: the region reaches the edge on its longer side.
            float[] extents = { region.GetMinimalX(), region.GetMaximalX(), region.GetMinimalY(), region.GetMaximalY() };
            // Two-place precision: the largest absolute extent must round to 1.00, so the region
            // touches the view's edge on its longer side.
            Assert.Equal(1f, extents.Max((e) => Math.Abs(e)), 2);
            Assert.All(visible, (s) => Assert.False(camera.GetShapeProjectionBoundingBox(s).IsOutOfBoundingBox(-1, -1, 0, 1, 1, 1)));
        }

        [Fact]
        public void AdjustViewMovesUpToTheShapesAndPushesTheFarPlaneBehindThem()
        {
            // The box runs from z -4000 to -6000, at least 5000 from the default camera and far
            // past a 100 far plane; a far plane of 2000 to 3000 with the front near depth 0 means
            // the camera came up to the box.
            D3dOrthoCamera camera = new D3dOrthoCamera { ZFarPlane = 100 };
            D3dShape[] shapes = { new D3dBox { TranslationZ = -5000, ScalingZ = 2000 } };

            camera.AdjustView(shapes);

            BoundingBox region = camera.GetShapesProjectionBoundingBox(shapes);
            Assert.InRange(region.GetMinimalZ(), 0f, 0.1f);
            Assert.InRange(region.GetMaximalZ(), 0.5f, 1f);
            Assert.InRange(camera.ZFarPlane, 2000f, 3000f);
        }

        [Fact]
        public void TheRegionOfNoShapesIsTheWholeView()
        {
            // With no shapes, the expected region is the whole clip volume that the fit test
            // measures against.
            BoundingBox region = new D3dOrthoCamera().GetShapesProjectionBoundingBox(new D3dShape[0]);

            Assert.Equal(new[] { -1f, -1f, 0f, 1f, 1f, 1f }, new[] { region.GetMinimalX(), region.GetMinimalY(), region.GetMinimalZ(), region.GetMaximalX(), region.GetMaximalY(), region.GetMaximalZ() });
        }
    }
}
