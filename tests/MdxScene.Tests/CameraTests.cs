/*
 * Checks the cameras' settings, cached matrices, moves, turns and zooms against values worked out
 * by hand. The expectations assume a default camera at (0, 0, 1000) looking at the origin through
 * a 1000 by 1000 view. Each theory runs with a sign for world x, since screen right is +x in a
 * right-handed view and -x in a left-handed one.
 */
using System;
using MdxScene.Cameras;
using MdxScene.Shapes;
using Microsoft.DirectX;
using Xunit;

namespace MdxScene.Tests
{
    public class CameraTests
    {
        private static void AssertPosition(float x, float y, float z, D3dCamera camera)
        {
            Assert.Equal(x, camera.PositionX, 0.01f);
            Assert.Equal(y, camera.PositionY, 0.01f);
            Assert.Equal(z, camera.PositionZ, 0.01f);
        }

        private static void AssertTarget(float x, float y, float z, D3dCamera camera)
        {
            Assert.Equal(x, camera.TargetX, 0.01f);
            Assert.Equal(y, camera.TargetY, 0.01f);
            Assert.Equal(z, camera.TargetZ, 0.01f);
        }

        [Fact]
        public void MatricesAreRebuiltAfterEverySettingTheyDependOn()
        {
            D3dOrthoCamera camera = new D3dOrthoCamera();
            Matrix view = camera.ViewMatrix;
            Matrix projection = camera.ProjectionMatrix;

            // Changing the target and the width must rebuild both cached matrices, which then
            // equal freshly built ones.
            camera.TargetY = 5;
            camera.Width = 20;
            Assert.NotEqual(view, camera.ViewMatrix);
            Assert.NotEqual(projection, camera.ProjectionMatrix);
            Assert.Equal(camera.GetViewMatrix(), camera.ViewMatrix);
            Assert.Equal(camera.GetProjectionMatrix(), camera.ProjectionMatrix);

            view = camera.ViewMatrix;
            projection = camera.ProjectionMatrix;
            camera.CoordinateSystem = CameraCoordinateSystem.LeftHanded;
            Assert.NotEqual(view, camera.ViewMatrix);
            Assert.NotEqual(projection, camera.ProjectionMatrix);
        }

        [Fact]
        public void RelativeZMoveGoesAlongTheViewByAShareOfTheDepth()
        {
            // Position and target both move 4999.5 towards -z, half of 9999, so the depth the
            // share is taken of is 9999 here, not the 10000 between them.
            D3dPerspectiveFovCamera camera = new D3dPerspectiveFovCamera { PositionZ = 10000 };

            camera.RelativeZMove(0.5f);

            AssertPosition(0, 0, 5000.5f, camera);
            AssertTarget(0, 0, -4999.5f, camera);
        }

        [Theory]
        [InlineData(CameraCoordinateSystem.RightHanded, 1)]
        [InlineData(CameraCoordinateSystem.LeftHanded, -1)]
        public void OrthographicXyMoveSlidesTowardsTheScreensRight(CameraCoordinateSystem coordinateSystem, float worldXOfScreenRight)
        {
            // An orthographic move of 1 across and 0.5 up slides position and target together by
            // 500 and 250, half the view's size per unit.
            D3dOrthoCamera camera = new D3dOrthoCamera { CoordinateSystem = coordinateSystem };

            camera.RelativeXyMove(1, 0.5f);

            AssertPosition(500 * worldXOfScreenRight, 250, 1000, camera);
            AssertTarget(500 * worldXOfScreenRight, 250, 0, camera);
        }

        [Theory]
        [InlineData(CameraCoordinateSystem.RightHanded, 1)]
        [InlineData(CameraCoordinateSystem.LeftHanded, -1)]
        public void PerspectiveXyMoveTurnsInPlaceByHalfTheFieldOfView(CameraCoordinateSystem coordinateSystem, float worldXOfScreenRight)
        {
            // A perspective camera stays put and turns its target instead: a move of 1 turns by
            // half the horizontal field of view, atan(0.5), so the target stays 1000 away,
            // 1000·sin of that to the side.
            D3dPerspectiveCamera camera = new D3dPerspectiveCamera { CoordinateSystem = coordinateSystem };

            camera.RelativeXyMove(1, 0);

            float halfFovX = (float)Math.Atan(0.5);
            AssertPosition(0, 0, 1000, camera);
            AssertTarget(worldXOfScreenRight * 1000 * (float)Math.Sin(halfFovX), 0, 1000 - 1000 * (float)Math.Cos(halfFovX), camera);
        }

        [Theory]
        [InlineData(CameraCoordinateSystem.RightHanded, 1)]
        [InlineData(CameraCoordinateSystem.LeftHanded, -1)]
        public void RotationsTurnAQuarterPerQuarterTowardsTheSameSideOfTheScreen(CameraCoordinateSystem coordinateSystem, float sign)
        {
            D3dOrthoCamera camera = new D3dOrthoCamera { CoordinateSystem = coordinateSystem };

            // A quarter turn about the target swings the camera from +z round to the x axis; the
            // next, clockwise about the camera, leaves it there and sends the target 1000 along
            // -z.
            camera.RelativeRotateY(0.25f, CameraTransformationCenterPosition.TargetPosition, CameraRotationDirection.CounterClockwise);
            AssertPosition(sign * 1000, 0, 0, camera);
            AssertTarget(0, 0, 0, camera);

            camera.RelativeRotateY(0.25f, CameraTransformationCenterPosition.CameraPosition, CameraRotationDirection.Clockwise);
            AssertPosition(sign * 1000, 0, 0, camera);
            AssertTarget(sign * 1000, 0, -1000, camera);

            camera = new D3dOrthoCamera { CoordinateSystem = coordinateSystem };
            // Turning about x carries the camera to y -1000 below the target, and the up vector is
            // expected at +z.
            camera.RelativeRotateX(0.25f, CameraTransformationCenterPosition.TargetPosition, CameraRotationDirection.CounterClockwise);
            AssertPosition(0, -1000, 0, camera);
            Assert.Equal(1f, camera.UpZ, 0.001f);
        }

