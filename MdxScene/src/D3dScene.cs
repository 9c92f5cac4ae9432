/*
 * Holds a camera, lights and shapes and draws them onto a Direct3D device on each Render call,
 * always in this order: device state and clear, camera, lights, then shapes. Picking turns a
 * surface point into a ray using the view and projection currently set on the device, not those of
 * Camera. It hit-tests every non-null shape, keeps the hits in LastPickIntersections and returns
 * the nearest shape, or its first pickable ancestor. The collections and the camera are created
 * lazily, so their getters never return null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MdxScene.Cameras;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using MdxScene.Lights;
using MdxScene.Shapes;

namespace MdxScene
{
    public class D3dScene
    {
        private D3dCamera _camera;
        private List<D3dLight> _lights;
        private List<D3dShape> _shapes;
        private List<IntersectResult> _lastPickIntersections;

        public D3dScene()
        {
            ClearColor = System.Drawing.Color.Black;
            RenderShapesParallelly = false;
        }

        /// <summary>
        /// A null device returns without drawing anything. If a step between BeginScene and
        /// EndScene throws, EndScene is not reached.
        /// </summary>
        public virtual void Render(Device d3dDevice)
        {
            if (null == d3dDevice)
                return;

            InitDevice(d3dDevice);

            d3dDevice.BeginScene();

            RenderCamera(d3dDevice);
            RenderLights(d3dDevice);
            RenderShapes(d3dDevice);

            d3dDevice.EndScene();
        }

        protected virtual void InitDevice(Device d3dDevice)
        {
            d3dDevice.RenderState.ZBufferEnable = true;

            // Lighting is switched on whenever the list has entries, even if all of them are null
            // or disabled.
            d3dDevice.RenderState.Lighting = this.Lights.Count > 0;
            // Culling follows the camera's handedness: left-handed removes counter-clockwise
            // faces, and any other setting removes clockwise ones.
            d3dDevice.RenderState.CullMode = (Camera.CoordinateSystem == CameraCoordinateSystem.LeftHanded) ? Cull.CounterClockwise : Cull.Clockwise;
            d3dDevice.RenderState.NormalizeNormals = true;
            d3dDevice.RenderState.DiffuseMaterialSource = ColorSource.Material;

            // Depth is cleared to 1.0, the far end of the depth range, so that any drawn pixel
            // passes the Z test.
            d3dDevice.Clear(ClearFlags.Target | ClearFlags.ZBuffer, ClearColor, 1.0f, 0);
        }

        protected virtual void RenderCamera(Device d3dDevice)
        {
            Camera.Render(d3dDevice);
        }

        protected virtual void RenderLights(Device d3dDevice)
        {
            // Every device slot is turned off first, so a light that was removed or disabled since
            // the last frame does not stay lit.
            for (int slotIndex = 0, slotCount = d3dDevice.Lights.Count; slotIndex < slotCount; ++slotIndex)
            {
                d3dDevice.Lights[slotIndex].Enabled = false;
            }

            // Indices count only the lights that are drawn, so slots are packed. For [A enabled,
            // null, B disabled, C enabled], A gets slot 0 and C gets slot 1. The index is also
            // written back onto each light.
            int lightIndex = 0;
            foreach (D3dLight light in Lights)
            {
                if (light != null && light.Enabled == true)
                {
                    light.Index = lightIndex;
                    light.Render(d3dDevice);
                    ++lightIndex;
                }
            }
        }

        protected virtual void RenderShapes(Device d3dDevice)
        {
            // Built once per frame from the camera and handed to every shape.
            var environmentData = GetShapeEnvironmentData();

            if (RenderShapesParallelly == true)
            {
                // With parallel rendering, the order in which shapes are drawn is not fixed.
                Parallel.ForEach(Shapes, (s) => RenderShape(s, environmentData, d3dDevice));
            }
            else
            {
                Shapes.ForEach((s) => RenderShape(s, environmentData, d3dDevice));
            }
        }

        protected virtual ShapeEnvironmentData GetShapeEnvironmentData()
        {
            return new ShapeEnvironmentData()
            {
                ViewMatrix = Camera.ViewMatrix,
                ProjectionMatrix = Camera.ProjectionMatrix
            };
        }

        protected virtual void RenderShape(D3dShape shape, ShapeEnvironmentData environmentData, Device d3dDevice)
        {
            if (shape == null) return;

            // Both settings are pushed onto the shape every frame, so a change to the scene
            // property takes effect on the next Render.
            shape.RenderAlsoIfOutOfView = RenderShapesAlsoIfOutOfView;
            shape.EnvironmentData = environmentData;
            shape.Render(d3dDevice);
        }

        /// <summary>
        /// Returns null when nothing is hit or when no shape up the Parent chain is pickable.
        /// LastPickIntersections is replaced even when the result is null.
        /// </summary>
        public D3dShape Pick(Device d3dDevice, float surfaceX, float surfaceY)
        {
            LastPickIntersections = GetPointIntersections(d3dDevice, surfaceX, surfaceY);
            D3dShape pickedShape = GetLastPickClosestShape();

            while (pickedShape != null && pickedShape.IsPickable == false)
            {
                pickedShape = pickedShape.Parent;
            }

            return pickedShape;
        }

        public List<IntersectResult> GetPointIntersections(Device d3dDevice, float surfaceX, float surfaceY)
        {
            // Depth 0 and 1 lie on the near and far planes. Unprojecting with an identity world
            // matrix gives both points in world space, and the direction between them is not
            // normalized.
            Vector3 nearPlanePoint = new Vector3(surfaceX, surfaceY, 0.0f);
            Vector3 farPlanePoint = new Vector3(surfaceX, surfaceY, 1.0f);
            nearPlanePoint.Unproject(d3dDevice.Viewport, d3dDevice.Transform.Projection, d3dDevice.Transform.View, Matrix.Identity);
            farPlanePoint.Unproject(d3dDevice.Viewport, d3dDevice.Transform.Projection, d3dDevice.Transform.View, Matrix.Identity);
            Vector3 rayDirection = Vector3.Subtract(farPlanePoint, nearPlanePoint);

            List<IntersectResult> res = new List<IntersectResult>();

            // Shapes are hit-tested on several threads at once, each into a list of its own that is
            // then added to the shared one under its lock, so the order of the results is not
            // deterministic. Null entries are skipped, as rendering skips them.
            Parallel.ForEach(Shapes.Where((s) => null != s), (shape) =>
            {
                List<IntersectResult> shapeResults = new List<IntersectResult>();
                shape.AddRayIntersections(nearPlanePoint, rayDirection, shapeResults);
                lock (res)
                {
                    res.AddRange(shapeResults);
                }
            });

            return res;
        }

        public D3dShape GetLastPickClosestShape()
        {
            // Results are ranked by their closest triangle hit. Each result needs at least one
            // triangle intersection, because Min over an empty list throws. An empty pick list
            // yields null.
            return LastPickIntersections
                .OrderBy(ir => ir.TriangleIntersections.Min(ti => ti.Dist))
                .Select(ir => ir.Shape).FirstOrDefault();
        }

        /// <summary>
        /// Only visible shapes are considered when fitting the view; null entries are skipped.
        /// </summary>
        public void AdjustCameraView(bool keepAspectRatio = true)
        {
            Camera.AdjustView(Shapes.Where((s) => null != s && s.IsVisible), keepAspectRatio);
        }

        public D3dCamera Camera
        {
            // If null is assigned, the next read creates a new default perspective camera.
            get { return _camera ?? (_camera = new D3dPerspectiveFovCamera()); }
            set { _camera = value; }
        }

        public List<D3dLight> Lights
        {
            get { return _lights ?? (_lights = new List<D3dLight>()); }
        }

        public List<D3dShape> Shapes
        {
            get { return _shapes ?? (_shapes = new List<D3dShape>()); }
        }

        public System.Drawing.Color ClearColor { get; set; }

        /// <summary>
        /// The getter never returns null; only Pick and derived classes replace the list.
        /// </summary>
        public List<IntersectResult> LastPickIntersections
        {
            get { return _lastPickIntersections ?? (_lastPickIntersections = new List<IntersectResult>()); }
            protected set { _lastPickIntersections = value; }
        }

        /// <summary>
        /// Set to false in the constructor; when true, shapes are drawn through Parallel.ForEach.
        /// </summary>
        public bool RenderShapesParallelly { get; set; }

        public bool RenderShapesAlsoIfOutOfView { get; set; }
    }
}
