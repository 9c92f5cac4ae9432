using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace MdxScene.Shapes
{
    /// <summary>
    /// A shape made of other shapes. The children are placed relative to it: they are drawn and
    /// hit-tested with it as their Parent, with its environment data and its out-of-view setting.
    /// </summary>
    public class D3dComposedShape : D3dShape
    {
        private List<D3dShape> _shapes;

        public List<D3dShape> Shapes
        {
            get { return _shapes ?? (_shapes = new List<D3dShape>()); }
        }

        public bool RenderShapesParallelly { get; set; }

        public override void Render(Device d3dDevice)
        {
            if (!IsToBeRendered()) return;

            if (RenderShapesParallelly)
            {
                Parallel.ForEach(Shapes, (s) => RenderShape(s, d3dDevice));
            }
            else
            {
                Shapes.ForEach((s) => RenderShape(s, d3dDevice));
            }
        }

        private void RenderShape(D3dShape shape, Device d3dDevice)
        {
            if (null == shape) return;

            shape.Parent = this;
            shape.EnvironmentData = EnvironmentData;
            shape.RenderAlsoIfOutOfView = RenderAlsoIfOutOfView;
            shape.Render(d3dDevice);
        }

        public override void AddRayIntersections(Vector3 rayOrigin, Vector3 rayDirection, List<IntersectResult> targetIntersectionsList)
        {
            if (!IsHitTestVisible) return;

            foreach (D3dShape shape in Shapes.Where((s) => null != s))
            {
                shape.Parent = this;
                shape.AddRayIntersections(rayOrigin, rayDirection, targetIntersectionsList);
            }
        }

        /// <summary>
        /// The union of the children's boxes, each moved by the child's own transform.
        /// </summary>
        public override BoundingBox GetBoundingBoxBeforeTransformation()
        {
            return GetBoundingBox(Shapes.Where((s) => null != s).SelectMany((s) =>
            {
                BoundingBox boundingBox = s.GetBoundingBoxBeforeTransformation();
                boundingBox.TransformCoordinates(s.GetTransformationMatrix());
                return new[]
                {
                    new Vector3(boundingBox.GetMinimalX(), boundingBox.GetMinimalY(), boundingBox.GetMinimalZ()),
                    new Vector3(boundingBox.GetMaximalX(), boundingBox.GetMaximalY(), boundingBox.GetMaximalZ())
                };
            }));
        }
    }
}
