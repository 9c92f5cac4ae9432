using Microsoft.DirectX.Direct3D;

namespace MdxScene.Example
{
    /// <summary>
    /// A star that the heavy scene turns about one axis, and that counts itself in
    /// <see cref="DemoContext.RenderedStars"/> each time it is actually drawn.
    /// </summary>
    public class ExtendedStar : Star
    {
        private static readonly object _renderedStarsLock = new object();

        /// <summary>
        /// The axis that HeavySceneExampleWindow.UpdateScene turns the star about: 0 is X, 1 is Y
        /// and 2 is Z.
        /// </summary>
        public int RotationAxis { get; set; }

        /// <summary>
        /// The star is drawn through its composed shape, which Star.Render has just given the
        /// star's visibility, environment and out-of-view setting, so the star was drawn when that
        /// shape was to be rendered. The scene may render stars in parallel, so the count is taken
        /// under a lock.
        /// </summary>
        public override void Render(Device d3dDevice)
        {
            base.Render(d3dDevice);

            if (_composedStar.IsToBeRendered())
            {
                lock (_renderedStarsLock)
                {
                    ++DemoContext.RenderedStars;
                }
            }
        }
    }
}
