/*
 * Holds three vertex points and answers point-in-triangle, distance, containment and intersection
 * queries. IsOn combines barycentric weights with a plane test from GetPlane, and Distance uses
 * IsOn to choose between the plane distance and the nearest edge. Ray and segment intersections
 * are passed to the ray and segment classes, and a line is split into two opposite rays.
 * Triangle-triangle testing checks each edge of one triangle against the other in both directions.
 * RotateBy changes the vertices in place and returns this.
 */
using System;
using System.Linq;

namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// 3D Triangle
    /// </summary>
    public class Geo3DTriangle
    {
        /// <summary>
        /// Three vertexes of the triangle
        /// </summary>
        public Geo3DPoint[] m_Vertex = new Geo3DPoint[3] { new Geo3DPoint(), new Geo3DPoint(), new Geo3DPoint() };

        /// <summary>
        /// 
        /// </summary>
        /// <param name="triangle"></param>
        public Geo3DTriangle(Geo3DTriangle triangle)
        {
            // The vertex array exists before this runs because field initializers run first, so
            // CopyFrom writes into three ready points.
            CopyFrom(triangle);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        public Geo3DTriangle(Geo3DPoint a, Geo3DPoint b, Geo3DPoint c)
        {
            CopyFrom(a, b, c);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="triangle"></param>
        public void CopyFrom(Geo3DTriangle triangle)
        {
            for (int i = 0; i < 3; i++)
            {
                m_Vertex[i].CopyFrom(triangle.m_Vertex[i]);
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        /// <param name="c"></param>
        public void CopyFrom(Geo3DPoint a, Geo3DPoint b, Geo3DPoint c)
        {
            m_Vertex[0].CopyFrom(a);
            m_Vertex[1].CopyFrom(b);
            m_Vertex[2].CopyFrom(c);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Geo3DPlane GetPlane()
        {
            // A new plane is built from the current vertices on each call, so it reflects any
            // later vertex change.
            return new Geo3DPlane(m_Vertex[0], m_Vertex[1], m_Vertex[2]);
        }

        /// <summary>
        /// Rotates each vertex of the triangle
        /// </summary>
        /// <param name="vec">Rotate Axis</param>
        /// <param name="angle">Angle</param>
        /// <param name="wpt">For World Rotate</param>
        /// <returns></returns>
        public Geo3DTriangle RotateBy(Geo3DPoint vec, double angle, ref Geo3DPoint wpt)
        {
            // Each vertex is rotated on a new point, and the results are written back only after
            // all three are done.
            Geo3DPoint[] worldVertex = new Geo3DPoint[3];
            for (int i = 0; i < 3; i++)
            {
                worldVertex[i] = new Geo3DPoint(m_Vertex[i]);

                worldVertex[i].RotateBy(vec, angle, ref wpt);
            }
            CopyFrom(worldVertex[0], worldVertex[1], worldVertex[2]);
            return this;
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
        public double Distance(Geo3DPoint pt)
        {
            // The plane distance is used when the projection falls inside the triangle; otherwise
            // the nearest edge gives the distance.
            Geo3DPoint proj = GetPlane().ClosestPt(pt);
            if (IsOn(proj))
            {
                return proj.Sub(pt).Length();
            }
            // When the projection falls outside the triangle, the nearest point is on an edge, so
            // the smallest of the three clamped edge distances is returned.
            return Math.Min(SegDistance(m_Vertex[0], m_Vertex[1], pt),
                Math.Min(SegDistance(m_Vertex[1], m_Vertex[2], pt), SegDistance(m_Vertex[2], m_Vertex[0], pt)));
        }

        private static double SegDistance(Geo3DPoint a, Geo3DPoint b, Geo3DPoint pt)
        {
            // d is the edge vector and v is the offset of pt from a; t is the projection parameter
            // of pt on the edge, clamped to [0, 1].
            Geo3DPoint d = new Geo3DPoint(b).Sub(a);
            Geo3DPoint v = new Geo3DPoint(pt).Sub(a);
            double dd = d.DotProduct(d);
            double vd = v.DotProduct(d);
            // A zero-length edge (dd = 0) takes t = 0, so the distance is measured to a.
            double t = dd > 0 ? Math.Max(0, Math.Min(1, vd / dd)) : 0;
            // |v - t·d|² is expanded as v·v - 2t(v·d) + t²(d·d), and Max(0, ...) keeps rounding
            // from producing a small negative under the root. Example: a (0,0,0), b (2,0,0) and pt
            // (1,1,0) give dd 4, vd 2 and t 0.5, so the value is 2 - 2 + 1 = 1 and the distance is
            // 1.
            return Math.Sqrt(Math.Max(0, v.DotProduct(v) - 2 * t * vd + t * t * dd));
        }

        /// <summary>
        /// Calculate Barycentric Coordinates
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public bool IsOn(Geo3DPoint pt)
        {
            Geo3DPoint A = new Geo3DPoint(m_Vertex[0]);
            Geo3DPoint B = new Geo3DPoint(m_Vertex[1]);
            Geo3DPoint C = new Geo3DPoint(m_Vertex[2]);
            Geo3DPoint P = new Geo3DPoint(pt);
            Geo3DPoint v0 = P.Sub(A);
            Geo3DPoint v1 = B.Sub(A);
            Geo3DPoint v2 = C.Sub(A);
            // With v1 = B - A and v2 = C - A, d00 is v1·v2, d01 is |v1|² and d11 is |v2|². denom
            // is the reciprocal of |v1|²|v2|² - (v1·v2)².
            double d00 = v1.DotProduct(v2);
            double d01 = v1.DotProduct(v1);
            double d11 = v2.DotProduct(v2);
            double d20 = v0.DotProduct(v1);
            double d21 = v0.DotProduct(v2);
            // For a degenerate triangle this determinant is 0 and denom is infinite. The weights
            // then come out infinite or NaN, so the comparisons below fail and false is returned.
            double denom = 1 / (d01 * d11 - Math.Pow(d00, 2));
            // v weights B and w weights C, with u = 1 - v - w for A. Example: A (0,0,0), B
            // (1,0,0), C (0,1,0) and P (0.25,0.25,0) give d00 0, d01 1, d11 1, d20 0.25 and d21
            // 0.25, so v = w = 0.25 and u = 0.5.
            double v = denom * (d11 * d20 - d00 * d21);
            double w = denom * (-d00 * d20 + d01 * d21);
            double u = 1 - v - w;
            // Barycentric weights are checked together with the point lying on the plane.
            return u >= 0 && u <= 1 && v >= 0 && v <= 1 && w >= 0 && w <= 1 && GetPlane().IsOn(pt);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="line"></param>
        /// <returns></returns>
        public bool IsOn(Geo3DLineSeg line)
        {
            // A triangle is convex, so both endpoints on it put the whole segment on it.
            return IsOn(line.Start()) && IsOn(line.End());
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="plane"></param>
        /// <returns></returns>
        public bool IsInside(Geo3DPlane plane)
        {
            // Three vertices on the plane put the whole triangle in it.
            if (plane.IsOn(m_Vertex[0]) && 
                plane.IsOn(m_Vertex[1]) && 
                plane.IsOn(m_Vertex[2]))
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
            // The sphere is convex, so all three vertices within it means the whole triangle is.
            // The sphere test counts only points strictly inside the radius.
            if (sphere.IsOn(m_Vertex[0]) &&
                sphere.IsOn(m_Vertex[1]) &&
                sphere.IsOn(m_Vertex[2]))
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
            // The box is convex, so the three vertices decide containment for the whole triangle.
            if (box.IsOn(m_Vertex[0]) &&
                box.IsOn(m_Vertex[1]) &&
                box.IsOn(m_Vertex[2]))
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
        public bool Intersect(Geo3DRay ray, ref Geo3DPoint pt)
        {
            // The ray-triangle test lives in Geo3DRay; this method only reverses the call.
            return ray.Intersect(this, ref pt); 
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="line"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public bool Intersect(Geo3DLine line, ref Geo3DPoint pt)
        {
            // A line extends both ways, so it is tested as two rays from its origin, one along
            // m_UnitDir and one along its reverse.
            Geo3DRay ray = new Geo3DRay(line.m_Origin, line.m_UnitDir);
            Geo3DRay raymins = new Geo3DRay(line.m_Origin, line.m_UnitDir.Mul(-1));
            // The forward ray is tried first, so when both directions hit, pt holds the forward
            // hit.
            if (Intersect(ray, ref pt))
            {
                return true;
            }
            if (Intersect(raymins, ref pt))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="line"></param>
        /// <param name="pt"></param>
        /// <returns></returns>
        public bool Intersect(Geo3DLineSeg line, ref Geo3DPoint pt)
        {
            // Delegates to Geo3DLineSeg, which limits the ray-triangle hit to the segment.
            return line.Intersect(this, ref pt);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="triangle"></param>
        /// <returns></returns>
        public bool Intersect(Geo3DTriangle triangle)
        {
            // Each edge of this triangle is tested as a segment against the other triangle, then
            // each edge of the other triangle against this one. Any hit returns true, and pt only
            // serves as scratch output.
            Geo3DPoint pt = new Geo3DPoint();
            Geo3DLineSeg[] lineSeg = new Geo3DLineSeg[3];

            lineSeg[0] = new Geo3DLineSeg(m_Vertex[0], m_Vertex[1]);
            lineSeg[1] = new Geo3DLineSeg(m_Vertex[1], m_Vertex[2]);
            lineSeg[2] = new Geo3DLineSeg(m_Vertex[2], m_Vertex[0]);

            for (int i = 0; i < 3; i++)
            {
                if (triangle.Intersect(lineSeg[i], ref pt))
                    return true;
            }

            // The same three segment objects are reused through Set, which gives each one a
            // start-to-end direction for the other triangle's edges.
            lineSeg[0].Set(triangle.m_Vertex[0], triangle.m_Vertex[1]);
            lineSeg[1].Set(triangle.m_Vertex[1], triangle.m_Vertex[2]);
            lineSeg[2].Set(triangle.m_Vertex[2], triangle.m_Vertex[0]);

            for (int i = 0; i < 3; i++)
            {
                if (Intersect(lineSeg[i], ref pt))
                    return true;
            }

            return false;
        }
    }
}
