using System;

namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// 3D infinite Line through an origin along a unit direction.
    /// </summary>
    public class Geo3DLine
    {
        /// <summary> A point on the line. </summary>
        public Geo3DPoint m_Origin = new Geo3DPoint();
        /// <summary> Unit direction of the line. </summary>
        public Geo3DPoint m_UnitDir = new Geo3DPoint();

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="origin"> A point on the line; copied. </param>
        /// <param name="dir"> Direction; copied and normalized. </param>
        public Geo3DLine(Geo3DPoint origin, Geo3DPoint dir)
        {
            m_Origin.CopyFrom(origin);
            m_UnitDir.CopyFrom(dir.Normal());
        }

        /// <summary>
        /// Check if the point is on the line, within Global.kStdEpsilon.
        /// </summary>
        /// <param name="pt"> Input point. </param>
        /// <returns> True if is on, or false. </returns>
        public bool IsOn(Geo3DPoint pt)
        {
            Geo3DPoint v = pt.Sub(m_Origin);
            Geo3DPoint projectPt = m_Origin.Plus(m_UnitDir.Mul(m_UnitDir.DotProduct(v)));
            return projectPt.Distance(pt) <= Global.kStdEpsilon;
        }

        /// <summary>
        /// Check if the line segment is on the line.
        /// </summary>
        /// <param name="line"> Input line segment. </param>
        /// <returns> True if is on, or false. </returns>
        public bool IsOn(Geo3DLineSeg line)
        {
            return IsOn(line.Start()) && IsOn(line.End());
        }

        /// <summary>
        /// Intersect with a line. Parallel (also coincident) lines and lines that pass farther
        /// apart than Global.kStdEpsilon give false.
        /// </summary>
        /// <param name="line"> Input line. </param>
        /// <param name="pt"> Result point, set to a new point; infinity when false. </param>
        /// <returns> True if intersect, or false. </returns>
        public bool Intersect(Geo3DLine line, ref Geo3DPoint pt)
        {
            Geo3DPoint u = m_UnitDir, v = line.m_UnitDir;
            if (u.CrossProduct(v).Length() > Global.kStdEpsilon)
            {
                // Closest points o1 + s·u and o2 + t·v of the two lines, with u·u = v·v = 1.
                Geo3DPoint w = m_Origin.Sub(line.m_Origin);
                double b = u.DotProduct(v), d = u.DotProduct(w), e = v.DotProduct(w);
                double denom = 1.0 - b * b;
                Geo3DPoint p1 = m_Origin.Plus(u.Mul((b * e - d) / denom));
                Geo3DPoint p2 = line.m_Origin.Plus(v.Mul((e - b * d) / denom));
                if (p1.Distance(p2) <= Global.kStdEpsilon)
                {
                    pt = p1.Plus(p2).Mul(0.5);
                    return true;
                }
            }
            pt = new Geo3DPoint();
            pt.SetInfinity();
            return false;
        }

        /// <summary>
        /// Intersect with a plane. A line parallel to the plane (also one lying in it) gives false.
        /// </summary>
        /// <param name="plane"> Input plane. </param>
        /// <param name="pt"> Result point, set to a new point; infinity when false. </param>
        /// <returns> True if intersect, or false. </returns>
        public bool Intersect(Geo3DPlane plane, ref Geo3DPoint pt)
        {
            double denom = plane.m_Normal.DotProduct(m_UnitDir);
            if (Math.Abs(denom) > Global.kStdEpsilon)
            {
                pt = m_Origin.Plus(m_UnitDir.Mul(-plane.CaleEquation(m_Origin) / denom));
                return true;
            }
            pt = new Geo3DPoint();
            pt.SetInfinity();
            return false;
        }
    }
}
