/*
 * Models a half-line from m_Origin along m_Dir. m_Dir is not normalized, so methods that need unit
 * length normalize a copy or use Normal(). Point queries project onto the unit direction and treat
 * a negative projection as behind the origin. Intersections with rays, lines and segments go
 * through Geo3DLine and then filter the hit with IsOn; triangles and boxes are handled by
 * intersecting planes first, and spheres by solving a quadratic. IsOn and the Intersect overloads
 * are virtual and called on this, so Geo3DLineSeg's overrides narrow these tests when the object
 * is a segment.
 */
using System;

namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// A 3D Ray, usually used for intersection calculation
    /// </summary>
    public class Geo3DRay
    {
        /// <summary>
        /// Origin of the Ray
        /// </summary>
        public Geo3DPoint m_Origin = new Geo3DPoint();

        /// <summary>
        /// Direction of the Ray
        /// </summary>
        public Geo3DPoint m_Dir = new Geo3DPoint();

        /// <summary>
        /// 
        /// </summary>
        public Geo3DRay()
        {
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="dir"></param>
        public Geo3DRay(Geo3DPoint origin, Geo3DPoint dir)
        {
            // Values are written into the ray's own origin and direction objects rather than
            // storing the given objects.
            m_Origin.CopyFrom(origin);
            m_Dir.CopyFrom(dir);
        }

        /// <summary>
        /// Gets a normalized Ray
        /// </summary>
        /// <returns></returns>
        public Geo3DRay UnitRay()
        {
            // Only the direction is scaled to unit length; the new ray keeps the same origin.
            return new Geo3DRay(m_Origin, m_Dir.Normal());
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="origin"></param>
        /// <param name="dir"></param>
        public void CopyFrom(Geo3DPoint origin, Geo3DPoint dir)
        {
            m_Origin.CopyFrom(origin);
            m_Dir.CopyFrom(dir);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="ray"></param>
        public void CopyFrom(Geo3DRay ray)
        {
            m_Origin.CopyFrom(ray.m_Origin);
            m_Dir.CopyFrom(ray.m_Dir);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="from"></param>
        /// <param name="to"></param>
        public void Set(Geo3DPoint from, Geo3DPoint to)
        {
            m_Origin.CopyFrom(from);
            // The direction becomes to minus from without normalizing, so a Geo3DLineSeg set this
            // way runs exactly from from to to. Geo3DTriangle.Intersect relies on this to reuse
            // its edge segments.
            m_Dir = to.Sub(from);
        }

        //----------------------------------------
        //
        // Calculations
        //
        //----------------------------------------

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public virtual Geo3DPoint ClosestPt(Geo3DPoint pt)
        {
            // The dot product with the unit direction gives the signed distance of pt's projection
            // along the ray. Example: with origin (0,0,0) and m_Dir (0,0,2), pt (1,0,3) gives 3
            // and closest point (0,0,3), while pt (1,0,-3) gives -3 and the origin is returned.
            Geo3DPoint normalizedRayDir = m_Dir.Normal();
            double distanceFromOrigin = normalizedRayDir.DotProduct(pt.Sub(m_Origin));

            if (distanceFromOrigin < 0)
            {
                return new Geo3DPoint(m_Origin);
            }
            else
            {
                return new Geo3DPoint(m_Origin.Plus(normalizedRayDir.Mul(distanceFromOrigin)));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public virtual double Distance(Geo3DPoint pt)
        {
            // The distance is measured to the clamped closest point, so a point behind the ray is
            // measured to the origin.
            return ClosestPt(pt).Sub(pt).Length();
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public virtual bool IsOn(Geo3DPoint pt)
        {
            // A point counts as on the ray when its projection is not behind the origin and the
            // point lies within 1e-6 of that projected point.
            Geo3DPoint normalizedRayDir = new Geo3DPoint(m_Dir);
            normalizedRayDir.Normalize();
            double distanceFromOrigin = normalizedRayDir.DotProduct(pt.Sub(m_Origin));
            if (distanceFromOrigin >= 0)
            {
                Geo3DPoint projectPt = new Geo3DPoint(
                    m_Origin.Plus(normalizedRayDir.Mul(distanceFromOrigin)));
                if (projectPt.Distance(pt) <= 1e-6f)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public bool IsOn(Geo3DLineSeg line)
        {
            // A ray is convex, so both segment endpoints on it put the whole segment on it. IsOn
            // here is virtual, so when this object is a segment the test uses the segment's own
            // extent.
            if (IsOn(line.Start()) && IsOn(line.End()))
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
        public virtual bool IsInside(Geo3DLine line)
        {
            // The direction must match the line's unit direction as judged by IsEqual, so a ray
            // running opposite to the line's direction is not reported inside it.
            if (line.IsOn(m_Origin) && 
                m_Dir.Normal().IsEqual(line.m_UnitDir))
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
        public virtual bool IsInside(Geo3DPlane plane)
        {
            // The origin and one step along m_Dir fix the ray's supporting line, so both being on
            // the plane puts the whole ray in it.
            if (plane.IsOn(m_Origin) && 
                plane.IsOn(m_Origin.Plus(m_Dir)))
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
        public virtual bool Intersect(Geo3DRay ray, ref Geo3DPoint pt)
        {
            // The two supporting lines are intersected first, then the point is kept only if it is
            // on both rays.
            Geo3DLine intersectLine = new Geo3DLine(m_Origin, m_Dir);
            Geo3DLine targetLine = new Geo3DLine(ray.m_Origin, ray.m_Dir);
            if (intersectLine.Intersect(targetLine, ref pt) && 
                IsOn(pt) && ray.IsOn(pt))
            {
                return true;
            }
            pt.Set(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="line"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public virtual bool Intersect(Geo3DLine line, ref Geo3DPoint pt)
        {
            // The line hit is kept only if it lies on this ray. IsOn is virtual, so for a segment
            // the hit is also limited to the segment.
            if (line.Intersect(new Geo3DLine(m_Origin, m_Dir), ref pt) && 
                IsOn(pt))
            {
                return true;
            }
            pt.Set(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="line"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public virtual bool Intersect(Geo3DLineSeg line, ref Geo3DPoint pt)
        {
            Geo3DLine intersectLine = new Geo3DLine(m_Origin, m_Dir);
            Geo3DLine targetLine = new Geo3DLine(line.m_Origin, line.m_Dir);
            // line.IsOn resolves to the segment's own override, which limits the hit to the given
            // segment's extent.
            if (intersectLine.Intersect(targetLine, ref pt) && 
                IsOn(pt) && line.IsOn(pt))
            {
                return true;
            }
            pt.Set(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
            return false;
        }

        /// <summary>
        ///
        /// </summary>
        /// <param name="plane"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public virtual bool Intersect(Geo3DPlane plane, ref Geo3DPoint pt)
        {
            // The plane is read as A x + B y + C z + D = 0. Substituting origin + coef·m_Dir gives
            // coef = -(N·origin + D) / (N·m_Dir), with N = (A, B, C).
            double A = 0, B = 0, C = 0, D = 0;
            plane.GetEquation(ref A, ref B, ref C, ref D);
            Geo3DPoint linePt = new Geo3DPoint(m_Origin);
            Geo3DPoint lineDir = new Geo3DPoint(m_Dir);
            // numerator holds N·m_Dir, which is the divisor; zero means the ray is parallel to the
            // plane.
            double numerator = new Geo3DPoint(A, B, C).DotProduct(lineDir);
            if (numerator != 0)
            {
                // coef is in units of m_Dir's length, not a distance. Example: for plane z = 0
                // given as (0,0,1,0) and origin (0,0,5), m_Dir (0,0,-1) gives coef 5 and pt
                // (0,0,0), while m_Dir (0,0,1) gives coef -5.
                double coef = -(new Geo3DPoint(A, B, C).DotProduct(linePt) + D) / numerator;
                pt = linePt.Plus(lineDir.Mul(coef));
                // pt is written before the sign test, so a hit behind the origin is left in pt
                // even though false is returned.
                if (coef >= 0)
                    return true;
                else
                    return false;
            }
            // A parallel ray, including one lying in the plane, reports no hit. pt gets a new
            // object, so a point that a caller kept from an earlier call stays as it was.
            pt = new Geo3DPoint(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="triangle"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public virtual bool Intersect(Geo3DTriangle triangle, ref Geo3DPoint pt)
        {
            // Intersect(plane, ...) is virtual, so for a Geo3DLineSeg the plane hit is already
            // limited to the segment before the triangle test.
            Geo3DPoint coplanarPt = new Geo3DPoint();
            Geo3DPlane plane = new Geo3DPlane(triangle.GetPlane());
            // The hit is found on the triangle's plane first, and IsOn then tests that it lies
            // within the triangle.
            if (Intersect(plane, ref coplanarPt) && 
                triangle.IsOn(coplanarPt))
            {
                // pt is replaced by the found point object rather than written into.
                pt = coplanarPt;
                return true;
            }
            // On a miss, the caller's own point object gets infinite coordinates.
            pt.x = pt.y = pt.z = double.PositiveInfinity;
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sphere"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        public virtual bool Intersect(Geo3DSphere sphere, ref Geo3DPoint p1, ref Geo3DPoint p2)
        {
            // With a unit direction the quadratic's a is 1, and each root t is the signed distance
            // along the ray.
            Geo3DPoint normalizedRayDir = new Geo3DPoint(m_Dir.Normal());
        
            //calculate quadratic
            double a = 1;
            // These are b = 2·d·(origin - center) and c = |origin - center|² - r², with c written
            // out as dot products of center and origin.
            double b = (2 * normalizedRayDir.x * (m_Origin.x - sphere.m_Center.x)) +
                (2 * normalizedRayDir.y * (m_Origin.y - sphere.m_Center.y)) +
                (2 * normalizedRayDir.z * (m_Origin.z - sphere.m_Center.z));
            double c = (sphere.m_Center.DotProduct(sphere.m_Center)) + (m_Origin.DotProduct(m_Origin)) +
                (-2 * sphere.m_Center.DotProduct(m_Origin)) - (sphere.m_Radius * sphere.m_Radius);

            // Example: origin (0,0,-5), m_Dir (0,0,1), center (0,0,0) and radius 1 give b = -10, c
            // = 24 and discriminant 4. The roots are t = 6 and 4, so p1 = (0,0,1) and p2 =
            // (0,0,-1).
            double discriminant = (b * b) - (4 * a * c);
            if (discriminant < 0) //outside
            {
                // Here p1 and p2 are left untouched.
                return false;
            }
            else if (discriminant == 0) //on boundary
            {
                // A tangent needs an exactly zero discriminant; the single touching point goes in
                // p1 and p2 becomes infinity.
                Geo3DPoint pt = m_Origin.Plus(normalizedRayDir.Mul((-b) / 2));

                p1.x = pt.x;
                p1.y = pt.y;
                p1.z = pt.z;
                p2.x = p2.y = p2.z = double.PositiveInfinity;

                return true;
            }
            else //inside
            {
                double sqrtDis = Math.Sqrt(discriminant);

                // p1 takes the larger root, which is the farther point along the direction, and p2
                // takes the smaller.
                Geo3DPoint pt1 = m_Origin.Plus(normalizedRayDir.Mul((-b + sqrtDis) / 2));
                Geo3DPoint pt2 = m_Origin.Plus(normalizedRayDir.Mul((-b - sqrtDis) / 2));
                
                p1.x = pt1.x;
                p1.y = pt1.y;
                p1.z = pt1.z;
                p2.x = pt2.x;
                p2.y = pt2.y;
                p2.z = pt2.z;

                return true;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="box"></param>
        /// <param name="p1"></param>
        /// <param name="p2"></param>
        /// <returns></returns>
        public virtual bool Intersect(Geo3DAABox box, ref Geo3DPoint p1, ref Geo3DPoint p2)
        {
            // Each face plane is built from three box corners. The first three pass through m_Min
            // and the last three through m_Max, with one face per axis in each group.
            Geo3DPlane auPlaneToCheck1 = new Geo3DPlane();
            Geo3DPlane auPlaneToCheck2 = new Geo3DPlane();
            Geo3DPlane auPlaneToCheck3 = new Geo3DPlane();
            Geo3DPlane auPlaneToCheck4 = new Geo3DPlane();
            Geo3DPlane auPlaneToCheck5 = new Geo3DPlane();
            Geo3DPlane auPlaneToCheck6 = new Geo3DPlane();

            auPlaneToCheck1.Set(box.m_Min, 
                new Geo3DPoint(box.m_Max.x, box.m_Min.y, box.m_Min.z), 
                new Geo3DPoint(box.m_Min.x, box.m_Min.y, box.m_Max.z));

            auPlaneToCheck2.Set(box.m_Min, 
                new Geo3DPoint(box.m_Min.x, box.m_Min.y, box.m_Max.z), 
                new Geo3DPoint(box.m_Min.x, box.m_Max.y, box.m_Min.z));

            auPlaneToCheck3.Set(box.m_Min, 
                new Geo3DPoint(box.m_Min.x, box.m_Max.y, box.m_Min.z), 
                new Geo3DPoint(box.m_Max.x, box.m_Min.y, box.m_Min.z));

            auPlaneToCheck4.Set(box.m_Max, 
                new Geo3DPoint(box.m_Max.x, box.m_Max.y, box.m_Min.z), 
                new Geo3DPoint(box.m_Min.x, box.m_Max.y, box.m_Max.z));

            auPlaneToCheck5.Set(box.m_Max, 
                new Geo3DPoint(box.m_Min.x, box.m_Max.y, box.m_Max.z), 
                new Geo3DPoint(box.m_Max.x, box.m_Min.y, box.m_Max.z));

            auPlaneToCheck6.Set(box.m_Max, 
                new Geo3DPoint(box.m_Max.x, box.m_Min.y, box.m_Max.z), 
                new Geo3DPoint(box.m_Max.x, box.m_Max.y, box.m_Min.z));

            Geo3DPlane[] auPlanesToCheck = { auPlaneToCheck1, auPlaneToCheck2, auPlaneToCheck3,
                auPlaneToCheck4, auPlaneToCheck5, auPlaneToCheck6 };

            int i;
            Geo3DPoint pt = new Geo3DPoint();
            bool is_first_intersected_pt = true;
            double closestSqrdDistance = 0, furthestSqrdDistance = 0;

            // Each face is intersected with the ray and kept only if box.IsOn accepts the point.
            // The call is virtual, so a segment limits each hit to its extent. A hit on an edge or
            // corner can be found on more than one face.
            for (i = 0; i < 6; i++)
            {
                if (Intersect(auPlanesToCheck[i], ref pt) &&
                    box.IsOn(pt))
                {
                    // Squared distances from the origin keep the same order as distances without
                    // taking a square root. The nearest hit goes to p1 and the farthest to p2.
                    double current_pt_distance = m_Origin.Sub(pt).LengthSqrd();
                    if (is_first_intersected_pt)
                    {
                        // p1 and p2 are set to the same object pt; later passes give pt a new
                        // object, so they keep this hit.
                        p1 = p2 = pt;
                        closestSqrdDistance = furthestSqrdDistance = current_pt_distance;
                        is_first_intersected_pt = false;
                    }
                    else
                    {
                        // With a single hit, as when the origin is inside the box, p1 and p2 both
                        // stay on that one point.
                        if (current_pt_distance < closestSqrdDistance)
                        {
                            p1 = pt;
                            closestSqrdDistance = current_pt_distance;
                        }
                        if (current_pt_distance > furthestSqrdDistance)
                        {
                            p2 = pt;
                            furthestSqrdDistance = current_pt_distance;
                        }
                    }
                }
            }

            // Returns true when any face produced a hit; with none, p1 and p2 are not changed.
            return !is_first_intersected_pt;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="box"></param>
        /// <returns></returns>
        public bool IsIntersect(Geo3DAABox box)
        {
            // Slab test: for each axis, the entry and exit parameters t along m_Dir are computed,
            // and the running interval [txmin, txmax] is narrowed by each axis in turn. The sign
            // of the direction decides whether the box's min or max face gives the entry value,
            // which keeps min no greater than max.
            double txmin, txmax;
            // A zero component divides by zero and gives infinities under IEEE rules. The slab
            // then spans every t when the origin lies strictly between its faces and is empty when
            // the origin lies outside them.
            if (m_Dir.x >= 0.0f)
            {
                txmin = (box.m_Min.x - m_Origin.x) / m_Dir.x;
                txmax = (box.m_Max.x - m_Origin.x) / m_Dir.x;
            }
            else
            {
                txmin = (box.m_Max.x - m_Origin.x) / m_Dir.x;
                txmax = (box.m_Min.x - m_Origin.x) / m_Dir.x;
            }

            double tymin, tymax;
            if (m_Dir.y >= 0.0f)
            {
                tymin = (box.m_Min.y - m_Origin.y) / m_Dir.y;
                tymax = (box.m_Max.y - m_Origin.y) / m_Dir.y;
            }
            else
            {
                tymin = (box.m_Max.y - m_Origin.y) / m_Dir.y;
                tymax = (box.m_Min.y - m_Origin.y) / m_Dir.y;
            }

            // Disjoint intervals mean the ray misses; otherwise the interval is narrowed to the
            // overlap. Example: origin (0,0,0), m_Dir (1,1,1) and box (1,1,1)-(2,2,2) give [1,2]
            // on every axis and return true.
            if ((txmin > tymax) || (tymin > txmax))
                return false;
            if (tymin > txmin)
                txmin = tymin;
            if (tymax < txmax)
                txmax = tymax;

            double tzmin, tzmax;
            if (m_Dir.z >= 0.0f)
            {
                tzmin = (box.m_Min.z - m_Origin.z) / m_Dir.z;
                tzmax = (box.m_Max.z - m_Origin.z) / m_Dir.z;
            }
            else
            {
                tzmin = (box.m_Max.z - m_Origin.z) / m_Dir.z;
                tzmax = (box.m_Min.z - m_Origin.z) / m_Dir.z;
            }

            if ((txmin > tzmax) || (tzmin > txmax))
                return false;
            if (tzmin > txmin)
                txmin = tzmin;
            if (tzmax < txmax)
                txmax = tzmax;

            // The box counts if the overlap ends at or ahead of the origin, so an origin inside
            // the box counts as well.
            return ((txmax >= 0.0f) && (txmax >= txmin));
        }
    }
}
