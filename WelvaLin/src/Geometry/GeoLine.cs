using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace WelvaLin.Geometry
{
    //! Represent a 2D line with from and to points.

    /*!
      This data structure defines a line segment <b>from</b> one
      point <b>to</b> another one. You can get the length between
      these two points with GeoLine::Length. The midpoint of the
      line was also known as the center of the line could be acquired
      by GeoLine::Center. The polar angle of the line segment could
      be computed by GeoLine::PolarAngle. Two GeoLines could compute
      their intersection by GeoLine::Intersect. Also, anyone can
      know how a point located with respect to the GeoLine by GeoLine::Classify.
    */
    public class GeoLine : Geo
    {
        /// <summary>
        /// Each line owns its own endpoint objects; the constructors copy coordinates instead of
        /// keeping the caller's points. Rot assigns new objects to From and To, so references taken
        /// before a Rot stop tracking the line.
        /// </summary>
        public GeoPoint From = new GeoPoint();
        public GeoPoint To = new GeoPoint();

        public GeoLine() { }

        //! Constructor with From point and To point.
        /*!
          \param from :GeoPoint. Set the starting point of this line segment.
          \param to :GeoPoint. Set the ending point of this line segment.
        */
        public GeoLine(GeoPoint from, GeoPoint to)
        {
            From.CopyFrom(from);
            To.CopyFrom(to);
        }
        //! Copy constructor.
        public GeoLine(GeoLine line) { CopyFrom(line); }

        //! Length of line.

        /*!
          \return double : The length of the line. Use GeoPoint::Distance to compute
        */
        public double Length { get { return From.Distance(To); } }
        //! The middle position of the line
        /*!
          \return GeoPoint : The midpoint of the line.
        */
        public GeoPoint Center
        {
            get
            {
                GeoPoint center = new GeoPoint(
                    (From.x + To.x) / 2,
                    (From.y + To.y) / 2);
                return center;
            }
        }
        //! Get the polar angle of this line segment.

        /*!
          The polar angle of this line was computed by subtracting 'From' from 'To' then compute its corss product with unit x vector. This angle measures the orientation of this line with respect to X axis. This value is in dgree. Anti-clockwise positive angle.

          \return double : Angle with respect to X axis. In dgree.
        */
        public double PolarAngle
        {
            get
            {
                // A zero-length line yields the -1 sentinel from GeoPoint.PolarAngle.
                return (To - From).PolarAngle;
            }
        }
        //! The boundary of this line.
        public GeoBoundary Boundary
        {
            get
            {
                GeoBoundary brect = new GeoBoundary();

                // Equal coordinates go to the else branch, which gives the same result. A
                // horizontal or vertical line has a zero-height or zero-width boundary.
                if (From.x < To.x)
                {
                    brect.west = From.x;
                    brect.east = To.x;
                }
                else
                {
                    brect.west = To.x;
                    brect.east = From.x;
                }
                if (From.y < To.y)
                {
                    brect.south = From.y;
                    brect.north = To.y;
                }
                else
                {
                    brect.south = To.y;
                    brect.north = From.y;
                }

                return brect;
            }
        }
        //! The type of data will be used when writting to XML file.
        public override GEO_TYPE Type { get { return GEO_TYPE.LINE; } }

        //! Copy from another GeoLine.

        /*!
          \param line :GeoLine.
        */
        public void CopyFrom(GeoLine line)
        {
            From.CopyFrom(line.From);
            To.CopyFrom(line.To);
        }
        /// <summary>
        /// Parametric intersection. t is the position along this line where it meets the infinite
        /// line through e: 0 at From, 1 at To. t is written only when the result is SKEW.
        /// </summary>
        protected internal GEO_STATUS LineIntersect_Deprecated(GeoLine e, ref double t)
        {
            GeoPoint v1 = new GeoPoint(From);
            GeoPoint v2 = new GeoPoint(To);
            GeoPoint v3 = new GeoPoint(e.From);
            GeoPoint v4 = new GeoPoint(e.To);
            // e_Norm is perpendicular to e. A zero dot product with this line's direction means
            // the lines are parallel.
            GeoPoint e_Norm = new GeoPoint((v4 - v3).y, (v3 - v4).x);

            // The tolerance S1 is relative: one billionth of the largest coordinate involved. The
            // parallel test therefore scales with how far the data lie from the origin.
            double S1 = v1.x;
            if (Math.Abs(v1.y) > S1) S1 = Math.Abs(v1.y);
            if (Math.Abs(v2.x) > S1) S1 = Math.Abs(v2.x);
            if (Math.Abs(v2.y) > S1) S1 = Math.Abs(v2.y);
            if (Math.Abs(v3.x) > S1) S1 = Math.Abs(v3.x);
            if (Math.Abs(v3.y) > S1) S1 = Math.Abs(v3.y);
            if (Math.Abs(v4.x) > S1) S1 = Math.Abs(v4.x);
            if (Math.Abs(v4.y) > S1) S1 = Math.Abs(v4.y);
            S1 = S1 / 1000000000;

            double N = Utility.DotProduct(e_Norm, v2 - v1);
            if (Math.Abs(N) < S1)
            {
                #region 退化情形
                double A, B, C;
                A = e.To.y - e.From.y;
                B = -(e.To.x - e.From.x);
                C = (e.To.x - e.From.x) * e.From.y - (e.To.y - e.From.y) * e.From.x;
                // The perpendicular distance from From to the infinite line through e, from the
                // implicit form Ax + By + C = 0.
                double d = A * From.x + B * From.y + C;
                d = Math.Abs(d);
                d = d / Math.Sqrt(A * A + B * B);
                if (d < S1) return GEO_STATUS.COLLINEAR;

                GEO_STATUS g = e.Classify(From);
                if (g == GEO_STATUS.LEFT || g == GEO_STATUS.RIGHT)
                    return GEO_STATUS.PARALLEL;
                else
                    return GEO_STATUS.COLLINEAR;
                #endregion
            }

            // Solves for t. For this line (0,0)-(2,0) and e (1,-1)-(1,1), t = 0.5.
            double PDotN = Utility.DotProduct(e_Norm, v1 - v3);
            t = -PDotN / N;

            return GEO_STATUS.SKEW;
        }
        //! This method checks where this point locating with respect to P0 and P1.
        /*!
          This method classifies this point with respect to a line
          determined by two points P0 (From) and P1 (To). The result
          classification will be one of the following enumeration
          value : LEFT, RIGHT, BEHIND, BEYOND, BETWEEN, ORIGIN or
          DESTINATION. Note that the classification is for the line,
          not the trajectory or motion of the point (from where to where).

            <br>
            (1) BETWEEN : This point is located on the line between P0 and P1. <BR>
			(2) LEFT : This point is on the left-hand side of the line. <BR>
			(3) RIGHT : This point is on the right-hand side of the line. <BR>
			(4) BEHIND : This point is locatd at the infinite path of the line from P0 to P1. <BR>
			(5) BEYOND : This point is locatd at the infinite path of the line from P1 to P0. <BR>
			(6) ORIGIN : This point is located at P0. <BR>
			(7) DESTINATION : This point is located at P1.<BR>

          \param p :GeoPoint: The point we want to check its classification.
          \return GEO_STATUS. The relative classification of this point with respect to the line.
        */
        public GEO_STATUS Classify(GeoPoint p)
        {
            // The point is copied, so p is never modified.
            GeoPoint v = new GeoPoint(p);
            GeoPoint d = To - From;
            GeoPoint c = v - From;
            double dd, cc;

            // The z component of the cross product of the line direction d and the offset c. A
            // positive value means p is to the left of From→To. For d = (1,0) and c = (0,1), dd =
            // 1, giving LEFT.
            dd = d.x * c.y - c.x * d.y;

            // The tolerance cc is one billionth of the largest magnitude among the vectors and p.
            // Near-collinear points are then treated as on the line, at any coordinate scale.
            cc = Math.Abs(d.x);
            if (Math.Abs(d.y) > cc) cc = Math.Abs(d.y);
            if (Math.Abs(c.x) > cc) cc = Math.Abs(c.x);
            if (Math.Abs(c.y) > cc) cc = Math.Abs(c.y);
            if (Math.Abs(p.x) > cc) cc = Math.Abs(p.x);
            if (Math.Abs(p.y) > cc) cc = Math.Abs(p.y);
            cc = cc / 1000000000;
            
            if (dd > cc) return GEO_STATUS.LEFT;
            if (dd < -cc) return GEO_STATUS.RIGHT;
            // Reached only for points on the line. A component pointing against the direction
            // means p lies before From.
            if (d.x * c.x < -cc || d.y * c.y < -cc)
                return GEO_STATUS.BEHIND;
            // On the line and farther from From than To is, so p lies past To.
            if (d.Length < c.Length) return GEO_STATUS.BEYOND;
            // ORIGIN and DESTINATION use the tolerant == and are checked only after BEHIND and
            // BEYOND. A point within tolerance of an endpoint but just outside the segment can
            // therefore be reported as BEHIND or BEYOND.
            if (From == v) return GEO_STATUS.ORIGIN;
            if (To == v) return GEO_STATUS.DESTINATION;
            return GEO_STATUS.BETWEEN;
        }
        //! Get the intersection parameter of two lines.

        /*!
          \param e :GeoLine.
          \param t :double. The position of the intersection along this line.
          \return GEO_STATUS. SKEW_CROSS if the lines cross, SKEW_NO_CROSS, COLLINEAR or PARALLEL otherwise.
        */
        protected GEO_STATUS Intersect_Deprecated(GeoLine e, ref double t)
        {
            // Utility.ThreadErrorRange is a distance. Dividing it by each length below turns it
            // into a tolerance on the parameter t.
            double checkRange = Utility.ThreadErrorRange;
            double t2 = 0;
            // Called on e with this line, so t2 is the parameter along e. The call below then
            // gives t along this line. A crossing needs both parameters within [0,1], widened by
            // the tolerance.
            GEO_STATUS s = e.LineIntersect_Deprecated(this, ref t2);
            if (s == GEO_STATUS.COLLINEAR ||
                s == GEO_STATUS.PARALLEL)
                return s;

            LineIntersect_Deprecated(e, ref t);
            double range2 = checkRange / e.Length;
            double range1 = checkRange / Length;
            // For a 100-unit line and a 0.01 range, the tolerance on t is 0.0001, so t up to
            // 1.0001 still counts.
            if (t2 < -range2 || t2 > (1 + range2))
                return GEO_STATUS.SKEW_NO_CROSS;
            else if (-range1 <= t && t <= (1 + range1))
                return GEO_STATUS.SKEW_CROSS;

            return GEO_STATUS.SKEW_NO_CROSS;
        }
        //! Get the intersection point of two lines.

        /*!
          Use GeoLine::Classify to determine the relative position of an intersection point.

          \code
          GeoLine line1,line2 ;
          // Init Line1 and Line2 ...

          GeoPoint ip;

          // Compute the intersection location:
          GEO_STATUS s = line1.Intersect(line2,ip) ;
          \endcode

          \param e :GeoLine.
          \param p :GeoPoint.
          \return GEO_STATUS. The classification of the intersection of the two lines.
        */
        protected GEO_STATUS Intersect_Deprecated(GeoLine e, GeoPoint p, bool includeZ = false)
        {
            double t = 0;
            GeoPoint v = new GeoPoint();
            GEO_STATUS s = Intersect_Deprecated(e, ref t);
            if (s == GEO_STATUS.COLLINEAR || s == GEO_STATUS.PARALLEL)
                return s;

            // The point is From + (To - From)·t. z is interpolated only when includeZ is set;
            // otherwise the copy leaves z at 0.
            v = this.To - this.From;
            if (includeZ)
            {
                v.z = (this.To.z - this.From.z);
            }
            p.CopyFrom(this.From + v * t);
            if (includeZ)
            {
                p.z = this.From.z + v.z * t;
            }
            return s;
        }
        //! Check the orientation of p, q , r

        protected int Orientation(GeoPoint p, GeoPoint q, GeoPoint r)
        {
            // The sign of the cross product of pq and qr. The comparison with 0 is exact, so only
            // exactly collinear triples give 0.
            double val = (q.y - p.y) * (r.x - q.x) - (q.x - p.x) * (r.y - q.y);

            if (val == 0) return 0; // 共線
            return (val > 0) ? 1 : 2; // clock or counterclock wise 
        }
        //! 檢查點q是否在p，r所構成的線段上
        protected bool OnSegment(GeoPoint p, GeoPoint q, GeoPoint r)
        {
            // Checks only that q lies inside the bounding box of pr. It means "on the segment"
            // only when the caller has already found the three points collinear.
            if (q.x <= Math.Max(p.x, r.x) && q.x >= Math.Min(p.x, r.x) &&
               q.y <= Math.Max(p.y, r.y) && q.y >= Math.Min(p.y, r.y))
                return true;

            return false;
        }
        //! Intersect by t
        public GEO_STATUS Intersect(GeoLine e, ref double t)
        {
            // t here is a ratio of distances, so it is never negative and does not show which side
            // of From the point lies on. For a hit 3 units along a 4-unit line, t = 0.75. A
            // zero-length line leaves t at 0.
            GEO_STATUS status = 0;
            GeoPoint p = new GeoPoint();
            bool isIntersect = Intersect(e, p, ref status);
            t = 0.0;
            if (isIntersect)
            {
                double len = this.To.Distance(this.From);
                double dist = p.Distance(this.From);
                if (len != 0)
                {
                    t = dist / len;
                }
            }

            return status;
        }
        //! Check if those lines are intersect.
        /*!
          Use GeoLine::Classify to determine the relative position of an intersection point.

          \code
          GeoLine line1,line2 ;
          // Init Line1 and Line2 ...

          GeoPoint ip;

          // Compute the intersection location:
          GEO_STATUS s = line1.Intersect(line2,ip) ;
          \endcode

          \param e :GeoLine.
          \param p :GeoPoint.
          \return bool. True if the lines intersect; the kind of intersection is written to 'status'.
        */
        public bool Intersect(GeoLine target, GeoPoint p, ref GEO_STATUS status, bool endPointIncluded = true, bool includeZ = false)
        {
            bool ret = false;

            //convert to GeoPoint
            GeoPoint p1 = new GeoPoint(this.From);
            GeoPoint p2 = new GeoPoint(this.To);
            GeoPoint q1 = new GeoPoint(target.From);
            GeoPoint q2 = new GeoPoint(target.To);

            // Orientation codes: 0 = collinear, 1 and 2 = the two turn directions. A proper
            // crossing needs each segment's endpoints to lie on opposite sides of the other
            // segment.
            int o1 = Orientation(p1, p2, q1);
            int o2 = Orientation(p1, p2, q2);
            int o3 = Orientation(q1, q2, p1);
            int o4 = Orientation(q1, q2, p2);


            // Line segment equation l1 - Ax + By
            double l1a = p2.y - p1.y;
            double l1b = p1.x - p2.x;
            double l1c = l1a * p1.x + l1b * p1.y;

            // Line segment equation l2 - Dx + Ey
            double l2a = q2.y - q1.y;
            double l2b = q1.x - q2.x;
            double l2c = l2a * q1.x + l2b * q1.y;

            // determinate - if 0 then the two lines are parallel otherwise they intersect
            double determinate = l1a * l2b - l2a * l1b;
            // the precision (avoid divisions by zero caused by rounding)
            double PRECISION = 0.00000001;
            // The parallel threshold is relative to the product of the two segment lengths, so it
            // tests the sine of the angle between them at any coordinate scale.
            bool isParallel = Math.Abs(determinate) <= PRECISION *
                Math.Sqrt(l1a * l1a + l1b * l1b) * Math.Sqrt(l2a * l2a + l2b * l2b);

            // General Case
            if (o1 != o2 && o3 != o4 && !isParallel)
            {
                p.x = (l2b * l1c - l1b * l2c) / determinate;
                p.y = (l1a * l2c - l2a * l1c) / determinate;
                status = GEO_STATUS.SKEW_CROSS;
                ret = true;
            }
            // Special Cases
            // p1, p2 and q1 are collinear and q1 lies on segment p1p2 
            else if (o1 == 0 && this.OnSegment(p1, q1, p2)) { p.CopyFrom(q1); status = GEO_STATUS.COLLINEAR; ret = true; }
            // p1, p2 and q2 are collinear and q2 lies on segment p1p2 
            else if (o2 == 0 && this.OnSegment(p1, q2, p2)) { p.CopyFrom(q2); status = GEO_STATUS.COLLINEAR; ret = true; }
            // q1, q2 and p1 are collinear and p1 lies on segment q1q2 
            else if (o3 == 0 && this.OnSegment(q1, p1, q2)) { p.CopyFrom(p1); status = GEO_STATUS.COLLINEAR; ret = true; }
            // q1, q2 and p2 are collinear and p2 lies on segment q1q2 
            else if (o4 == 0 && this.OnSegment(q1, p2, q2)) { p.CopyFrom(p2); status = GEO_STATUS.COLLINEAR; ret = true; }
            // Collinear cases
            else if (o1 == 0 && o2 == 0 && o3 == 0 && o4 == 0) status = GEO_STATUS.COLLINEAR;//共線,可能無交集
            else if (isParallel) status = GEO_STATUS.PARALLEL; //平行
            else status = GEO_STATUS.SKEW_NO_CROSS; // Doesn't fall in any of the above cases

            // z follows the 2D fraction of the distance along this line, then is scaled by this
            // line's z change. For From.z = 0, To.z = 10 and a hit halfway along, z = 5. The z of
            // the target is not used.
            if (ret & includeZ)
            {
                double dirZ = this.To.z - this.From.z;
                double distLen = this.To.Distance(this.From);
                double distP = p.Distance(this.From);
                p.z = this.From.z;
                if (distLen > 0 && distP > 0)
                {
                    p.z += (dirZ * (distP / distLen));
                }
            }
            // The exact orientation test can miss crossings that lie within tolerance. The
            // parametric test gets a second chance here and overwrites both p and status.
            if (status == GEO_STATUS.SKEW_NO_CROSS)
            {
                status = Intersect_Deprecated(target, p, includeZ);
                if (status == GEO_STATUS.SKEW_CROSS)
                {
                    ret = true;
                }
            }

            //不含端點
            if (status == GEO_STATUS.SKEW_CROSS && !endPointIncluded)
            {
                // Uses the tolerant ==, so a crossing within ThreadErrorRange of either endpoint
                // of this line is rejected.
                if (p == this.From || p == this.To)
                {
                    status = GEO_STATUS.SKEW_NO_CROSS;
                    ret = false;
                }
            }

            return ret;
        }
        //! Check if those lines are intersect.
        /*!
          Use GeoLine::Classify to determine the relative position of an intersection point.

          \code
          GeoLine line1,line2 ;
          // Init Line1 and Line2 ...

          GeoPoint ip;

          // Compute the intersection location:
          GEO_STATUS s = line1.Intersect(line2,ip) ;
          \endcode

          \param e :GeoLine.
          \param p :GeoPoint.
          \return GEO_STATUS. The classification of the intersection of the two lines.
        */
        public GEO_STATUS Intersect(GeoLine target, GeoPoint p, bool includeZ = false)
        {
            // The return value of the bool overload is dropped. COLLINEAR or PARALLEL alone does
            // not show whether the segments touch.
            GEO_STATUS status = 0;
            this.Intersect(target, p, ref status, true, includeZ);
            return status;
        }

        //! Rotate this line by 90 degrees clockwise around its center.
        public void Rot()
        {
            // (y, -x) is the direction turned 90° clockwise, and the length is kept. (0,0)-(2,0)
            // becomes (1,1)-(1,-1).
            GeoPoint cp = (From + To) * 0.5;
            GeoPoint v1 = To - From;
            GeoPoint v2 = new GeoPoint(v1.y, -v1.x);
            // New point objects replace From and To. Their z is 0, because the operators drop z.
            From = cp - v2 * 0.5;
            To = cp + v2 * 0.5;

        }
        //! Flip this line. The From and To point will be swapped after this method called.
        public void Flip()
        {
            // Two quarter turns about the centre make a half turn, which swaps the endpoints. The
            // z values are lost.
            Rot();
            Rot();
        }
        //! Get a point locating between from and to
        /*!
          \return GeoPoint: A point locating on this line segment. 't' 's ranges can only between (0 - 1.0). When 't' equals 0.0, this method returns 'From'. When 't' equals 1.0, the return value is same as 'To'.
        */
        public GeoPoint GetPoint(double t)
        {
            // t is not clamped. Values outside [0,1] extrapolate along the infinite line, and the
            // result has z = 0.
            GeoPoint ret = new GeoPoint(this.From + (this.To - this.From) * t);
            return (ret);
        }
        //! Determine if this line intersect with another line.
        /*!
          \param line :GeoLine. Another line that we want to check intersection with this one.
          \param endPointIncluded :bool. If set to TRUE, the intersection point that on the end points will also be counted.
          \return bool: True if intersected. False if those line are not intersect or parallel or just intersect on one of the end points.
        */
        protected bool IsIntersect_Deprecated(GeoLine line, bool endPointIncluded, ref double p)
        {
            // The boundary test is a cheap rejection before the full intersection. It has no
            // margin, unlike the GeoPoint overload.
            if (this.Boundary.IntersectRect(line.Boundary))
            {
                double t = 0;
                GEO_STATUS status = this.Intersect(line, ref t);
                p = t;
                // t is a distance ratio, compared exactly with 0 and 1. Only a hit exactly at an
                // endpoint is excluded.
                if ((status == GEO_STATUS.SKEW_CROSS) &&
                    (endPointIncluded ||
                    (!endPointIncluded && (t != 0 && t != 1))))
                {
                    return true;
                }

            }
            return false;
        }
        protected bool IsIntersect_Deprecated(GeoLine line, bool endPointIncluded, GeoPoint p)
        {
            GeoBoundary mybrect = this.Boundary;
            GeoBoundary brect = line.Boundary;

            // Inflating both boxes by 0.001 keeps horizontal or vertical lines, whose boxes have
            // zero width, from being rejected before the real test.
            mybrect.Inflate(0.001, 0.001);
            brect.Inflate(0.001, 0.001);
            if (mybrect.IntersectRect(brect))
            {
                GeoPoint p2 = new GeoPoint();
                GEO_STATUS status = this.Intersect(line, p2);
                p.CopyFrom(p2);
                if ((status == GEO_STATUS.SKEW_CROSS) &&
                    (endPointIncluded ||
                    (!endPointIncluded && (p2 != this.From && p2 != this.To))))
                {
                    return true;
                }

            }
            return false;
        }
        public bool IsIntersect(GeoLine line, bool endPointIncluded, ref double p)
        {
            return IsIntersect_Deprecated(line, endPointIncluded, ref p);
        }
        public bool IsIntersect(GeoLine line, bool endPointIncluded, GeoPoint p, bool includeZ = false)
        {
            GEO_STATUS s = 0;
            GeoPoint ip = new GeoPoint();
            bool ret = Intersect(line, ip, ref s, endPointIncluded, includeZ);
            // p may be null when the caller wants only the bool.
            if (p != null)
                p.CopyFrom(ip);
            return ret;
        }
        //! Distance from another point to this line
        /*!
          This method computes the distance of input point to this line. This computation includes a proper process of projection if input point was out of the range of this line.

          \param p :GeoPoint.
          \return double. The distance from input point to this line.
        */
        public double Distance(GeoPoint p)
        {
            GeoPoint ret = new GeoPoint();
            return GetNearPoint(p, ret);
        }
        //! Distance from <B>input line</B> to this line
        /*!
          This method computes the distance of input line to this line.

          \param line :GeoLine.
          \return double. The distance from input line to this line.
        */
        public double Distance(GeoLine line)
        {
            // Segments that cross have distance 0. Otherwise the minimum lies at one of the four
            // endpoints, measured against the other segment.
            double t = 0;
            GEO_STATUS s = Intersect(line, ref t);
            if (s == GEO_STATUS.SKEW_CROSS) return 0;
            double d1 = line.Distance(this.From);
            double d2 = line.Distance(this.To);
            double d3 = this.Distance(line.From);
            double d4 = this.Distance(line.To);
            double mindist = d1;

            if (d2 < mindist)
                mindist = d2;
            if (d3 < mindist)
                mindist = d3;
            if (d4 < mindist)
                mindist = d4;

            return mindist;
        }
        //! Distance from <B>input polyline</B> to this line
        /*!
          This method computes the distance of input polyline to this line.

          \param polyline :GeoPolyline.
          \return double. The distance.
        */
        public double Distance(GeoPolyline polyline)
        {
            return polyline.Distance(this);
        }
        //! Distance from <B>input polygon</B> to this line
        /*!
          This method computes the distance of input polygon to this line. If this line intersect with any edge of the polygon, this method returns 0.

          \param polygon :GeoPolygon.
          \return double. The distance. 0 if intersect.
        */
        public double Distance(GeoPolygon polygon)
        {
            return polygon.Distance(this);
        }
        //! Distance from <B>input polygon set</B> to this line
        /*!
          This method computes the distance of input polygon set to this line. If this line intersect with any edge of the polygon set, this method returns 0.

          \param polygonSet :GeoPolygonSet.
          \return double. The distance. 0 if intersect.
        */
        public double Distance(GeoPolygonSet polygonSet)
        {
            GeoPolyline quter = new GeoPolyline(this);
            return polygonSet.Distance(quter);
        }
        //! Get the most close point from input to line.
        /*!
          This method computes the close end of this line to input point (GeoPoint). The result will be one of 'From', 'To', or a middle point of this line. The return value of this method is just a normal distance from input point to this line.

          \param p :GeoPoint. The input point.
          \param ret :GeoPoint. The near point transaction channel.
          \return double: distance. The distance from the most close point that we found to the input.
        */
        public double GetNearPoint(GeoPoint p, GeoPoint ret)
        {
            // Points on the segment have distance 0. Points beyond an end on the extended line
            // measure to that end. Only off-line points need the perpendicular projection below.
            GEO_STATUS st = Classify(p);

            switch (st)
            {
                case GEO_STATUS.BETWEEN:
                case GEO_STATUS.ORIGIN:
                case GEO_STATUS.DESTINATION:
                    ret.CopyFrom(p);
                    return 0;
                case GEO_STATUS.BEHIND:
                    ret.CopyFrom(this.From);
                    return From.Distance(p);
                case GEO_STATUS.BEYOND:
                    ret.CopyFrom(this.To);
                    return To.Distance(p);

                case GEO_STATUS.LEFT:
                case GEO_STATUS.RIGHT:
                    {
                        GeoLine tmp;
                        tmp = new GeoLine(this);
                        // The rotated copy gives a direction perpendicular to this line. It is
                        // moved to start at p to form the projection ray.
                        tmp.Rot();
                        GeoPoint v;
                        v = tmp.To - tmp.From;
                        // tmp takes p itself by reference. That is harmless because tmp is local
                        // and is not changed again.
                        tmp.From = p;
                        tmp.To = p + v;
                        GeoPoint interp = new GeoPoint();
                        this.Intersect(tmp, interp);
                        if (this.From == interp)
                            ret.CopyFrom(this.From);
                        else if (this.To == interp)
                            ret.CopyFrom(this.To);
                        else if (((this.From.x - interp.x) * (interp.x - this.To.x) >= 0) &&
                                 ((this.From.y - interp.y) * (interp.y - this.To.y) >= 0))
                            ret.CopyFrom(interp);
                        else
                        {
                            // The projection fell outside the segment, so the nearer endpoint is
                            // used instead.
                            double d1, d2;
                            d1 = this.From.Distance(p);
                            d2 = this.To.Distance(p);
                            ret.CopyFrom((d1 < d2) ? this.From : this.To);
                        }
                        return ret.Distance(p);
                    }

                default:
                    break;
            }
            // Reached only if Classify returns a status not listed above.
            return -1;
        }
        // Is the line within the point p's radious
        public bool PtInsideLine(GeoPoint p)
        {
            // True when p lies within Utility.ThreadErrorRange of the segment.
            return Distance(p) <= Utility.ThreadErrorRange;
        }
        //! Offset this line
        /*!
          \param p :GeoPoint. We will apply an vector operation on this line determined by this parameter. After calling this method, this line will be translated on the direction of this input gepoint. The moving distance equals to the length of that vector of offset.
        */
        public void Offset(GeoPoint p)
        {
            // The operators return new 2D points, so after this call From and To are new objects
            // and their z is reset to 0.
            From += p;
            To += p;
        }
        //! A buffer zone will be created around this line after executing this method.
        /*!
          \param delta :double. The size of this buffer.
          \param polygonSet :GeoPolygonSet. The output buffer zone.
          \return bool: True if successed, false otherwise.
        */
        public bool MakeBuffer(double distance, out GeoPolygonSet polygonSet)
        {
            return CGeoCombineEngine.MakeBuffer(this, distance, out polygonSet);
        }

        //! Extend the to point of this line.No direction, this method will keep the direction of this line unchanged.
        /*!
          \param distance :double. Distance to extend the end of this line. This distance located along the free infinite direction of this line.
        */
        public void ForExtend(double distance)
        {
            // The step follows the line's polar angle, so the direction is unchanged. A negative
            // distance shortens the line from the To end.
            double dblPolarAngle = (To - From).PolarAngle;
            double deltaX = distance * Math.Cos(Utility.DEG_to_RAD(dblPolarAngle));
            double deltaY = distance * Math.Sin(Utility.DEG_to_RAD(dblPolarAngle));
            To.x += deltaX;
            To.y += deltaY;

        }

        //! Extend the from point of this line only. No direction, this method will keep the direction of this line unchanged.
        /*!
          \param distance :double. Distance to extend the end of this line. This distance located along the opposite direction of this line.
        */
        public void BackExtend(double distance)
        {
            // Uses the reversed direction, so From moves away from To for a positive distance.
            double dblPolarAngle = (From - To).PolarAngle;
            double deltaX = distance * Math.Cos(Utility.DEG_to_RAD(dblPolarAngle));
            double deltaY = distance * Math.Sin(Utility.DEG_to_RAD(dblPolarAngle));
            From.x += deltaX;
            From.y += deltaY;

        }
        //! Split a line by anther line.
        /*!
          This method splits this line by another line into two halfs.

          \param line : GeoLine. The line that we want to cut by.
          \param buffer1: GeoLine list. Segmentations on the LEFT-hand side of GeoLine 'line' will be saved to this buffer zone.
          \param buffer2. GeoLine list. Segmentations on the RIGHT-hand side of GeoLine 'line' will be saved to this buffer zone.
          \return bool. True if there was a least one GeoLine on the left or right hand side.
        */
        public bool SplitBy(GeoLine line, List<GeoLine> buffer1, List<GeoLine> buffer2)
        {
            buffer1.Clear();
            buffer2.Clear();
            GeoPolyline pl1 = new GeoPolyline(this);
            GeoPolyline pl2 = new GeoPolyline(line);
            List<GeoPolyline> outBuf = new List<GeoPolyline>();
            if (pl1.SplitBy(pl2, outBuf))
            {
                for (int i = 0; i < outBuf.Count; i++)
                {
                    // A piece goes to buffer1 if either of its endpoints is LEFT of the cutting
                    // line. A piece lying on the cutting line, or entirely to its right, goes to
                    // buffer2.
                    if (line.Classify(outBuf[i][0]) == GEO_STATUS.LEFT ||
                        line.Classify(outBuf[i][1]) == GEO_STATUS.LEFT)
                        buffer1.Add(new GeoLine(outBuf[i][0], outBuf[i][1]));
                    else
                        buffer2.Add(new GeoLine(outBuf[i][0], outBuf[i][1]));
                }
            }

            // Both buffers are cleared first, so false means no pieces were produced, not that
            // leftover content is kept.
            return (buffer1.Count != 0 || buffer2.Count != 0);
        }
        //! Load GeoLine from a GeoJson string.
        /*!
          \param json :string. The GeoJson(EPSG4326) string generate from Utility.ToGeoJson().
          \return bool.
        */
        public bool FromGeoJson(string json)
        {
            bool ret = true;
            try
            {
                GeoPolyline polyline = new GeoPolyline();
                Utility.ToPolyline(json, polyline);
                // Only the first and last vertices are used. With fewer than two points the line
                // is left unchanged and the method still returns true.
                if (polyline.Count >= 2)
                {
                    From.CopyFrom(polyline[0]);
                    To.CopyFrom(polyline[polyline.Count - 1]);
                }
            }
            catch (WelvaLin.Geometry.GeoException)
            {
                ret = false;
            }
            return ret;
        }
        //! Get a GeoJson string(WGS84/EPSG4326).
        /*!
          \return string. A GeoJson string that represents Line.
        */
        public string ToGeoJson(bool includeZ = false)
        {
            GeoPolyline gpl = new GeoPolyline();
            // New points are created so that the polyline does not share this line's endpoint
            // objects; z is copied and written only when includeZ is set.
            gpl.Buffer.Add(new GeoPoint(From.x, From.y, From.z));
            gpl.Buffer.Add(new GeoPoint(To.x, To.y, To.z));
            return Utility.ToGeoJson(gpl, includeZ);
        }
        //! Load a GeoLine from a file.
        /*!
          \param filePath :string.The path to the file to load a line from.
        */
        public bool FromFile(string filePath)
        {
            bool ret = false;
            try
            {
                System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, FileAccess.Read);
                BinaryReader br = new BinaryReader(fs);
                byte[] bs = br.ReadBytes(Convert.ToInt32(fs.Length));
                int used = FromBlob(bs);
                br.Close();
                fs.Close();
                ret = used > 0;
            }
            catch (Exception) { }
            return ret;
        }
        //! Save a GeoLine to a file.
        /*!
          \param filePath :string.The path to the file to save a line.
        */
        public bool ToFile(string filePath)
        {
            bool ret = false;
            try
            {
                System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.OpenOrCreate, FileAccess.Write, System.IO.FileShare.None);
                // SetLength(0) is needed because OpenOrCreate keeps any bytes of an existing file.
                fs.SetLength(0);
                fs.Seek(0, SeekOrigin.Begin);
                BinaryWriter bw = new BinaryWriter(fs);
                byte[] bs = ToBlob();
                bw.Write(bs);
                bw.Close();
                fs.Close();
                ret = true;
            }
            catch (Exception) { }
            return ret;
        }
        //! Serialize GeoLine to binary bytes.
        /*!
          \return
          <li>byte[]: A binary representation that contains enough information to re-stablish a GeoLine.</li>
        */
        public byte[] ToBlob()
        {
            // The layout is From then To, 24 bytes each, 48 bytes in all.
            List<byte> bs = new List<byte>();
            bs.AddRange(From.ToBlob());
            bs.AddRange(To.ToBlob());
            return bs.ToArray();
        }
        //! Re-establish this from a binary that returned by ToBlob().
        /*!
          \param blob :byte[].
          \param startindex :int. Starting position of blob.
          \return
          <li>int: The size of 'blob' that consumed by this method.</li>
        */
        public int FromBlob(byte[] blob, int startindex = 0)
        {
            int ret = 0;
            try
            {
                // Both points are read first, so a blob too short for either leaves the line as
                // it was and 0 is returned.
                GeoPoint from = new GeoPoint();
                GeoPoint to = new GeoPoint();
                if (from.FromBlob(blob, startindex) > 0 && to.FromBlob(blob, startindex + 24) > 0)
                {
                    this.From.CopyFrom(from);
                    this.To.CopyFrom(to);
                    ret = 48;
                }
            }
            catch (Exception) { }
            return ret;
        }
        public override bool Equals(object obj)
        {
            try
            {
                // An object of another type fails the cast and gives false; a null obj gives false
                // through the null check in ==.
                return this == (GeoLine)obj;
            }
            catch { }

            return false;
        }
        public override int GetHashCode() { return m_HashCode; }
        public static bool operator ==(GeoLine line1, GeoLine line2)
        {
            if ((object)line1 == null || (object)line2 == null)
            {
                if ((object)line1 == null && (object)line2 == null)
                    return true;
                else
                    return false;
            }

            // Equality ignores direction: A→B equals B→A. Endpoints are compared with the GeoPoint
            // tolerance.
            return ((line1.From == line2.From &&
                     line1.To == line2.To) ||
                    (line1.From == line2.To &&
                     line1.To == line2.From));
        }
        public static bool operator !=(GeoLine line1, GeoLine line2)
        {
            return !(line1 == line2);
        }
        public static bool operator >(GeoLine line1, GeoLine line2)
        {
            // Orders by From first, then To. It uses the tolerant == between strict GeoPoint
            // comparisons, so reversed lines that are == can still order differently.
            return line1.From > line2.From ||
                (line1.From == line2.From &&
                line1.To > line2.To);
        }
        public static bool operator <(GeoLine line1, GeoLine line2)
        {
            return line1.From < line2.From ||
                (line1.From == line2.From &&
                line1.To < line2.To);
        }

    }
}
