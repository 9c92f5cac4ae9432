using System.Drawing;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace MdxScene.Lights
{
    /// <summary>
    /// Light coming from infinitely far along one direction, given in world coordinates.
    /// </summary>
    public class D3dDirectionalLight : D3dLight
    {
        public float XDirection { get; set; }

        public float YDirection { get; set; }

        public float ZDirection { get; set; }

        public Color Diffuse { get; set; }

        protected override void InitLight(Light light)
        {
            light.Type = LightType.Directional;
            light.Direction = new Vector3(XDirection, YDirection, ZDirection);
            light.Diffuse = Diffuse;
        }
    }
}
