// Stand-in for the Managed DirectX Direct3D enumerations that MdxScene uses, with Direct3D 9's
// values.
using System;

namespace Microsoft.DirectX.Direct3D
{
    public enum DeviceType
    {
        Hardware = 1
    }

    [Flags]
    public enum CreateFlags
    {
        FpuPreserve = 0x2,
        MultiThreaded = 0x4,
        SoftwareVertexProcessing = 0x20
    }

    public enum SwapEffect
    {
        Discard = 1
    }

    public enum DepthFormat
    {
        D16 = 80
    }

    public enum BackBufferType
    {
        Mono = 0
    }

    [Flags]
    public enum ClearFlags
    {
        Target = 1,
        ZBuffer = 2
    }

    /// <summary>
    /// Managed DirectX's Cull also has None (1); this stub gives only the two directions.
    /// </summary>
    public enum Cull
    {
        Clockwise = 2,
        CounterClockwise = 3
    }

    public enum ColorSource
    {
        Material = 0
    }

    public enum Blend
    {
        SourceAlpha = 5,
        InvSourceAlpha = 6
    }

    public enum LightType
    {
        Directional = 3
    }

    public enum PrimitiveType
    {
        TriangleList = 4
    }

    [Flags]
    public enum VertexFormats
    {
        Position = 2,
        Normal = 16
    }
}