        [Fact]
        public void RotatingAboutTheViewAxisTurnsOnlyTheUpVectorOppositelyForTheTwoCentres()
        {
            D3dOrthoCamera aroundTarget = new D3dOrthoCamera();
            D3dOrthoCamera aroundCamera = new D3dOrthoCamera();

            // Each roll keeps its centre in place; the same clockwise direction is expected to
            // turn up to +x about the target but -x about the camera.
            aroundTarget.RelativeRotateZ(0.25f, CameraTransformationCenterPosition.TargetPosition, CameraRotationDirection.Clockwise);
            aroundCamera.RelativeRotateZ(0.25f, CameraTransformationCenterPosition.CameraPosition, CameraRotationDirection.Clockwise);

            AssertPosition(0, 0, 1000, aroundTarget);
            AssertTarget(0, 0, 0, aroundCamera);
            Assert.Equal(1f, aroundTarget.UpX, 0.001f);
            Assert.Equal(-1f, aroundCamera.UpX, 0.001f);
        }

        [Fact]
        public void ZoomsScaleTheViewAboutItsCentre()
        {
            // Zoom factors scale the view: 2 doubles the tangent of the default π/8 half angle,
            // and factors 3 and 1 multiply the aspect ratio by 3.
            D3dPerspectiveFovCamera fov = new D3dPerspectiveFovCamera();
            fov.Zoom(2, 2);
            Assert.Equal(2 * Math.Atan(2 * Math.Tan(Math.PI / 8)), fov.FieldOfViewY, 4);
            Assert.Equal(1f, fov.AspectRatio, 4);
            fov.Zoom(3, 1);
            Assert.Equal(3f, fov.AspectRatio, 4);

            // Scaling 0..100 by 2 about its centre 50 gives -50..150; a height halved to -250..250
            // shows the default bottom and top were ±500.
            D3dOrthoOffCenterCamera orthoOffCenter = new D3dOrthoOffCenterCamera { Left = 0, Right = 100 };
            orthoOffCenter.Zoom(2, 0.5f);
            Assert.Equal(new[] { -50f, 150f, -250f, 250f }, new[] { orthoOffCenter.Left, orthoOffCenter.Right, orthoOffCenter.Bottom, orthoOffCenter.Top });

            D3dPerspectiveOffCenterCamera perspectiveOffCenter = new D3dPerspectiveOffCenterCamera { Left = 0, Right = 1 };
            perspectiveOffCenter.Zoom(2, 2);
            Assert.Equal(new[] { -0.5f, 1.5f, -1f, 1f }, new[] { perspectiveOffCenter.Left, perspectiveOffCenter.Right, perspectiveOffCenter.Bottom, perspectiveOffCenter.Top });
        }

        [Fact]
        public void TheDefaultOffCenterPerspectiveCameraShowsWorldUpAboveTheCentre()
        {
            D3dPerspectiveOffCenterCamera camera = new D3dPerspectiveOffCenterCamera();
            Vector3 up = new Vector3(0, 100, 0);

            // Projected y 0.2 for a point 100 up means world up shows above the centre, not below
            // it.
            up.TransformCoordinate(camera.ViewMatrix * camera.ProjectionMatrix);

            Assert.Equal(0.2f, up.Y, 0.001f);
        }

        [Fact]
        public void AnOffCenterOrthographicCameraMovesOnlyByTheOffset()
        {
            // A frustum lying wholly to one side of the view axis: a zero move must not shift the
            // camera, and a fit must still bring a box 3000 to the side into view.
            D3dOrthoOffCenterCamera camera = new D3dOrthoOffCenterCamera { Left = 0, Right = 1000, Bottom = 0, Top = 1000 };
            camera.RelativeXyMove(0, 0);
            AssertPosition(0, 0, 1000, camera);
            AssertTarget(0, 0, 0, camera);

            D3dScene scene = new D3dScene { Camera = camera };
            scene.Shapes.Add(new D3dBox { TranslationX = 3000 });
            scene.AdjustCameraView();
            Assert.False(camera.GetShapeProjectionBoundingBox(scene.Shapes[0]).IsOutOfBoundingBox(-1, -1, 0, 1, 1, 1));
        }

        [Fact]
        public void ZoomToProjectionRegionCentresAndScalesToTheRegion()
        {
            D3dOrthoCamera camera = new D3dOrthoCamera();
            // The corners (0, 1) and (1, 0.5) are in projection units, where the view spans 2:
            // their centre (0.5, 0.75) maps to (250, 375), and sizes 1 and 0.5 to 500 and 250.
            camera.ZoomToProjectionRegion(0, 1, 1, 0.5f);
            AssertPosition(250, 375, 1000, camera);
            Assert.Equal(new[] { 500f, 250f }, new[] { camera.Width, camera.Height });

            camera = new D3dOrthoCamera();
            // With the last argument true both sides come out as the larger, 500.
            camera.ZoomToProjectionRegion(0, 1, 1, 0.5f, true);
            Assert.Equal(new[] { 500f, 500f }, new[] { camera.Width, camera.Height });
        }
    }
}
