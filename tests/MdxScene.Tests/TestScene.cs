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
}
