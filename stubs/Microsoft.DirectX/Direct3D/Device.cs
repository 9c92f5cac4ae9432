// Stand-in for Managed DirectX's Direct3D device: a plain stand-in that draws nothing. It keeps
// what MdxScene sets on it (render states, transforms, viewport, lights, material, vertex format)
// so that it can be read back, and takes the scene and draw calls without doing anything.
using System;
using System.Drawing;

namespace Microsoft.DirectX.Direct3D
{
    public class Device : IDisposable
    {
        private readonly RenderStateManager _renderState = new RenderStateManager();
        private readonly Transforms _transform = new Transforms();
        private readonly LightsCollection _lights = new LightsCollection();

        /// <summary>
        /// The viewport starts as the whole back buffer of the first presentation parameters.
        /// </summary>
        public Device(int adapter, DeviceType deviceType, IntPtr renderWindowHandle, CreateFlags behaviorFlags, params PresentParameters[] presentationParameters)
        {
            Viewport = new Viewport
            {
                Width = presentationParameters[0].BackBufferWidth,
                Height = presentationParameters[0].BackBufferHeight,
                MaxZ = 1f
            };
        }

        public RenderStateManager RenderState
        {
            get { return _renderState; }
        }

        public Transforms Transform
        {
            get { return _transform; }
        }

        public Viewport Viewport { get; set; }

        public LightsCollection Lights
        {
            get { return _lights; }
        }

        public Material Material { get; set; }

        public VertexFormats VertexFormat { get; set; }

        public void BeginScene()
        {
        }

        public void EndScene()
        {
        }

        public void Clear(ClearFlags flags, Color color, float zdepth, int stencil)
        {
        }

        public void DrawUserPrimitives(PrimitiveType primitiveType, int primitiveCount, object vertexStreamZeroData)
        {
        }

        public Surface GetBackBuffer(int swapChain, int backBuffer, BackBufferType backBufferType)
        {
            return new Surface();
        }

        public void Dispose()
        {
        }
    }

    public class PresentParameters
    {
        public bool Windowed { get; set; }
        public SwapEffect SwapEffect { get; set; }
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public bool EnableAutoDepthStencil { get; set; }
        public DepthFormat AutoDepthStencilFormat { get; set; }
    }

    /// <summary>
    /// A surface of the stand-in has no native memory, so its pointer is zero.
    /// </summary>
    public class Surface : IDisposable
    {
        public IntPtr UnmanagedComPointer
        {
            get { return IntPtr.Zero; }
        }

        public void Dispose()
        {
        }
    }

    public class RenderStateManager
    {
        public bool ZBufferEnable { get; set; }
        public bool Lighting { get; set; }
        public Cull CullMode { get; set; }
        public bool NormalizeNormals { get; set; }
        public ColorSource DiffuseMaterialSource { get; set; }
        public Blend SourceBlend { get; set; }
        public Blend DestinationBlend { get; set; }
        public bool AlphaBlendEnable { get; set; }
    }

    /// <summary>
    /// Every transform starts as the identity.
    /// </summary>
    public class Transforms
    {
        public Transforms()
        {
            View = Projection = World = Matrix.Identity;
        }

        public Matrix View { get; set; }
        public Matrix Projection { get; set; }
        public Matrix World { get; set; }
    }

    public struct Viewport
    {
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float MinZ { get; set; }
        public float MaxZ { get; set; }
    }

    /// <summary>
    /// A fixed number of light slots, all off at first.
    /// </summary>
    public class LightsCollection
    {
        private readonly Light[] _lights = { new Light(), new Light(), new Light(), new Light(), new Light(), new Light(), new Light(), new Light() };

        public int Count
        {
            get { return _lights.Length; }
        }

        public Light this[int index]
        {
            get { return _lights[index]; }
        }
    }

    public class Light
    {
        public bool Enabled { get; set; }
        public LightType Type { get; set; }
        public Vector3 Direction { get; set; }
        public Color Diffuse { get; set; }
    }
}
