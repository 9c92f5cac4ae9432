using Microsoft.DirectX.Direct3D;

namespace MdxScene.Lights
{
    /// <summary>
    /// Base for all lights. D3dScene gives each enabled light its device slot in Index before it
    /// renders it.
    /// </summary>
    public abstract class D3dLight
    {
        protected D3dLight()
        {
            Enabled = true;
        }

        public int Index { get; set; }

        public bool Enabled { get; set; }

        /// <summary>
        /// Puts the light into the device's light slot Index and turns that slot on, under the
        /// device lock like every other change of the device.
        /// </summary>
        public virtual void Render(Device d3dDevice)
        {
            lock (d3dDevice)
            {
                Light light = d3dDevice.Lights[Index];
                InitLight(light);
                light.Enabled = true;
            }
        }

        protected abstract void InitLight(Light light);
    }
}
