using System;
using System.Collections.Generic;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;

namespace MdxScene.Shapes
{
    /// <summary>
    /// Base for all shapes: placement, flags, and the out-of-view and picking rules they share. A
    /// bare shape knows no extent and no triangles, so it draws nothing and is never hit.
    /// </summary>
    public abstract class D3dShape
    {
        protected D3dShape()
        {
            IsPickable = true;
            IsVisible = true;
            IsHitTestVisible = true;
            ScalingX = ScalingY = ScalingZ = 1f;
        }

        #region Properties

        /// <summary>
        /// The shape whose world matrix this shape's own transform is relative to, and whom
        /// D3dScene.Pick falls back to when this shape is not pickable.
        /// </summary>
        public D3dShape Parent { get; set; }

        public bool IsPickable { get; set; }

        public bool IsVisible { get; set; }

        public bool IsHitTestVisible { get; set; }

        public bool RenderAlsoIfOutOfView { get; set; }

        public ShapeEnvironmentData EnvironmentData { get; set; }

        public Material DefaultMaterial { get; set; }

        public float TranslationX { get; set; }
        public float TranslationY { get; set; }
        public float TranslationZ { get; set; }

        public float ScalingX { get; set; }
        public float ScalingY { get; set; }
        public float ScalingZ { get; set; }

        /// <summary>
        /// Rotations are in radians.
        /// </summary>
        public float RotationX { get; set; }
        public float RotationY { get; set; }
        public float RotationZ { get; set; }

        #endregion

        #region Render Methods

        public virtual void Render(Device d3dDevice)
        {
        }

        /// <summary>
        /// True when the shape is visible and, unless it renders also out of view, its bounding
        /// box moved by its world matrix and the environment's view and projection touches the
        /// view volume: x and y in -1..1, z in 0..1. Without environment data nothing is out of
        /// view.
        /// </summary>
        public bool IsToBeRendered()
        {
            if (!IsVisible) return false;
            if (RenderAlsoIfOutOfView || null == EnvironmentData) return true;

            BoundingBox boundingBox = GetBoundingBoxBeforeTransformation();
            boundingBox.TransformCoordinates(GetActualWorldMatrix() * EnvironmentData.ViewMatrix * EnvironmentData.ProjectionMatrix);
            return !boundingBox.IsOutOfBoundingBox(-1f, -1f, 0f, 1f, 1f, 1f);
        }

        #endregion

        #region Intersections

        /// <summary>
        /// Unprojects the surface point at depths 0 and 1 through the device's viewport,
        /// projection and view, as D3dScene.GetPointIntersections does, and adds that ray's
        /// intersections.
        /// </summary>
        public virtual void AddPointIntersections(Device d3dDevice, float surfaceX, float surfaceY, List<IntersectResult> targetIntersectionsList)
        {
            Vector3 nearPlanePoint = new Vector3(surfaceX, surfaceY, 0.0f);
            Vector3 farPlanePoint = new Vector3(surfaceX, surfaceY, 1.0f);
            lock (d3dDevice)
            {
                nearPlanePoint.Unproject(d3dDevice.Viewport, d3dDevice.Transform.Projection, d3dDevice.Transform.View, Matrix.Identity);
                farPlanePoint.Unproject(d3dDevice.Viewport, d3dDevice.Transform.Projection, d3dDevice.Transform.View, Matrix.Identity);
            }

            AddRayIntersections(nearPlanePoint, Vector3.Subtract(farPlanePoint, nearPlanePoint), targetIntersectionsList);
        }

        /// <summary>
        /// The ray is in world space and distances are in units of its direction's length. A shape
        /// that is hit adds one IntersectResult. D3dScene gives each of its shapes a list of its
        /// own, so a shape adds without a lock.
        /// </summary>
        public virtual void AddRayIntersections(Vector3 rayOrigin, Vector3 rayDirection, List<IntersectResult> targetIntersectionsList)
        {
        }

        #endregion

        #region Transformation

        public virtual BoundingBox GetBoundingBoxBeforeTransformation()
        {
            return GetBoundingBox(new Vector3[0]);
        }

        /// <summary>
        /// The shape's own transform: scaling, then rotation about X, Y and Z, then translation.
        /// </summary>
        public Matrix GetTransformationMatrix()
        {
            return Matrix.Scaling(ScalingX, ScalingY, ScalingZ)
                * Matrix.RotationX(RotationX)
                * Matrix.RotationY(RotationY)
                * Matrix.RotationZ(RotationZ)
                * Matrix.Translation(TranslationX, TranslationY, TranslationZ);
        }

        /// <summary>
        /// The shape's own transform followed by its parent's actual world matrix.
        /// </summary>
        public virtual Matrix GetActualWorldMatrix()
        {
            Matrix worldMatrix = GetTransformationMatrix();
            return null == Parent ? worldMatrix : worldMatrix * Parent.GetActualWorldMatrix();
        }

        /// <summary>
        /// The smallest axis aligned box around the positions; with none, the empty box at the
        /// origin.
        /// </summary>
        protected static BoundingBox GetBoundingBox(IEnumerable<Vector3> positions)
        {
            Vector3 minimalValues = new Vector3();
            Vector3 maximalValues = new Vector3();
            bool isFirst = true;
            foreach (Vector3 position in positions)
            {
                minimalValues = isFirst ? position : new Vector3(Math.Min(minimalValues.X, position.X), Math.Min(minimalValues.Y, position.Y), Math.Min(minimalValues.Z, position.Z));
                maximalValues = isFirst ? position : new Vector3(Math.Max(maximalValues.X, position.X), Math.Max(maximalValues.Y, position.Y), Math.Max(maximalValues.Z, position.Z));
                isFirst = false;
            }

            return new BoundingBox(minimalValues, maximalValues);
        }

        #endregion
    }
}
