// Stand-in for Managed DirectX's Direct3D Material and ColorValue: only the members that MdxScene
// and its example call. Diffuse and DiffuseColor are two views of one colour.
using System;
using System.Drawing;

namespace Microsoft.DirectX.Direct3D
{
    public struct Material
    {
        public ColorValue DiffuseColor { get; set; }

        public Color Diffuse
        {
            get { return Color.FromArgb(ToByte(DiffuseColor.Alpha), ToByte(DiffuseColor.Red), ToByte(DiffuseColor.Green), ToByte(DiffuseColor.Blue)); }
            set { DiffuseColor = new ColorValue(value.R / 255f, value.G / 255f, value.B / 255f, value.A / 255f); }
        }

        private static int ToByte(float component)
        {
            return (int)Math.Round(Math.Clamp(component, 0f, 1f) * 255f);
        }
    }

    /// <summary>
    /// Components are nominally 0..1; larger values are kept.
    /// </summary>
    public struct ColorValue
    {
        public ColorValue(float red, float green, float blue, float alpha)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }

        public float Red { get; set; }
        public float Green { get; set; }
        public float Blue { get; set; }
        public float Alpha { get; set; }
    }
}
