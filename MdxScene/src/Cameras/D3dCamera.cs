/*
 * Describes a scene camera with a position, a target, an up vector, near and far planes, and a
 * left- or right-handed coordinate system. It turns these into a view matrix and a projection
 * matrix and pushes both to a Direct3D device. Each setter takes the instance lock and clears the
 * cache flag of the matrix it affects. The ViewMatrix and ProjectionMatrix getters rebuild a
 * matrix only when its flag is clear. Moves and rotations rewrite position, target and up through
 * the same setters, so they never touch the matrices directly. AdjustView fits a set of shapes
 * into the view by repeatedly projecting their bounds, re-centring, pushing the camera along its
 * view direction or the far plane, and zooming.
 */
using MdxScene.Shapes;
using Microsoft.DirectX;
using Microsoft.DirectX.Direct3D;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace MdxScene.Cameras
{
    /// <summary>
    /// Subclasses supply the projection (GetProjectionMatrix), in-plane moves (RelativeXyMove) and
    /// Zoom. Any property of theirs that feeds the projection must clear _isProjectionMatrixValid,
    /// or the stale cached matrix keeps being returned.
    /// </summary>
    public abstract class D3dCamera
    {
        #region Properties

        #region General Camera Properties

        /// <summary>
        /// Both LookAt and the projection have separate LH and RH variants, so changing the
        /// handedness clears both caches.
        /// </summary>
        private CameraCoordinateSystem _coordinateSystem;
        public CameraCoordinateSystem CoordinateSystem
        {
            // Getters here read the field without the lock; only setters and the matrix getters
            // lock.
            get { return _coordinateSystem; }
            set
            {
                lock (this)
                {
                    _coordinateSystem = value;
                    _isViewMatrixValid = false;
                    _isProjectionMatrixValid = false;
                }
            }
        }

        /// <summary>
        /// Position, target and up setters clear only the view cache, because the projection does
        /// not depend on them.
        /// </summary>
        private float _positionX;
        public float PositionX
        {
            get { return _positionX; }
            set
            {
                lock (this)
                {
                    _positionX = value;
                    _isViewMatrixValid = false;
                }
            }
        }

        private float _positionY;
        public float PositionY
        {
            get { return _positionY; }
            set
            {
                lock (this)
                {
                    _positionY = value;
                    _isViewMatrixValid = false;
                }
            }
        }

        private float _positionZ;
        public float PositionZ
        {
            get { return _positionZ; }
            set
            {
                lock (this)
                {
                    _positionZ = value;
                    _isViewMatrixValid = false;
                }
            }
        }

        private float _targetX;
        public float TargetX
        {
            get { return _targetX; }
            set
            {
                lock (this)
                {
                    _targetX = value;
                    _isViewMatrixValid = false;
                }
            }
        }

        private float _targetY;
        public float TargetY
        {
            get { return _targetY; }
            set
            {
                lock (this)
                {
                    _targetY = value;
                    _isViewMatrixValid = false;
                }
            }
        }

        private float _targetZ;
        public float TargetZ
        {
            get { return _targetZ; }
            set
            {
                lock (this)
                {
                    _targetZ = value;
                    _isViewMatrixValid = false;
                }
            }
        }

        /// <summary>
        /// The up vector is stored as given and need not have unit length.
        /// GetRelativeYAxisDirection normalizes a copy, and NormalizeUpVector rewrites the fields.
        /// </summary>
        private float _upX;
        public float UpX
        {
            get { return _upX; }
            set
            {
                lock (this)
                {
                    _upX = value;
                    _isViewMatrixValid = false;
                }
            }
        }

        private float _upY;
        public float UpY
        {
            get { return _upY; }
            set
            {
                lock (this)
                {
                    _upY = value;
                    _isViewMatrixValid = false;
                }
            }
        }

        private float _upZ;
        public float UpZ
        {
            get { return _upZ; }
            set
            {
                lock (this)
                {
                    _upZ = value;
                    _isViewMatrixValid = false;
                }
            }
        }

        /// <summary>
        /// Besides the projection, the near plane is the zero point of the depth scale in
        /// GetShapeProjectionRegion and in RelativeZMove, which both measure depth in units of
        /// ZFarPlane - ZNearPlane.
        /// </summary>
        private float _zNearPlane;
        public float ZNearPlane
        {
            get { return _zNearPlane; }
            set
            {
                lock (this)
                {
                    _zNearPlane = value;
                    _isProjectionMatrixValid = false;
                }
            }
        }

        /// <summary>
        /// AdjustView may enlarge this value when shapes lie beyond it.
        /// </summary>
        private float _zFarPlane;
        public float ZFarPlane
        {
            get { return _zFarPlane; }
            set
            {
                lock (this)
                {
                    _zFarPlane = value;
                    _isProjectionMatrixValid = false;
                }
            }
        }

        #endregion

        #region View Matrix

        /// <summary>
        /// Last computed view matrix; it is valid only while _isViewMatrixValid is true.
        /// </summary>
        private Matrix _viewMatrix;
        /// <summary>
        /// Protected so that derived classes can force a rebuild.
        /// </summary>
        protected bool _isViewMatrixValid;

        /// <summary>
        /// Lazily rebuilds the matrix from GetViewMatrix under the lock, so concurrent readers and
        /// setters see either the old or the rebuilt matrix together with its flag.
        /// </summary>
        public Matrix ViewMatrix
        {
            get
            {
                lock (this)
                {
                    if (!_isViewMatrixValid)
                    {
                        _viewMatrix = GetViewMatrix();
                        _isViewMatrixValid = true;
                    }

                    return _viewMatrix;
                }
            }
        }

        #endregion

        #region Projection Matrix

        /// <summary>
        /// Cached projection; derived classes clear _isProjectionMatrixValid from their own setters
        /// (width, height, left, right and so on).
        /// </summary>
        private Matrix _projectionMatrix;
        protected bool _isProjectionMatrixValid;

        /// <summary>
        /// Same lazy pattern as ViewMatrix, but delegates to the abstract GetProjectionMatrix.
        /// </summary>
        public Matrix ProjectionMatrix
        {
            get
            {
                lock (this)
                {
                    if (!_isProjectionMatrixValid)
                    {
                        _projectionMatrix = GetProjectionMatrix();
                        _isProjectionMatrixValid = true;
                    }

                    return _projectionMatrix;
                }
            }
        }

        #endregion

        #region Current Matrices

        /// <summary>
        /// Snapshot of the matrices last sent to the device by Render; later property changes do
        /// not alter it until Render runs again.
        /// </summary>
        public Matrix CurrentViewMatrix { get; protected set; }
        public Matrix CurrentProjectionMatrix { get; protected set; }

        #endregion

        #region Properties Related to View Adjustment

        /// <summary>
        /// Default: 100
        /// </summary>
        public int MaxMoveTriesForAdjustmentAlgorithm { get; set; }

        #endregion

        #endregion

        /// <summary>
        /// Defaults: a right-handed camera at (0,0,1000) looking at the origin with +Y up, and
        /// planes at 1 and 10000. Going through the setters also clears both cache flags, so the
        /// first matrix read computes fresh values.
        /// </summary>
        protected D3dCamera()
        {
            this.CoordinateSystem = CameraCoordinateSystem.RightHanded;
            this.PositionX = 0f;
            this.PositionY = 0f;
            this.PositionZ = 1000f;
            this.TargetX = this.TargetY = this.TargetZ = 0f;
            this.UpX = 0f;
            this.UpY = 1f;
            this.UpZ = 0f;
            this.ZNearPlane = 1.0f;
            this.ZFarPlane = 10000f;

            this.MaxMoveTriesForAdjustmentAlgorithm = 100;
        }

        #region Render Methods

        /// <summary>
        /// Does nothing when the device is null.
        /// </summary>
        public virtual void Render(Device d3dDevice)
        {
            if (null == d3dDevice)
            {
                return;
            }

            // The matrices are computed before taking the device lock, so device access only waits
            // for the assignment, not for the matrix math.
            CurrentViewMatrix = ViewMatrix;
            CurrentProjectionMatrix = ProjectionMatrix;

            // The lock is taken on the device object so that other code locking the same device
            // does not interleave transform updates.
            lock (d3dDevice)
            {
                d3dDevice.Transform.View = CurrentViewMatrix;
                d3dDevice.Transform.Projection = CurrentProjectionMatrix;
            }
        }

        /// <summary>
        /// Builds the matrix from the current position, target and up, choosing LookAtLH or
        /// LookAtRH by handedness.
        /// </summary>
        public virtual Matrix GetViewMatrix()
        {
            Matrix viewMatrix;
            if (CameraCoordinateSystem.LeftHanded == CoordinateSystem)
            {
                viewMatrix = Matrix.LookAtLH(
                    new Vector3(PositionX, PositionY, PositionZ),
                    new Vector3(TargetX, TargetY, TargetZ),
                    new Vector3(UpX, UpY, UpZ));
            }
            else
            {
                viewMatrix = Matrix.LookAtRH(
                    new Vector3(PositionX, PositionY, PositionZ),
                    new Vector3(TargetX, TargetY, TargetZ),
                    new Vector3(UpX, UpY, UpZ));
            }

            return viewMatrix;
        }

        /// <summary>
        /// Called only from the ProjectionMatrix getter when its cache is invalid.
        /// </summary>
        public abstract Matrix GetProjectionMatrix();

        #endregion

        #region Camera Transformation

        #region Relative Move

        /// <summary>
        /// relativeDistance is a fraction of the near-to-far span along the view direction. With
        /// near 1 and far 10000, a value of 0.1 moves 999.9 units toward the target, and a negative
        /// value moves away. Position and target move together.
        /// </summary>
        public virtual void RelativeZMove(float relativeDistance)
        {
            float relativeDistanceInWorldCoord = ZFarPlane - ZNearPlane; // ZNearPlane cannot be changed by any transformation, according to its definition
            Vector3 moveDirection = GetRelativeZAxisDirection();
            moveDirection.Multiply(relativeDistanceInWorldCoord * relativeDistance);
            Matrix moveTransformation = Matrix.Translation(moveDirection);
            TransformPosition(moveTransformation);
            TransformTarget(moveTransformation); // Keep Position - Target distance
        }

        /// <summary>
        /// Offsets are in projection units, where ±1 is the edge of the view. The ortho base
        /// translates the camera, while the perspective base turns it.
        /// </summary>
        public abstract void RelativeXyMove(float relativeDistanceX, float relativeDistanceY);

        /// <summary>
        /// The in-plane move runs first. For perspective cameras it turns the view direction, and
        /// the Z move then follows the new direction.
        /// </summary>
        public virtual void RelativeMove(float relativeDistanceX, float relativeDistanceY, float relativeDistanceZ)
        {
            RelativeXyMove(relativeDistanceX, relativeDistanceY);
            RelativeZMove(relativeDistanceZ);
        }

        #endregion

        #region Relative Rotation

        /// <summary>
        /// Pitches the camera around its own x axis. relativeArcLength is a fraction of a full
        /// turn, so 0.25 gives π/2 radians.
        /// </summary>
        public void RelativeRotateX(float relativeArcLength, CameraTransformationCenterPosition centerPosition, CameraRotationDirection rotationDirection)
        {
            float arcLength = relativeArcLength * (float)(Math.PI * 2.0);

            // Negates when LH is combined with counter-clockwise or RH with clockwise; the other
            // two combinations keep the positive angle.
            if ((CameraCoordinateSystem.LeftHanded == CoordinateSystem && CameraRotationDirection.CounterClockwise == rotationDirection) || 
                (CameraCoordinateSystem.RightHanded == CoordinateSystem && CameraRotationDirection.Clockwise == rotationDirection))
            {
                // In right-handed system, positive rotation direction is counter-clockwise,
                // in left-handed system, positive rotation direction is clockwise,
                // so negate transformation angle
                arcLength *= -1.0f;
            }

            Vector3 rotationAxis = GetRelativeXAxisDirection();
            Matrix rotationTransformation = Matrix.RotationAxis(rotationAxis, arcLength);
            Rotate(rotationTransformation, centerPosition);
        }

        /// <summary>
        /// Yaws around the normalized up vector, using the same fraction-of-a-turn scale and sign
        /// rule as RelativeRotateX.
        /// </summary>
        public void RelativeRotateY(float relativeArcLength, CameraTransformationCenterPosition centerPosition, CameraRotationDirection rotationDirection)
        {
            float arcLength = relativeArcLength * (float)(Math.PI * 2.0);

            if ((CameraCoordinateSystem.LeftHanded == CoordinateSystem && CameraRotationDirection.CounterClockwise == rotationDirection) ||
                (CameraCoordinateSystem.RightHanded == CoordinateSystem && CameraRotationDirection.Clockwise == rotationDirection))
            {
                // In right-handed system, positive rotation direction is counter-clockwise,
                // in left-handed system, positive rotation direction is clockwise,
                // so negate transformation angle
                arcLength *= -1.0f;
            }

            Vector3 rotationAxis = GetRelativeYAxisDirection();
            Matrix rotationTransformation = Matrix.RotationAxis(rotationAxis, arcLength);
            Rotate(rotationTransformation, centerPosition);
        }

        /// <summary>
        /// Rolls around the view direction. Unlike X and Y, the sign here depends on the rotation
        /// centre as well as the handedness.
        /// </summary>
        public void RelativeRotateZ(float relativeArcLength, CameraTransformationCenterPosition centerPosition, CameraRotationDirection rotationDirection)
        {
            float arcLength = relativeArcLength * (float)(Math.PI * 2.0);

            // RH negates for counter-clockwise about the target or clockwise about the camera; LH
            // negates for any other combination.
            if ((CameraRotationDirection.CounterClockwise == rotationDirection && CameraTransformationCenterPosition.TargetPosition == centerPosition) ||
                (CameraTransformationCenterPosition.CameraPosition == centerPosition && CameraRotationDirection.Clockwise == rotationDirection))
            {
                // In right-handed system, positive rotation direction is counter-clockwise
                if (CameraCoordinateSystem.RightHanded == CoordinateSystem)
                {
                    arcLength *= -1.0f;
                }
            }
            else if (CameraCoordinateSystem.LeftHanded == CoordinateSystem)
            {
                // In left-handed system, positive rotation direction is clockwise
                arcLength *= -1.0f;
            }

            Vector3 rotationAxis = GetRelativeZAxisDirection();
            Matrix rotationTransformation = Matrix.RotationAxis(rotationAxis, arcLength);
            Rotate(rotationTransformation, centerPosition);
        }

        /// <summary>
        /// About the target only the position moves, and about the camera only the target moves. So
        /// target-centred rotation orbits, and camera-centred rotation turns the view in place.
        /// </summary>
        public void Rotate(Matrix rotationTransformation, CameraTransformationCenterPosition centerPosition)
        {
            if (CameraTransformationCenterPosition.TargetPosition == centerPosition)
            {
                Matrix translationToOrigin = Matrix.Translation(-TargetX, -TargetY, -TargetZ);
                Matrix translationBackToTarget = Matrix.Translation(TargetX, TargetY, TargetZ);
                // Direct3D matrices act on row vectors, so this product translates to the origin
                // first, then rotates, then translates back.
                Matrix rotationAroundTarget = translationToOrigin * rotationTransformation * translationBackToTarget;
                TransformPosition(rotationAroundTarget);
            }
            else
            {
                Matrix translationToOrigin = Matrix.Translation(-PositionX, -PositionY, -PositionZ);
                Matrix translationBackToCamera = Matrix.Translation(PositionX, PositionY, PositionZ);
                Matrix rotationAroundCamera = translationToOrigin * rotationTransformation * translationBackToCamera;
                TransformTarget(rotationAroundCamera);
            }

            // Up is a direction, not a point, so it gets the bare rotation without the
            // translations. Skipping this would leave up out of step with the rotated view
            // direction.
            TransformUp(rotationTransformation);
        }

        #endregion

        #region Transformations on Points

        /// <summary>
        /// Writing through the three setters clears the view cache (three times).
        /// TransformCoordinate divides by w, which stays 1 for the translation and rotation
        /// matrices passed in here.
        /// </summary>
        public void TransformPosition(Matrix transformation)
        {
            Vector3 newPosition = new Vector3(PositionX, PositionY, PositionZ);
            newPosition.TransformCoordinate(transformation);
            PositionX = newPosition.X;
            PositionY = newPosition.Y;
            PositionZ = newPosition.Z;
        }

        public void TransformTarget(Matrix transformation)
        {
            Vector3 newTarget = new Vector3(TargetX, TargetY, TargetZ);
            newTarget.TransformCoordinate(transformation);
            TargetX = newTarget.X;
            TargetY = newTarget.Y;
            TargetZ = newTarget.Z;
        }

        /// <summary>
        /// Uses TransformCoordinate, so any translation in the matrix would also shift the up
        /// vector. Callers pass only rotations.
        /// </summary>
        public void TransformUp(Matrix transformation)
        {
            Vector3 newUp = new Vector3(UpX, UpY, UpZ);
            newUp.TransformCoordinate(transformation);
            UpX = newUp.X;
            UpY = newUp.Y;
            UpZ = newUp.Z;
        }

        #endregion

        #region Camera Relative Direction Getter

        /// <summary>
        /// Derives the camera x axis by turning the unit up vector a quarter turn around the view
        /// direction instead of using a cross product. The result has unit length because rotation
        /// keeps length.
        /// </summary>
        public Vector3 GetRelativeXAxisDirection()
        {
            Vector3 zAxis = GetRelativeZAxisDirection();

            // x axis = y axis x z axis
            Vector3 xAxis = GetRelativeYAxisDirection();
            // +π/2 for right-handed and -π/2 for left-handed, so the axis points to the screen's
            // right in either system.
            float rotationAngleY = CameraCoordinateSystem.RightHanded == CoordinateSystem ? (float)(Math.PI * 0.5) : (float)(Math.PI * -0.5);
            xAxis.TransformNormal(Matrix.RotationAxis(zAxis, rotationAngleY));

            return xAxis;
        }

        public Vector3 GetRelativeYAxisDirection()
        {
            // Works on a copy; the stored up fields keep their length.
            Vector3 yAxis = new Vector3(UpX, UpY, UpZ);
            yAxis.Normalize();
            return yAxis;
        }

        public Vector3 GetRelativeZAxisDirection()
        {
            Vector3 position = new Vector3(PositionX, PositionY, PositionZ);
            Vector3 target = new Vector3(TargetX, TargetY, TargetZ);
            
            // Points from the camera to the target; its direction is undefined when position
            // equals target.
            Vector3 zAxis = target - position;
            zAxis.Normalize();
            return zAxis;
        }

        #endregion

        /// <summary>
        /// Writes the unit-length up vector back through the setters, which clears the view cache.
        /// </summary>
        public void NormalizeUpVector()
        {
            Vector3 up = new Vector3(UpX, UpY, UpZ);
            up.Normalize();
            UpX = up.X;
            UpY = up.Y;
            UpZ = up.Z;
        }

        #endregion

        /// <summary>
        /// Factors below 1 narrow the view. ZoomToProjectionRegion passes half of a region's size
        /// in projection units, so a region spanning the full -1..1 range gives 1 and leaves the
        /// view unchanged.
        /// </summary>
        public abstract void Zoom(float scalingFactorX, float scalingFactorY);

        #region View Adjustment Methods

        /// <summary>
        /// Arguments are in projection units, where -1..1 is the current view. For example, the
        /// region (-0.5, 0.5, 0.5, -0.5) has centre (0,0), so no move happens; width and height are
        /// 1, so Zoom(0.5, 0.5) halves the view and the region then fills it.
        /// </summary>
        public void ZoomToProjectionRegion(float projectionRegionLeft, float projectionRegionTop, float projectionRegionRight, float projectionRegionBottom, bool keepAspectRatio = false)
        {
            // for (-1.0f, 1.0f, 1.0f, -1.0f), relativeDistanceX = relativeDistanceY = 0.0f, and scalingFactorX = scalingFactorY = 1.0f
            float centerX = (projectionRegionRight + projectionRegionLeft) / 2.0f;
            float centerY = (projectionRegionBottom + projectionRegionTop) / 2.0f;
            // Re-centres before zooming, because both Zoom overrides scale about the current
            // centre of the view.
            RelativeXyMove(centerX, centerY);

            float regionWidth = Math.Abs(projectionRegionRight - projectionRegionLeft);
            float regionHeight = Math.Abs(projectionRegionTop - projectionRegionBottom);
            if (keepAspectRatio)
            {
                // Using the larger extent for both axes makes the region fit in both directions
                // without changing the view's proportions.
                float scalingFactor = Math.Max(regionWidth, regionHeight) / 2.0f;
                Zoom(scalingFactor, scalingFactor);
            }
            else
            {
                Zoom(regionWidth / 2.0f, regionHeight / 2.0f);
            }
        }

        /// <summary>
        /// Repeats centre, depth fix and zoom until the measured centre is (0,0) or
        /// MaxMoveTriesForAdjustmentAlgorithm passes are done. A null sequence returns without
        /// changing anything.
        /// </summary>
        public virtual void AdjustView(IEnumerable<D3dShape> shapes, bool keepAspectRatio = false)
        {
            if (null == shapes)
            {
                return;
            }

            // Materialized once, because the shapes are enumerated up to four times per pass.
            D3dShape[] shapeArray = shapes.ToArray();

            float projectionRegionLeft;
            float projectionRegionTop;
            float projectionRegionFront;
            float projectionRegionRight;
            float projectionRegionBottom;
            float projectionRegionBack;
            int iterationCount = 0;
            float projectionRegionCenterX;
            float projectionRegionCenterY;
            do
            {
                // Bounds in projection units: x and y span -1..1 across the view, and z spans 0 at
                // the near plane to 1 at the far plane.
                GetShapesProjectionRegion(shapeArray,
                    out projectionRegionLeft,
                    out projectionRegionTop,
                    out projectionRegionFront,
                    out projectionRegionRight,
                    out projectionRegionBottom,
                    out projectionRegionBack);

                // Move camera to the center of the projection region of given shapes
                projectionRegionCenterX = (projectionRegionRight + projectionRegionLeft) / 2.0f;
                projectionRegionCenterY = (projectionRegionBottom + projectionRegionTop) / 2.0f;
                // Shifts the view so that the region's centre lands on the middle of the
                // projection.
                RelativeXyMove(projectionRegionCenterX, projectionRegionCenterY);

                // Measured again, because the move changed the view and, for perspective cameras,
                // the direction.
                GetShapesProjectionRegion(shapeArray,
                    out projectionRegionLeft,
                    out projectionRegionTop,
                    out projectionRegionFront,
                    out projectionRegionRight,
                    out projectionRegionBottom,
                    out projectionRegionBack);

                // A front below 0 lies before the near plane and above 1 lies beyond the far
                // plane; the camera moves along its view direction in either case.
                if (0.0f > projectionRegionFront || 1.0f < projectionRegionFront)
                {
                    // Shapes are in front of Near Plane or behind Far Plane
                    // Move back a little bit
                    float relativeMoveDistance = projectionRegionFront - (projectionRegionBack - projectionRegionFront) * 0.1f;
                    // Moves to the front edge plus a tenth of the region's depth. For example,
                    // front -0.2 and back 0.8 give -0.3, which moves away from the target by 0.3
                    // of the span. Front 1.2 and back 1.5 give 1.17, which moves forward.
                    RelativeZMove(relativeMoveDistance);

                    GetShapesProjectionRegion(shapeArray,
                        out projectionRegionLeft,
                        out projectionRegionTop,
                        out projectionRegionFront,
                        out projectionRegionRight,
                        out projectionRegionBottom,
                        out projectionRegionBack);
                }

                // Stretches the far plane so that the back edge sits at about back + 0.2 of the
                // old span. With near 1, far 10001 and back 1.5, the far plane becomes 1 + 10000 ×
                // 1.7 = 17001.
                if (1.0f < projectionRegionBack)
                {
                    // Shapes are behind Far Plane
                    // Slightly increase Z far
                    ZFarPlane = ZNearPlane + (ZFarPlane - ZNearPlane) * (projectionRegionBack + 0.2f);

                    GetShapesProjectionRegion(shapeArray,
                        out projectionRegionLeft,
                        out projectionRegionTop,
                        out projectionRegionFront,
                        out projectionRegionRight,
                        out projectionRegionBottom,
                        out projectionRegionBack);
                }

                // Fits the view to the latest x and y bounds.
                ZoomToProjectionRegion(projectionRegionLeft, projectionRegionTop, projectionRegionRight, projectionRegionBottom, keepAspectRatio);

                // The exit test uses the centre measured before this pass's move, so the loop
                // stops once a pass finds nothing left to re-centre.
                ++iterationCount;
            } while (iterationCount < MaxMoveTriesForAdjustmentAlgorithm
                && (Math.Abs(0.0f - projectionRegionCenterX) > 1e-12f || Math.Abs(0.0f - projectionRegionCenterY) > 1e-12f));
        }

        /// <summary>
        /// Packs the union region into a box, with (left, bottom, front) as one corner and (right,
        /// top, back) as the other.
        /// </summary>
        public BoundingBox GetShapesProjectionBoundingBox(IEnumerable<D3dShape> shapes)
        {
            float left, top, front, right, bottom, back;
            GetShapesProjectionRegion(shapes, out left, out top, out front, out right, out bottom, out back);
            return new BoundingBox(new Vector3(left, bottom, front), new Vector3(right, top, back));
        }

        /// <summary>
        /// Returns the union of the per-shape regions. A null or empty sequence yields the whole
        /// view: x and y -1..1, z 0..1.
        /// </summary>
        protected virtual void GetShapesProjectionRegion(IEnumerable<D3dShape> shapes, out float projectionRegionLeft, out float projectionRegionTop, out float projectionRegionFront, out float projectionRegionRight, out float projectionRegionBottom, out float projectionRegionBack)
        {
            // The default value of projection region is the near plane
            float minX = -1.0f;
            float minY = -1.0f;
            float minZ = 0.0f;
            float maxX = 1.0f;
            float maxY = 1.0f;
            float maxZ = 1.0f;

            if (null != shapes)
            {
                D3dShape[] shapeArray = shapes.ToArray();
                // When there is at least one shape, the defaults are replaced by the first shape's
                // bounds, so the full-view square does not widen the union.
                if (shapeArray.Any())
                {
                    D3dShape shape = shapeArray.First();
                    GetShapeProjectionRegion(shape, out minX, out maxY, out minZ, out maxX, out minY, out maxZ);
                    // The first shape is visited again here, which leaves min and max unchanged.
                    // Each worker computes its own bounds outside the lock and merges them into
                    // the shared locals under the lock.
                    Parallel.ForEach<D3dShape>(shapeArray, (s) =>
                        {
                            float left, top, front, right, bottom, back;
                            GetShapeProjectionRegion(s, out left, out top, out front, out right, out bottom, out back);
                            
                            lock (this)
                            {
                                minX = Math.Min(minX, left);
                                minY = Math.Min(minY, bottom);
                                minZ = Math.Min(minZ, front);

                                maxX = Math.Max(maxX, right);
                                maxY = Math.Max(maxY, top);
                                maxZ = Math.Max(maxZ, back);
                            }
                        });
                }
            }

            // The top and bottom outputs come from maxY and minY.
            projectionRegionLeft = minX;
            projectionRegionTop = maxY;
            projectionRegionFront = minZ;
            projectionRegionRight = maxX;
            projectionRegionBottom = minY;
            projectionRegionBack = maxZ;
        }

        /// <summary>
        /// Same box layout as GetShapesProjectionBoundingBox, for one shape.
        /// </summary>
        public BoundingBox GetShapeProjectionBoundingBox(D3dShape shape)
        {
            float left, top, front, right, bottom, back;
            GetShapeProjectionRegion(shape, out left, out top, out front, out right, out bottom, out back);
            return new BoundingBox(new Vector3(left, bottom, front), new Vector3(right, top, back));
        }

        /// <summary>
        /// Projects one shape's box into view units: x and y in projection space, z normalized so 0
        /// is the near plane and 1 the far plane. A null shape yields the whole view.
        /// </summary>
        protected virtual void GetShapeProjectionRegion(D3dShape shape, out float projectionRegionLeft, out float projectionRegionTop, out float projectionRegionFront, out float projectionRegionRight, out float projectionRegionBottom, out float projectionRegionBack)
        {
            // The default value of projection region is the near plane
            float minX = -1.0f;
            float minY = -1.0f;
            float minZ = 0.0f;
            float maxX = 1.0f;
            float maxY = 1.0f;
            float maxZ = 1.0f;

            if (null != shape)
            {
                // World then view, in row-vector order. This puts the box in camera space, where
                // depth runs along the view axis.
                BoundingBox boundingBox = shape.GetBoundingBoxBeforeTransformation();
                boundingBox.TransformCoordinates(shape.GetActualWorldMatrix() * ViewMatrix);

                // After multiplied by view matrix, depth direction of world coordinate system is the same direction of view vector.

                // First, apply boundingBox transformation in depth direction so that the result point falls on interval [0,1]
                // In Right Handed camera system, depth's value should be negated.
                float distanceBetweenPlanes = ZFarPlane - ZNearPlane;
                // Depth is read in view space before projection. In RH, points ahead of the camera
                // have negative z, hence the negation. With near 1 and far 10000, a view z of -1
                // maps to 0 and a z of -10000 maps to 1.
                minZ = boundingBox.GetMinimalZ();
                maxZ = boundingBox.GetMaximalZ();
                if (CameraCoordinateSystem.RightHanded == CoordinateSystem)
                {
                    minZ *= -1;
                    maxZ *= -1;
                }
                minZ -= ZNearPlane;
                maxZ -= ZNearPlane;
                minZ /= distanceBetweenPlanes;
                maxZ /= distanceBetweenPlanes;

                // Then, apply boundingBox transformation in other direction so that the result point falls on interval [-1,-1,-1] - [1,1,1]
                boundingBox.TransformCoordinates(ProjectionMatrix);
                // Only x and y are taken after projection; the normalized depth computed above is
                // kept.
                minX = boundingBox.GetMinimalX();
                minY = boundingBox.GetMinimalY();
                maxX = boundingBox.GetMaximalX();
                maxY = boundingBox.GetMaximalY();
            }

            projectionRegionLeft = minX;
            projectionRegionTop = maxY;
            // In RH, negating the z values flips their order, so maxZ holds the nearer depth and
            // becomes the front, while minZ becomes the back.
            projectionRegionFront = CameraCoordinateSystem.RightHanded == CoordinateSystem ? maxZ : minZ;
            projectionRegionRight = maxX;
            projectionRegionBottom = minY;
            projectionRegionBack = CameraCoordinateSystem.RightHanded == CoordinateSystem ? minZ : maxZ;
        }

        #endregion
    }
}
