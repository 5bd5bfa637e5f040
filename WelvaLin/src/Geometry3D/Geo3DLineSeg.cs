/*
 * Represents a straight segment by reusing the ray's m_Origin as the start and m_Dir as the
 * unnormalized offset from start to end, so the end is origin plus direction and the length is the
 * direction's length. Point queries project onto the unit direction and test or clamp the
 * projection against [0, Length()]. Most intersection methods run the inherited ray or line test
 * first, keep the result only if the hit lies within this segment, and set the output points to
 * infinity otherwise. The base class calls IsOn and Intersect(Geo3DPlane) virtually, so the
 * overrides here also narrow the inherited tests.
 */
using System;
using System.Linq;

namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// 3D Line Segment
    /// </summary>
    public class Geo3DLineSeg : Geo3DRay
    {
        /// <summary>
        /// 
        /// </summary>
        public Geo3DLineSeg()
        {
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="start"></param>
        /// <param name="end"></param>
        public Geo3DLineSeg(Geo3DPoint start, Geo3DPoint end)
            : base(start, end.Sub(start))
        {
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Geo3DPoint Start()
        {
            // The stored origin is the start point; the two-point constructor places start here
            // and end minus start in m_Dir.
            return m_Origin;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Geo3DPoint End()
        {
            // The end is rebuilt from start plus the full offset on each call. Example: start
            // (1,2,0) with m_Dir (3,0,0) gives (4,2,0).
            return Start().Plus(new Geo3DPoint(m_Dir)); 
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="lineSeg"></param>
        public void CopyFrom(Geo3DLineSeg lineSeg)
        {
            // Writes into this segment's own origin and direction objects rather than replacing
            // them with the other segment's objects.
            m_Origin.CopyFrom(lineSeg.m_Origin);
            m_Dir.CopyFrom(lineSeg.m_Dir);
        }

        //--------------------------------------------
        //
        // Calculations
        //
        //--------------------------------------------

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public override Geo3DPoint ClosestPt(Geo3DPoint pt)
        {
            // proj is the signed distance of pt's projection from the start, measured along the
            // unit direction; comparing it with Length() picks the start, the end or an interior
            // point. Example: start (0,0,0), end (4,0,0): pt (5,3,0) gives proj 5 > 4 and returns
            // the end; pt (2,3,0) gives proj 2 and returns (2,0,0); pt (-1,1,0) gives proj -1 and
            // returns the start.
            Geo3DPoint normalizedDir = m_Dir.Normal();
            double proj = normalizedDir.DotProduct(pt.Sub(m_Origin));
            double max = Length();

            if (proj < 0) // The origin is the closest point
            {
                return m_Origin;
            }
            else if (proj > max) // End point is the closest
            {
                return End();
            }
            else // Closest point is within the line segment 
            {
                return m_Origin.Plus(normalizedDir.Mul(proj));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public override double Distance(Geo3DPoint pt)
        {
            // A point within IsOn's 1e-6 tolerance counts as distance exactly 0 without computing
            // the closest point.
            if (IsOn(pt))
            {
                return 0;
            }
            // The distance runs from the clamped closest point, so a point beyond either end is
            // measured to that endpoint.
            Geo3DPoint cpt = new Geo3DPoint(ClosestPt(pt));
            return cpt.Distance(pt);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public override bool IsOn(Geo3DPoint pt)
        {
            // This uses the same projection as ClosestPt, but a point is accepted only if the
            // projection falls within [0, Length()] and the point lies within 1e-6 of the
            // projected point. Both the position along the segment and the perpendicular gap are
            // therefore checked.
            Geo3DPoint normalizedRayDir = new Geo3DPoint(m_Dir);
            normalizedRayDir.Normalize();
            double distanceFromOrigin = normalizedRayDir.DotProduct(pt.Sub(m_Origin));
            double lineSegLen = Length();
            Geo3DPoint projectPt = new Geo3DPoint(m_Origin.Plus(normalizedRayDir.Mul(distanceFromOrigin)));
            return distanceFromOrigin >= 0 && distanceFromOrigin <= lineSegLen && projectPt.Distance(pt) <= 1e-6;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public bool IsOnBy(Geo3DLineSeg line)
        {
            // A segment is convex, so both endpoints of the given segment lying on this one means
            // the whole given segment does.
            if (IsOn(line.Start()) && IsOn(line.End()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ray"></param>
        /// <returns></returns>
        public bool IsInside(Geo3DRay ray)
        {
            // The test is delegated to the ray, which requires both endpoints of this segment to
            // lie on it.
            if (ray.IsOn(this))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public override bool IsInside(Geo3DLine line)
        {
            // Delegates to the line's own test of this segment.
            if (line.IsOn(this))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public bool IsInside(Geo3DLineSeg line)
        {
            // Both endpoints of this segment must lie on the given segment, which is the reverse
            // of IsOnBy.
            if (line.IsOn(Start()) && line.IsOn(End()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="plane"></param>
        /// <returns></returns>
        public override bool IsInside(Geo3DPlane plane)
        {
            // A plane is flat, so both endpoints being on it places the whole segment in it.
            if (plane.IsOn(Start()) && plane.IsOn(End()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="box"></param>
        /// <returns></returns>
        public bool IsInside(Geo3DAABox box)
        {
            // The box is convex, so containment is judged from the two endpoints alone.
            if (box.IsOn(Start()) && box.IsOn(End()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sphere"></param>
        /// <returns></returns>
        public bool IsInside(Geo3DSphere sphere)
        {
            // Containment is judged from the two endpoints alone, and Geo3DSphere.IsOn counts only
            // points strictly inside the radius.
            if (sphere.IsOn(Start()) && sphere.IsOn(End()))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ray"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public override bool Intersect(Geo3DRay ray, ref Geo3DPoint pt)
        {
            // The inherited ray test finds a point on the given ray and on this object, with IsOn
            // there dispatching to this class's override. The extra IsInside check keeps the point
            // only within the segment, and on a miss pt is reset to infinity.
            if (base.Intersect(ray, ref pt) && pt.IsInside(this))
            {
                return true;
            }
            pt.SetInfinity();
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="line"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public override bool Intersect(Geo3DLine line, ref Geo3DPoint pt)
        {
            // The same pattern is used for a line: the base result is limited to the segment, and
            // pt becomes infinity when there is no hit inside it.
            if (base.Intersect(line, ref pt) && pt.IsInside(this))
            {
                return true;
            }
            pt.SetInfinity();
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="line"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public override bool Intersect(Geo3DLineSeg line, ref Geo3DPoint pt)
        {
            // Calls this class's Line overload, which limits the point to this segment; the outer
            // check limits it to the other one.
            if (Intersect(new Geo3DLine(line.m_Origin, line.m_Dir), ref pt) && pt.IsInside(line))
            {
                return true;
            }
            pt.SetInfinity();
            return false;

        }
        /// <summary>
        /// 
        /// </summary>
        /// <param name="plane"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public override bool Intersect(Geo3DPlane plane, ref Geo3DPoint pt)
        {
            // The infinite line through the segment is intersected with the plane first, so a hit
            // is found whichever way the segment points.
            Geo3DLine line = new Geo3DLine(m_Origin, m_Dir);
            if (line.Intersect(plane, ref pt))
            {
                // The line hit is kept only if it lies on the segment, judged by an exact zero
                // distance. On a miss, pt keeps whatever the line test left in it.
                if (pt.Distance(this) == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="triangle"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public override bool Intersect(Geo3DTriangle triangle, ref Geo3DPoint pt)
        {
            // The inherited test calls Intersect(Geo3DPlane) virtually, so it already uses this
            // class's plane test before checking the triangle; the hit must also lie on this
            // segment.
            if (base.Intersect(triangle, ref pt) && pt.IsInside(this))
            {
                return true;
            }
            pt.SetInfinity();
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sphere"></param>
        /// <param name="pt1"></param>
        /// <param name="pt2"></param>
        /// <returns></returns>
        public override bool Intersect(Geo3DSphere sphere, ref Geo3DPoint pt1, ref Geo3DPoint pt2)
        {
            // Success needs at least one of the two ray hits to lie on the segment. Both points
            // are handed back as the ray computed them.
            if (base.Intersect(sphere, ref pt1, ref pt2))
            {
                if (pt1.IsInside(this) || pt2.IsInside(this))
                {
                    return true;
                }
            }
            pt1.SetInfinity();
            pt2.SetInfinity();
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="box"></param>
        /// <param name="pt1"></param>
        /// <param name="pt2"></param>
        /// <returns></returns>
        public override bool Intersect(Geo3DAABox box, ref Geo3DPoint pt1, ref Geo3DPoint pt2)
        {
            // The same rule applies to the box: one hit within the segment is enough, and on
            // failure both points become infinity.
            if (base.Intersect(box, ref pt1, ref pt2))
            {
                if (pt1.IsInside(this) || pt2.IsInside(this))
                {
                    return true;
                }
            }
            pt1.SetInfinity();
            pt2.SetInfinity();
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public double Length()
        {
            // m_Dir holds the full start-to-end offset, so its length is the segment length.
            return m_Dir.Length();
        }
    }
}
