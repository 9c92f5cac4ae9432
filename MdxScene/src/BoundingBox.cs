/*
 * Stores the eight corners of a box built from a minimum and a maximum point, lets all of them be
 * moved by one matrix, and then finds each axis's extent from whichever corner is now smallest or
 * largest. After a rotation the corners no longer line up with the axes, so the extent getters and
 * the overlap test work on the axis-aligned box that encloses the transformed corners. The usual
 * order is to construct, call TransformCoordinates, and then test against another minimum and
 * maximum pair. Because this is a struct, TransformCoordinates changes only the copy it is called
 * on.
 */
using Microsoft.DirectX;

namespace MdxScene
{
    public struct BoundingBox
    {
        /// <summary>
        /// Front corners take the maximum Z, top corners the maximum Y and left corners the minimum
        /// X; back, bottom and right corners take the other bound.
        /// </summary>
        public Vector3 FrontTopLeftPosition;
        public Vector3 FrontTopRightPosition;
        public Vector3 FrontBottomLeftPosition;
        public Vector3 FrontBottomRightPosition;

        public Vector3 BackTopLeftPosition;
        public Vector3 BackTopRightPosition;
        public Vector3 BackBottomLeftPosition;
        public Vector3 BackBottomRightPosition;

        /// <summary>
        /// No check that minimalValues is below maximalValues on each axis; if they are swapped,
        /// only the corner labels change, and the extent getters still return the true bounds. For
        /// example, min (0,0,0) and max (1,2,3) give FrontTopLeft (0,2,3) and BackBottomRight
        /// (1,0,0).
        /// </summary>
        public BoundingBox(Vector3 minimalValues, Vector3 maximalValues)
        {
            FrontTopLeftPosition = new Vector3(minimalValues.X, maximalValues.Y, maximalValues.Z);
            FrontTopRightPosition = new Vector3(maximalValues.X, maximalValues.Y, maximalValues.Z);
            FrontBottomLeftPosition = new Vector3(minimalValues.X, minimalValues.Y, maximalValues.Z);
            FrontBottomRightPosition = new Vector3(maximalValues.X, minimalValues.Y, maximalValues.Z);

            BackTopLeftPosition = new Vector3(minimalValues.X, maximalValues.Y, minimalValues.Z);
            BackTopRightPosition = new Vector3(maximalValues.X, maximalValues.Y, minimalValues.Z);
            BackBottomLeftPosition = new Vector3(minimalValues.X, minimalValues.Y, minimalValues.Z);
            BackBottomRightPosition = new Vector3(maximalValues.X, minimalValues.Y, minimalValues.Z);
        }


        /// <summary>
        /// Each corner is transformed in place and projected back to w = 1, so a perspective matrix
        /// also works. The corners stay eight separate points rather than being re-fitted into a
        /// new axis-aligned box.
        /// </summary>
        public void TransformCoordinates(Matrix transformationMatrix)
        {
            FrontTopLeftPosition.TransformCoordinate(transformationMatrix);
            FrontTopRightPosition.TransformCoordinate(transformationMatrix);
            FrontBottomLeftPosition.TransformCoordinate(transformationMatrix);
            FrontBottomRightPosition.TransformCoordinate(transformationMatrix);

            BackTopLeftPosition.TransformCoordinate(transformationMatrix);
            BackTopRightPosition.TransformCoordinate(transformationMatrix);
            BackBottomLeftPosition.TransformCoordinate(transformationMatrix);
            BackBottomRightPosition.TransformCoordinate(transformationMatrix);
        }


        public bool IsOutOfBoundingBox(Vector3 boxMinimalValues, Vector3 boxMaximalValues)
        {
            return IsOutOfBoundingBox(boxMinimalValues.X, boxMinimalValues.Y, boxMinimalValues.Z, boxMaximalValues.X, boxMaximalValues.Y, boxMaximalValues.Z);
        }

