using System;

namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// 3D Plane, kept as n·p + d = 0 with a unit normal n.
    /// </summary>
    public class Geo3DPlane
    {
        /// <summary> Unit normal; the side it points to is the positive (inside) side. </summary>
        public Geo3DPoint m_Normal = new Geo3DPoint();
        /// <summary> Constant term of the plane equation. </summary>
        private double m_D;

        /// <summary>
        /// Constructor.
        /// </summary>
        public Geo3DPlane()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="plane"> Input source. </param>
        public Geo3DPlane(Geo3DPlane plane)
        {
            CopyFrom(plane);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="p1"> First point. </param>
        /// <param name="p2"> Second point. </param>
        /// <param name="p3"> Third point. </param>
        public Geo3DPlane(Geo3DPoint p1, Geo3DPoint p2, Geo3DPoint p3)
        {
            CopyFrom(p1, p2, p3);
        }

        /// <summary>
        /// Constructor from n·p + d = 0; normal and d are scaled together so the normal is unit.
        /// </summary>
        /// <param name="normal"> Normal of the plane. </param>
        /// <param name="d"> Constant term. </param>
        public Geo3DPlane(Geo3DPoint normal, double d)
        {
            double len = normal.Length();
            if (len == 0.0)
                len = 1.0;
            m_Normal.CopyFrom(normal.Mul(1.0 / len));
            m_D = d / len;
        }

        /// <summary>
        /// Copy from other input source.
        /// </summary>
        /// <param name="plane"> Input source. </param>
        public void CopyFrom(Geo3DPlane plane)
        {
            m_Normal.CopyFrom(plane.m_Normal);
            m_D = plane.m_D;
        }

        /// <summary>
        /// Copy from three points. The normal is (p2 - p1) × (p3 - p1), normalized, so the
        /// points go counter-clockwise seen from the positive side.
        /// </summary>
        /// <param name="p1"> First point. </param>
        /// <param name="p2"> Second point. </param>
        /// <param name="p3"> Third point. </param>
        public void CopyFrom(Geo3DPoint p1, Geo3DPoint p2, Geo3DPoint p3)
        {
            m_Normal.CopyFrom(p2.Sub(p1).CrossProduct(p3.Sub(p1)).Normal());
            m_D = -m_Normal.DotProduct(p1);
        }

        /// <summary>
        /// Set from three points, same as CopyFrom.
        /// </summary>
        /// <param name="p1"> First point. </param>
        /// <param name="p2"> Second point. </param>
        /// <param name="p3"> Third point. </param>
        public void Set(Geo3DPoint p1, Geo3DPoint p2, Geo3DPoint p3)
        {
            CopyFrom(p1, p2, p3);
        }

        /// <summary>
        /// Calculate n·p + d, the signed distance of the point. Negative is outside.
        /// </summary>
        /// <param name="pt"> Input point. </param>
        /// <returns> Signed distance. </returns>
        public double CaleEquation(Geo3DPoint pt) { return m_Normal.DotProduct(pt) + m_D; }

        /// <summary>
        /// Get the coefficients of a·x + b·y + c·z + d = 0.
        /// </summary>
        /// <param name="a"> Result of a. </param>
        /// <param name="b"> Result of b. </param>
        /// <param name="c"> Result of c. </param>
        /// <param name="d"> Result of d. </param>
        public void GetEquation(ref double a, ref double b, ref double c, ref double d)
        {
            a = m_Normal.x;
            b = m_Normal.y;
            c = m_Normal.z;
            d = m_D;
        }

        /// <summary>
        /// Get the closest point on the plane, the projection of the input point.
        /// </summary>
        /// <param name="pt"> Input point. </param>
        /// <returns> New point on the plane. </returns>
        public Geo3DPoint ClosestPt(Geo3DPoint pt)
        {
            double nn = m_Normal.LengthSqrd();
            if (nn == 0.0)
                return new Geo3DPoint(pt);
            return pt.Sub(m_Normal.Mul(CaleEquation(pt) / nn));
        }

        /// <summary>
        /// Check if is equal, within Global.FuzzyTolerance.
        /// </summary>
        /// <param name="plane"> Input plane. </param>
        /// <returns> True if is equal, or false. </returns>
        public bool IsEqual(Geo3DPlane plane)
        {
            return m_Normal.IsEqual(plane.m_Normal) && Math.Abs(m_D - plane.m_D) <= Global.FuzzyTolerance;
        }

        /// <summary>
        /// Check if the point is on the plane, within Global.kStdEpsilon.
        /// </summary>
        /// <param name="pt"> Input point. </param>
        /// <returns> True if is on, or false. </returns>
        public bool IsOn(Geo3DPoint pt) { return Math.Abs(CaleEquation(pt)) <= Global.kStdEpsilon; }
    }
}
