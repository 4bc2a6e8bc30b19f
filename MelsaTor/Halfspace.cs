/*
 * Tests and projects points against a half-space, meaning a plane together with the side its
 * normal points into. Each test finds the point's nearest point on the plane with GeometryFuncs
 * and signs the offset against the normal n.
 */
namespace MelsaTor
{
    /// <summary>
    /// Represents a 3d plane that has an associated half space
    /// </summary>
    public class Halfspace : Plane
    {
        public bool InSpace(Vector3 pos)
        {
            // The offset from the plane point to pos is along the normal, so the sign of its dot
            // with n picks the side. The -1E-5 tolerance lets points on the plane, or slightly
            // behind it, count as inside.
            Vector3 planePt = GeometryFuncs.NearestPointOnPlane(pos, this);

            //calculate whether pos falls into sign of normal or opposite of normal

            return (pos - planePt).Dot(n) > -1E-5;
        }

        /// <summary>
        /// Is the position strictly in the halfspace, not on the border 
        /// </summary>
        /// <param name="pos"></param>
        public bool StrictlyInSpace(Vector3 pos)
        {
            Vector3 planePt = GeometryFuncs.NearestPointOnPlane(pos, this);

            // The positive 1E-5 threshold keeps points on the border, or within that distance of
            // it, out.
            return (pos - planePt).Dot(n) > 1E-5;
        }

        public static Halfspace FromPointAndOrientedNormal(Vector3 point, Vector3 normal)
        {
            // Setting d = -n·point makes n·point + d equal zero, so the given point lies on the
            // border.
            return new Halfspace
            {
                n = normal,
                d = -normal.Dot(point)
            };
        }

        /// <summary>
        /// If the point is not in the halfspace, move the point along the plane normal to the closest nearest point
        /// in the halfspace
        /// </summary>
        /// <param name="pos"></param>
        /// <returns></returns>
        public Vector3 ProjectPointIntoHalfspace(Vector3 pos)
        {
            if (InSpace(pos))
                return pos;

            // Only points outside the half-space reach ProjectPointOntoPlane; points already
            // inside are returned unchanged.
            return ProjectPointOntoPlane(pos);
        }
    }

}
