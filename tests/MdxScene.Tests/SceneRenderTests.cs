/*
 * Tests of what rendering a scene does to a Direct3D device: its view and projection transforms,
 * its lights, its lighting and cull render states, and which shapes get drawn. Every test starts
 * from a new device from TestScene and renders a new scene. Drawn shapes are CountingBox
 * instances, which record the draw count, world matrix, material and device lock at the moment
 * they draw.
 */
using System.Drawing;
using System.Linq;
using MdxScene.Cameras;
using MdxScene.Lights;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using Xunit;

namespace MdxScene.Tests
{
    public class SceneRenderTests
    {
        [Fact]
        public void RenderPutsCameraMatricesAndPackedLightsOnTheDevice()
        {
            Device device = TestScene.CreateDevice();
            // A light slot left on before rendering is expected to be switched off, so render must
            // reset every slot and not only the ones it fills.
            device.Lights[5].Enabled = true; // left on by an earlier frame
            D3dScene scene = new D3dScene();
            D3dDirectionalLight first = new D3dDirectionalLight { XDirection = 1, Diffuse = Color.Red };
            D3dDirectionalLight second = new D3dDirectionalLight { YDirection = -1, Diffuse = Color.Blue };
            // The disabled light and the null entry are placed between the two enabled lights to
            // show that they take no slot.
            scene.Lights.AddRange(new D3dLight[] { first, new D3dDirectionalLight { Enabled = false }, null, second });

            scene.Render(device);

            Assert.Equal(scene.Camera.ViewMatrix, device.Transform.View);
            Assert.Equal(scene.Camera.ProjectionMatrix, device.Transform.Projection);
            // The camera's CurrentViewMatrix is expected to hold the view matrix that was last
            // applied.
            Assert.Equal(scene.Camera.ViewMatrix, scene.Camera.CurrentViewMatrix);
            // The enabled lights are packed into device slots 0 and 1 in list order, and all later
            // slots, including slot 5, end up off.
            Assert.Equal(new[] { true, true, false, false, false, false, false, false }, Enumerable.Range(0, device.Lights.Count).Select((i) => device.Lights[i].Enabled));
            // The light's Index is expected to record its packed slot (1), not its list position
            // (3).
            Assert.Equal(1, second.Index);
            Assert.Equal(LightType.Directional, device.Lights[1].Type);
            Assert.Equal(new Vector3(0, -1, 0), device.Lights[1].Direction);
            Assert.Equal(Color.Blue, device.Lights[1].Diffuse);
            Assert.Equal(Color.Red, device.Lights[0].Diffuse);
            Assert.True(device.RenderState.Lighting);
            Assert.True(device.RenderState.ZBufferEnable);
        }

        [Fact]
        public void LightingNeedsALightAndCullModeFollowsHandedness()
        {
            Device device = TestScene.CreateDevice();
            D3dScene scene = new D3dScene();

            scene.Render(device);
            Assert.False(device.RenderState.Lighting);
            // With no lights, lighting stays off, and the camera's default handedness gives
            // clockwise culling.
            Assert.Equal(Cull.Clockwise, device.RenderState.CullMode);

            scene.Camera.CoordinateSystem = CameraCoordinateSystem.LeftHanded;
            // One light that is present but disabled is enough to switch lighting on, yet its slot
            // stays off.
            scene.Lights.Add(new D3dDirectionalLight { Enabled = false });
            scene.Render(device);
            Assert.True(device.RenderState.Lighting);
            Assert.Equal(Cull.CounterClockwise, device.RenderState.CullMode);
            Assert.False(device.Lights[0].Enabled);
        }

        [Fact]
        public void ShapesOutOfViewOrHiddenAreNotDrawnUnlessAskedFor()
        {
            Device device = TestScene.CreateDevice();
            D3dScene scene = new D3dScene();
            CountingBox inView = new CountingBox { TranslationX = 10, ScalingY = 20, DefaultMaterial = new Material { Diffuse = Color.Green } };
            CountingBox aside = new CountingBox { TranslationX = 5000 };
            // A box at TranslationZ 2000 is expected to lie outside the default camera's view.
            CountingBox behindCamera = new CountingBox { TranslationZ = 2000 };
            CountingBox hidden = new CountingBox { IsVisible = false };
            scene.Shapes.AddRange(new[] { inView, aside, behindCamera, hidden });

            scene.Render(device);
            Assert.Equal(new[] { 1, 0, 0, 0 }, scene.Shapes.Cast<CountingBox>().Select((s) => s.DrawCount));
            // The world matrix and material are expected to be set on the device before Draw runs.
            Assert.Equal(inView.GetActualWorldMatrix(), inView.WorldWhenDrawn);
            Assert.Equal(Color.Green.ToArgb(), inView.MaterialWhenDrawn.Diffuse.ToArgb());

            scene.RenderShapesAlsoIfOutOfView = true;
            scene.Render(device);
            // Out-of-view boxes are now drawn as well, but the hidden box still is not, so
            // IsVisible is checked independently of the view test.
            Assert.Equal(new[] { 2, 1, 1, 0 }, scene.Shapes.Cast<CountingBox>().Select((s) => s.DrawCount));
        }

        [Fact]
        public void ParallelRenderingDrawsEveryShapeOnceUnderTheDeviceLock()
        {
            Device device = TestScene.CreateDevice();
            D3dScene scene = new D3dScene { RenderShapesParallelly = true };
            // Two hundred boxes spread along X from -100 to 99 give the parallel path enough work
            // to overlap.
            scene.Shapes.AddRange(Enumerable.Range(0, 200).Select((i) => new CountingBox { TranslationX = i - 100 }));

            scene.Render(device);

            Assert.All(scene.Shapes.Cast<CountingBox>(), (s) =>
            {
                Assert.Equal(1, s.DrawCount);
                // Each draw must hold the device's monitor, because the device is not shared
                // across threads unguarded.
                Assert.True(s.WasDeviceLockedWhenDrawn);
                // Each box sees its own world matrix, so setting the transform and drawing must
                // happen under one lock.
                Assert.Equal(s.GetActualWorldMatrix(), s.WorldWhenDrawn);
            });
        }
    }
}
