/*
 * Holds the shared enums, the stroke struct and the notification delegate types that the editor
 * code uses.
 */
using MelsaTor;

namespace Sil3D
{
    public struct InteropStroke
    {
        /// <summary>
        /// numPoints is kept alongside the points array, and its agreement with points.Length isn't
        /// checked here.
        /// </summary>
        public int numPoints;
        public Vector2[] points;
    }

    public enum PartSmoothingType { noSmoothing, fixedNumberOfSmoothingSteps, fullSmoothing, smoothAlongZAxis, smoothAlongYAxis, smoothAlongXAxis }
    public enum ConstraintType { Cut, Silhouette, Limit }
    public enum ContinuityType { Smooth, Sharp }

    public delegate void SelectedPartsChangedDelegate();
    public delegate void EditingComponentInstanceChangedDelegate();
}
