/*
 * Checks picking in a scene: a screen point becomes a ray, each shape adds its triangle hits with
 * distances, and Pick chooses the nearest hit shape. A shape that is not pickable yields its
 * pickable parent, and shapes hidden from hit tests, with their children, add no hits. The point
 * and ray queries are also checked against each other and against worked distances.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using MdxScene.Shapes;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace MdxScene.Tests
{
    public class PickTests
    {
        /// <summary>
        /// The centre of the test surface, on the default camera's view axis.
        /// </summary>
        private const float CenterX = TestScene.SurfaceWidth / 2f;
        private const float CenterY = TestScene.SurfaceHeight / 2f;

        [Fact]
        public void PickReturnsTheNearerShapeUnderThePointAndNullOverNothing()
        {
            Device device = TestScene.CreateDevice();
            D3dScene scene = new D3dScene();
            D3dBox far = new D3dBox { ScalingX = 100, ScalingY = 100, ScalingZ = 100, TranslationZ = -500 };
            D3dBox near = new D3dBox { ScalingX = 100, ScalingY = 100, ScalingZ = 100 };
            scene.Shapes.AddRange(new[] { far, near });
            // Rendering first sets up the device the point is unprojected through.
            scene.Render(device);

            // Both boxes lie on the centre ray, so both count; near's front at z 50 beats far's at
            // -450, and a corner point misses both and clears the last results.
            Assert.Same(near, scene.Pick(device, CenterX, CenterY));
            Assert.Equal(2, scene.LastPickIntersections.Count);
            Assert.Null(scene.Pick(device, 5, 5));
            Assert.Empty(scene.LastPickIntersections);
        }

        [Fact]
        public void PickSkipsHitTestInvisibleShapesAndFallsBackToPickableParents()
        {
            Device device = TestScene.CreateDevice();
            D3dScene scene = new D3dScene();
            D3dComposedShape composed = new D3dComposedShape { TranslationZ = -500 };
            composed.Shapes.Add(new D3dBox { ScalingX = 100, ScalingY = 100, ScalingZ = 100, IsPickable = false });
            D3dBox glass = new D3dBox { ScalingX = 100, ScalingY = 100, ScalingZ = 100, IsHitTestVisible = false };
            scene.Shapes.AddRange(new D3dShape[] { composed, glass });
            scene.Render(device);

            Assert.Same(composed, scene.Pick(device, CenterX, CenterY));

            // An unpickable composed shape still lets its child's hit count but has nothing to
            // return; once it is hidden from hit tests, its child adds no hit either.
            composed.IsPickable = false;
            Assert.Null(scene.Pick(device, CenterX, CenterY));
            Assert.Single(scene.LastPickIntersections);

            composed.IsHitTestVisible = false;
            Assert.Null(scene.Pick(device, CenterX, CenterY));
            Assert.Empty(scene.LastPickIntersections);
        }

        [Fact]
        public void PointIntersectionsKeepTheResultsOfEveryShapeWhenShapesAddThemAtOnce()
        {
            Device device = TestScene.CreateDevice();
            D3dScene scene = new D3dScene();
            // The two shapes share a two-party Barrier, and the result must hold HitCount hits
            // from each.
            Barrier start = new Barrier(2);
            scene.Shapes.AddRange(new[] { new UnlockedHitsShape(start), new UnlockedHitsShape(start) });

            Assert.Equal(2 * UnlockedHitsShape.HitCount, scene.GetPointIntersections(device, CenterX, CenterY).Count);
        }

        [Fact]
        public void RayDistancesAreInWorldSpaceInUnitsOfTheDirection()
        {
            // The box spans z -2..0 once scaled and moved, so a ray from z 10 stepping 2 a unit
            // meets its front at 5 and its back at 6.
            D3dBox box = new D3dBox { ScalingX = 2, ScalingY = 2, ScalingZ = 2, TranslationZ = -1 };
            List<IntersectResult> results = new List<IntersectResult>();

            box.AddRayIntersections(new Vector3(0.1f, 0.2f, 10), new Vector3(0, 0, -2), results);

            IntersectResult result = Assert.Single(results);
            Assert.Same(box, result.Shape);
            Assert.Collection(result.TriangleIntersections.Select((i) => i.Dist).OrderBy((d) => d),
                (d) => Assert.Equal(5f, d, 1e-4f),
                (d) => Assert.Equal(6f, d, 1e-4f));

            // Turned away from the box, the ray finds nothing ahead of its start, so no result is
            // added.
            box.AddRayIntersections(new Vector3(0.1f, 0.2f, 10), new Vector3(0, 0, 2), results);
            Assert.Single(results);
        }

        [Fact]
        public void PointIntersectionsUnprojectThroughTheDeviceLikeTheScene()
        {
            Device device = TestScene.CreateDevice();
            D3dScene scene = new D3dScene();
            D3dBox box = new D3dBox { ScalingX = 100, ScalingY = 100, ScalingZ = 100, TranslationX = 30 };
            scene.Shapes.Add(box);
            scene.Render(device);
            List<IntersectResult> results = new List<IntersectResult>();

            // One box's point query must give the same distances as the scene's, so a shape
            // unprojects the point as the scene does.
            box.AddPointIntersections(device, CenterX, CenterY, results);

            IntersectResult fromScene = Assert.Single(scene.GetPointIntersections(device, CenterX, CenterY));
            Assert.Equal(fromScene.TriangleIntersections.ConvertAll((i) => i.Dist), Assert.Single(results).TriangleIntersections.ConvertAll((i) => i.Dist));
        }
    }
}
