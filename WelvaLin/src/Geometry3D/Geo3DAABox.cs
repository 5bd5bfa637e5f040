using System;

namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// 3D Axis-Aligned Bounding box.
    /// </summary>
    public class Geo3DAABox
    {
        /// <summary> Minimum value. </summary>
        public Geo3DPoint m_Min = new Geo3DPoint();
        /// <summary> Maximum value. </summary>
        public Geo3DPoint m_Max = new Geo3DPoint();

        /// <summary>
        /// Constructor.
        /// </summary>
        public Geo3DAABox()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="box"> Input source. </param>
        public Geo3DAABox(Geo3DAABox box)
        {
            CopyFrom(box);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="pt"> Input source. </param>
        public Geo3DAABox(Geo3DPoint pt)
        {
            CopyFrom(pt);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="min"> Input source. </param>
        /// <param name="max"> Input source. </param>
        public Geo3DAABox(Geo3DPoint min, Geo3DPoint max)
        {
            CopyFrom(min, max);
        }

        /// <summary>
        /// Copy from other input source.
        /// </summary>
        /// <param name="box"> Input source. </param>
        public void CopyFrom(Geo3DAABox box)
        {
            this.CopyFrom(box.m_Min, box.m_Max);
        }

        /// <summary>
        /// Copy from other input source.
        /// </summary>
        /// <param name="pt"> Input source. </param>
        public void CopyFrom(Geo3DPoint pt)
        {
            this.CopyFrom(pt, pt);
        }

        /// <summary>
        /// Copy from other input source.
        /// </summary>
        /// <param name="min"> Input source. </param>
        /// <param name="max"> Input source. </param>
        public void CopyFrom(Geo3DPoint min, Geo3DPoint max)
        {
            m_Min.CopyFrom(min);
            m_Max.CopyFrom(max);
        }

        /// <summary>
        /// Calculate volume.
        /// </summary>
        /// <returns> Volume. </returns>
        public double Volumn() { return (m_Max.x - m_Min.x) * (m_Max.y - m_Min.y) * (m_Max.z - m_Min.z); }

        /// <summary>
        /// Check if the AABB is empty.
        /// </summary>
        /// <returns> True if is empty, or false. </returns>
        public bool IsEmpty() { return m_Min.IsEqual(new Geo3DPoint()) && m_Max.IsEqual(new Geo3DPoint()); }

        /// <summary>
        /// Length of radius.
        /// </summary>
        /// <returns> Length. </returns>
        public Geo3DPoint Extent() { return m_Max.Sub(this.m_Min); }

        /// <summary>
        /// Center of Geo3dAABB.
        /// </summary>
        /// <returns> Center. </returns>
        public Geo3DPoint Center()
        {
            // Center is the midpoint on each axis; for example min (0,2,4) and max (10,6,4) gives
            // (5,4,4).
            return new Geo3DPoint((this.m_Min.x + this.m_Max.x) * 0.5, (this.m_Min.y + this.m_Max.y) * 0.5,
                                 (this.m_Min.z + this.m_Max.z) * 0.5);
        }

        /// <summary>
        /// Check if is equal.
        /// </summary>
        /// <param name="AABox"> Input box. </param>
        /// <returns> True if is equal, or false. </returns>
        public bool IsEqual(Geo3DAABox AABox) { return m_Min.IsEqual(AABox.m_Min) && m_Max.IsEqual(AABox.m_Max); }

        /// <summary>
        /// Check if is not equal.
        /// </summary>
        /// <param name="aaBox"> Input box. </param>
        /// <returns> True if is not equal, or false. </returns>
        public bool IsNotEqual(Geo3DAABox aaBox) { return !IsEqual(aaBox); }

        /// <summary>
        /// Reset this box.
        /// </summary>
        public void SetNULL()
        {
            // New point objects are assigned here instead of copying into the old ones, so a
            // caller still holding the previous m_Min or m_Max keeps the old values.
            m_Min = new Geo3DPoint();
            m_Max = new Geo3DPoint();
        }

        /// <summary>
        /// Calculate union case.
        /// </summary>
        /// <param name="AABox"> Parameter for calculating. </param>
        public void Union(Geo3DAABox AABox)
        {
            // Union only grows this box. If this box is still in its reset state, the result also
            // keeps that reset point, because the corners start there.
            if (AABox.m_Min.x < m_Min.x)
                m_Min.x = AABox.m_Min.x;
            if (AABox.m_Min.y < m_Min.y)
                m_Min.y = AABox.m_Min.y;
            if (AABox.m_Min.z < m_Min.z)
                m_Min.z = AABox.m_Min.z;

            if (AABox.m_Max.x > m_Max.x)
                m_Max.x = AABox.m_Max.x;
            if (AABox.m_Max.y > m_Max.y)
                m_Max.y = AABox.m_Max.y;
            if (AABox.m_Max.z > m_Max.z)
                m_Max.z = AABox.m_Max.z;
        }

        /// <summary>
        /// Add case to be calculated.
        /// </summary>
        /// <param name="pt"> Case. </param>
        public void Append(Geo3DPoint pt)
        {
            // Append grows the box one axis at a time to take in the point. Starting from a reset
            // box, the first point does not replace the corners; the box stretches from the reset
            // point to it.
            if (pt.x < m_Min.x)
                m_Min.x = pt.x;
            if (pt.x > m_Max.x)
                m_Max.x = pt.x;
            if (pt.y < m_Min.y)
                m_Min.y = pt.y;
            if (pt.y > m_Max.y)
                m_Max.y = pt.y;
            if (pt.z < m_Min.z)
                m_Min.z = pt.z;
            if (pt.z > m_Max.z)
                m_Max.z = pt.z;
        }

        /// <summary>
        /// Get far and near point.
        /// </summary>
        /// <param name="plane"> Aata. </param>
        /// <param name="nPt"> Result of near point. </param>
        /// <param name="pPt"> Result of far point. </param>
        public void PlaneNP(Geo3DPlane plane, ref Geo3DPoint nPt, ref Geo3DPoint pPt)
        {
            double a = 0, b = 0, c = 0, d = 0;
            plane.GetEquation(ref a, ref b, ref c, ref d);
            // The sign of each plane coefficient chooses which corner is farthest along the normal
            // (pPt) and which is nearest (nPt). A zero coefficient counts as positive.
            if (a >= 0)
            {
                pPt.x = m_Max.x;
                nPt.x = m_Min.x;
            }
            else
            {
                pPt.x = m_Min.x;
                nPt.x = m_Max.x;
            }
            if (b >= 0)
            {
                pPt.y = m_Max.y;
                nPt.y = m_Min.y;
            }
            else
            {
                pPt.y = m_Min.y;
                nPt.y = m_Max.y;
            }
            if (c >= 0)
            {
                pPt.z = m_Max.z;
                nPt.z = m_Min.z;
            }
            else
            {
                pPt.z = m_Min.z;
                nPt.z = m_Max.z;
            }
        }

        /// <summary>
        /// Check if the input point is on the box.
        /// </summary>
        /// <param name="pt"> Input point. </param>
        /// <returns> True if is on, or false. </returns>
        public bool IsOn(Geo3DPoint pt)
        {
            // The test is widened by Global.kStdEpsilon on every side, so points lying just off a
            // face still count as on the box.
            if (pt.x < m_Min.x - Global.kStdEpsilon)
                return false;
            if (pt.x > m_Max.x + Global.kStdEpsilon)
                return false;
            if (pt.y < m_Min.y - Global.kStdEpsilon)
                return false;
            if (pt.y > m_Max.y + Global.kStdEpsilon)
                return false;
            if (pt.z < m_Min.z - Global.kStdEpsilon)
                return false;
            if (pt.z > m_Max.z + Global.kStdEpsilon)
                return false;
            return true;
        }

        /// <summary>
        /// Check if the input line segment is on the box.
        /// </summary>
        /// <param name="line"> Input line segment. </param>
        /// <returns> True if is on, or false. </returns>
        public bool IsOn(Geo3DLineSeg line)
        {
            return line.IsInside(this);
        }

        /// <summary>
        /// Get the corner point by index.
        /// </summary>
        /// <param name="index"> Index from 0 to 7. </param>
        /// <returns> Point. </returns>
        public Geo3DPoint Corner(int index)
        {
            // Corners 0 to 3 lie on the min-z face and 4 to 7 on the max-z face, each set going
            // round in the same order. Any index outside 0 to 7 gives a default point instead of
            // throwing.
            switch (index)
            {
                case 0:
                    return new Geo3DPoint(m_Min.x, m_Min.y, m_Min.z);
                case 1:
                    return new Geo3DPoint(m_Max.x, m_Min.y, m_Min.z);
                case 2:
                    return new Geo3DPoint(m_Max.x, m_Max.y, m_Min.z);
                case 3:
                    return new Geo3DPoint(m_Min.x, m_Max.y, m_Min.z);
                case 4:
                    return new Geo3DPoint(m_Min.x, m_Min.y, m_Max.z);
                case 5:
                    return new Geo3DPoint(m_Max.x, m_Min.y, m_Max.z);
                case 6:
                    return new Geo3DPoint(m_Max.x, m_Max.y, m_Max.z);
                case 7:
                    return new Geo3DPoint(m_Min.x, m_Max.y, m_Max.z);
                default:
                    return new Geo3DPoint();
            }
        }

        /// <summary>
        /// Calculate distance between the box and input point.
        /// </summary>
        /// <param name="pt"> Input point. </param>
        /// <returns> Distance. </returns>
        public double Distance(Geo3DPoint pt)
        {
            // Only axes where the point lies outside the box add to the sum, so a point inside
            // gives 0. For example, min (0,0,0), max (1,1,1) and point (4,5,0.5) give sqrt(9+16) =
            // 5.
            double d = 0.0;
            if (pt.x < m_Min.x) d += Math.Pow(m_Min.x - pt.x, 2.0);
            if (pt.x > m_Max.x) d += Math.Pow(pt.x - m_Max.x, 2.0);
            if (pt.y < m_Min.y) d += Math.Pow(m_Min.y - pt.y, 2.0);
            if (pt.y > m_Max.y) d += Math.Pow(pt.y - m_Max.y, 2.0);
            if (pt.z < m_Min.z) d += Math.Pow(m_Min.z - pt.z, 2.0);
            if (pt.z > m_Max.z) d += Math.Pow(pt.z - m_Max.z, 2.0);

            return Math.Sqrt(d);
        }

        /// <summary>
        /// Get the nearest point to the normal for external use.
        /// </summary>
        /// <param name="normal"> Normal of input plane. </param>
        /// <returns> The point which is far from the input plane. </returns>
        public Geo3DPoint GetVertexP(Geo3DPoint normal)
        {
            // The start is the min corner, and each axis moves to max where the normal component
            // is zero or more. This gives the corner farthest along the normal, the one the
            // frustum tests to decide outside.
            Geo3DPoint p = new Geo3DPoint(m_Min);
            if (normal.x >= 0.0)
                p.x = m_Max.x;
            if (normal.y >= 0.0)
                p.y = m_Max.y;
            if (normal.z >= 0.0)
                p.z = m_Max.z;
            return p;
        }

        /// <summary>
        /// Get the farthest point to the normal for internal use.
        /// </summary>
        /// <param name="normal"> Normal of input plane. </param>
        /// <returns> The point which is near to the input plane. </returns>
        public Geo3DPoint GetVertexN(Geo3DPoint normal)
        {
            // This mirrors GetVertexP: the start is the max corner and the result is the corner
            // least far along the normal. A negative value here means the box crosses the plane.
            Geo3DPoint n = new Geo3DPoint(m_Max);
            if (normal.x >= 0.0)
                n.x = m_Min.x;
            if (normal.y >= 0.0)
                n.y = m_Min.y;
            if (normal.z >= 0.0)
                n.z = m_Min.z;
            return n;
        }

        /// <summary>
        /// Intersect with box.
        /// </summary>
        /// <param name="box"> Input box. </param>
        /// <param name="result"> Reference point. </param>
        /// <returns> "Empty", "Inverse", "Intersect", "CoPoint", "CoEdge", "CoFace", "Case", "Box" or "Same". </returns>
        private IntersectStatus Intersect(Geo3DAABox box, ref Geo3DAABox result)
        {
            Geo3DPoint max = new Geo3DPoint(m_Max.x < box.m_Max.x ? m_Max.x : box.m_Max.x,
                                       m_Max.y < box.m_Max.y ? m_Max.y : box.m_Max.y,
                                       m_Max.z < box.m_Max.z ? m_Max.z : box.m_Max.z);
            Geo3DPoint min = new Geo3DPoint(m_Min.x > box.m_Min.x ? m_Min.x : box.m_Min.x,
                                       m_Min.y > box.m_Min.y ? m_Min.y : box.m_Min.y,
                                       m_Min.z > box.m_Min.z ? m_Min.z : box.m_Min.z);
            // Clamping min to max keeps the result box from inverting when the two boxes do not
            // overlap, so a volume of zero signals that there is no overlap or only a touching
            // one.
            Geo3DPoint minpt = new Geo3DPoint(min.x < max.x ? min.x : max.x,
                                         min.y < max.y ? min.y : max.y,
                                         min.z < max.z ? min.z : max.z);
            result.CopyFrom(minpt, max);
            // This compares volume with exact floating-point equality, so very thin overlaps count
            // as intersections.
            if (result.Volumn() == 0.0)
                return m_Max.x == box.m_Max.x ? IntersectStatus.G3D_COPOINT : IntersectStatus.G3D_EMPTY;
            else
                return IntersectStatus.G3D_INTERSECT;
        }
    }
}
