using System;
using System.Threading;
using MdxScene.Shapes;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace MdxScene.Tests
{
    internal static class TestScene
    {
        public const int SurfaceWidth = 800;
        public const int SurfaceHeight = 600;

        public static Device CreateDevice()
        {
            return new Device(0, DeviceType.Hardware, IntPtr.Zero, CreateFlags.SoftwareVertexProcessing,
                new PresentParameters { Windowed = true, BackBufferWidth = SurfaceWidth, BackBufferHeight = SurfaceHeight });
        }
    }

    /// <summary>
    /// A box that records its draws and what the device held when it drew.
    /// </summary>
    internal class CountingBox : D3dBox
    {
        public int DrawCount;
        public Matrix WorldWhenDrawn;
        public Material MaterialWhenDrawn;
        public bool WasDeviceLockedWhenDrawn = true;

        protected override void Draw(Device d3dDevice)
        {
            Interlocked.Increment(ref DrawCount);
            WorldWhenDrawn = d3dDevice.Transform.World;
            MaterialWhenDrawn = d3dDevice.Material;
            WasDeviceLockedWhenDrawn &= Monitor.IsEntered(d3dDevice);
            base.Draw(d3dDevice);
        }
    }

    /// <summary>
    /// A shape of a user's own that adds its results to the list it is given without a lock. It
    /// waits for the other shape of its barrier first, so that both add at the same time.
    /// </summary>
    internal class UnlockedHitsShape : D3dShape
    {
        public const int HitCount = 1000000;
        private readonly Barrier _start;

        public UnlockedHitsShape(Barrier start)
        {
            _start = start;
        }

        public override void AddRayIntersections(Vector3 rayOrigin, Vector3 rayDirection, System.Collections.Generic.List<IntersectResult> targetIntersectionsList)
        {
            IntersectResult result = new IntersectResult { Shape = this };
            _start.SignalAndWait(5000);
            for (int i = 0; i < HitCount; ++i)
            {
                targetIntersectionsList.Add(result);
            }
        }
    }
}