        /// <summary>
        /// Separating-axis test: the boxes are apart as soon as one axis has no overlap. The
        /// comparisons are strict, so boxes that only touch count as overlapping. For example, with
        /// this box at X 0..1 and the other at X 2..3, 1 &lt; 2 makes isOutOfXAxis true, and the
        /// method returns true.
        /// </summary>
        public bool IsOutOfBoundingBox(float boxMinimalX, float boxMinimalY, float boxMinimalZ, float boxMaximalX, float boxMaximalY, float boxMaximalZ)
        {
            // Extents are recomputed from the current corners on every call, because a transform
            // may have changed which corner is extreme on each axis.
            float minimalX = GetMinimalX();
            float minimalY = GetMinimalY();
            float minimalZ = GetMinimalZ();
            float maximalX = GetMaximalX();
            float maximalY = GetMaximalY();
            float maximalZ = GetMaximalZ();

            bool isOutOfXAxis = (minimalX > boxMaximalX) || (maximalX < boxMinimalX);
            bool isOutOfYAxis = (minimalY > boxMaximalY) || (maximalY < boxMinimalY);
            bool isOutOfZAxis = (minimalZ > boxMaximalZ) || (maximalZ < boxMinimalZ);

            return (isOutOfXAxis || isOutOfYAxis || isOutOfZAxis);
        }


        public float GetMinimalX()
        {
            return Min(FrontTopLeftPosition.X,
                FrontTopRightPosition.X,
                FrontBottomLeftPosition.X,
                FrontBottomRightPosition.X,
                BackTopLeftPosition.X,
                BackTopRightPosition.X,
                BackBottomLeftPosition.X,
                BackBottomRightPosition.X);
        }


        public float GetMinimalY()
        {
            return Min(FrontTopLeftPosition.Y,
                FrontTopRightPosition.Y,
                FrontBottomLeftPosition.Y,
                FrontBottomRightPosition.Y,
                BackTopLeftPosition.Y,
                BackTopRightPosition.Y,
                BackBottomLeftPosition.Y,
                BackBottomRightPosition.Y);
        }


        public float GetMinimalZ()
        {
            return Min(FrontTopLeftPosition.Z,
                FrontTopRightPosition.Z,
                FrontBottomLeftPosition.Z,
                FrontBottomRightPosition.Z,
                BackTopLeftPosition.Z,
                BackTopRightPosition.Z,
                BackBottomLeftPosition.Z,
                BackBottomRightPosition.Z);
        }


        public float GetMaximalX()
        {
            return Max(FrontTopLeftPosition.X,
                FrontTopRightPosition.X,
                FrontBottomLeftPosition.X,
                FrontBottomRightPosition.X,
                BackTopLeftPosition.X,
                BackTopRightPosition.X,
                BackBottomLeftPosition.X,
                BackBottomRightPosition.X);
        }


        public float GetMaximalY()
        {
            return Max(FrontTopLeftPosition.Y,
                FrontTopRightPosition.Y,
                FrontBottomLeftPosition.Y,
                FrontBottomRightPosition.Y,
                BackTopLeftPosition.Y,
                BackTopRightPosition.Y,
                BackBottomLeftPosition.Y,
                BackBottomRightPosition.Y);
        }


        public float GetMaximalZ()
        {
            return Max(FrontTopLeftPosition.Z,
                FrontTopRightPosition.Z,
                FrontBottomLeftPosition.Z,
                FrontBottomRightPosition.Z,
                BackTopLeftPosition.Z,
                BackTopRightPosition.Z,
                BackBottomLeftPosition.Z,
                BackBottomRightPosition.Z);
        }

        /// <summary>
        /// Pairwise reduction over all eight values. Any comparison with NaN is false, so where a
        /// NaN ends up in the result depends on its position among the arguments.
        /// </summary>
        private float Min(float a, float b, float c, float d, float e, float f, float g, float h)
        {
            float ab = a < b ? a : b;
            float cd = c < d ? c : d;
            float ef = e < f ? e : f;
            float gh = g < h ? g : h;
            float abcd = ab < cd ? ab : cd;
            float efgh = ef < gh ? ef : gh;

            return abcd < efgh ? abcd : efgh;
        }


        private float Max(float a, float b, float c, float d, float e, float f, float g, float h)
        {
            float ab = a > b ? a : b;
            float cd = c > d ? c : d;
            float ef = e > f ? e : f;
            float gh = g > h ? g : h;
            float abcd = ab > cd ? ab : cd;
            float efgh = ef > gh ? ef : gh;

            return abcd > efgh ? abcd : efgh;
        }
    }
}
