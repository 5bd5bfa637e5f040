/*
 * Stores an ordered list of points in which each consecutive pair forms one segment, so n points
 * give n - 1 segments and there is no closing segment from last to first. Construction and
 * CopyFrom store new point objects built from the given ones, while SetAt writes into an existing
 * stored point. Distance and IsOn build a Geo3DLineSeg for each consecutive pair on every call and
 * defer to its tests. GetBoundBox scans the vertices for the smallest and largest value on each
 * axis.
 */
using System.Collections.Generic;

namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// A 3D PolyLine
    /// </summary>
    public class Geo3DPolyline
    {
        /// <summary>
        /// Points in the PolyLine
        /// </summary>
        public List<Geo3DPoint> m_Points = new List<Geo3DPoint>();

        /// <summary>
        /// 
        /// </summary>
        public Geo3DPolyline()
        {
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="polyLine"></param>
        public Geo3DPolyline(Geo3DPolyline polyLine)
        {
            // This goes through the list overload, so this polyline stores new point objects
            // instead of the other polyline's.
            CopyFrom(polyLine);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="points"></param>
        public Geo3DPolyline(List<Geo3DPoint> points)
        {
            CopyFrom(points);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="polyLine"></param>
        public void CopyFrom(Geo3DPolyline polyLine)
        {
            CopyFrom(polyLine.m_Points);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="points"></param>
        public void CopyFrom(List<Geo3DPoint> points)
        {
            // Clearing first makes this a replace rather than an append, and each stored point is
            // a new object built from the given one.
            m_Points.Clear();
            foreach (var pt in points)
            {
                m_Points.Add(new Geo3DPoint(pt));
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="index"></param>
        /// <returns></returns>
        public Geo3DPoint GetAt(int index)
        {
            return m_Points[index];
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="index"></param>
        /// <param name="pt"></param>
        public void SetAt(int index, Geo3DPoint pt)
        {
            // The index must already exist; the stored point is overwritten through CopyFrom
            // rather than the list slot being replaced.
            m_Points[index].CopyFrom(pt);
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
            // The value -1 marks that no segment has been measured yet. With fewer than two points
            // the loop never runs and -1 is returned.
            double closestSqrdDistance = -1;
            {
                Geo3DLineSeg lineSeg;
                double tp;
                for (int i = 0; i < m_Points.Count - 1; i++)
                {
                    {
                        lineSeg = new Geo3DLineSeg(m_Points[i], m_Points[i + 1]);
                        tp = lineSeg.Distance(pt);
                        // The minimum over all segments is kept, and an exact 0 ends the scan
                        // early because nothing can be closer. Example: for points (0,0,0),
                        // (2,0,0), (2,2,0) and pt (3,1,0), the first segment gives about 1.414 to
                        // (2,0,0) and the second gives 1, so 1 is returned.
                        if (tp != -1)
                        {
                            if (tp == 0)
                            {
                                return 0;
                            }
                            if (closestSqrdDistance == -1 ||
                                tp < closestSqrdDistance)
                            {
                                closestSqrdDistance = tp;
                            }
                        }
                    }
                }
                return closestSqrdDistance;
            }
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public bool IsOn(Geo3DPoint pt)
        {
            // Vertices are matched first with IsEqual, which also covers a single-point polyline
            // where no segment exists.
            int nPoints = m_Points.Count;
            {
                for (int i = 0; i < nPoints; i++)
                {
                    if (m_Points[i].IsEqual(pt))
                    {
                        return true;
                    }
                }
            }
            // Each consecutive pair is then tested as a segment, using that segment's 1e-6
            // tolerance.
            if (nPoints >= 2)
            {
                for (int j = 0; j < nPoints - 1; j++)
                {
                    {
                        if (new Geo3DLineSeg(
                                m_Points[j],
                                m_Points[j + 1]).IsOn(pt))
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <returns></returns>
        public Geo3DAABox GetBoundBox()
        {
            // With an empty list, the default box is returned unchanged.
            Geo3DAABox box = new Geo3DAABox();
            for (int i = 0; i < m_Points.Count; i++)
            {
                // The first point seeds both corners so that later comparisons start from a real
                // vertex instead of the box's default coordinates. Example: points (1,5,0) and
                // (3,2,4) give min (1,2,0) and max (3,5,4).
                if (i == 0)
                {
                    box.m_Min.x = box.m_Max.x = m_Points[i].x;
                    box.m_Min.y = box.m_Max.y = m_Points[i].y;
                    box.m_Min.z = box.m_Max.z = m_Points[i].z;
                }
                else
                {
                    if (m_Points[i].x < box.m_Min.x)
                    {
                        box.m_Min.x = m_Points[i].x;
                    }
                    if (m_Points[i].x > box.m_Max.x)
                    {
                        box.m_Max.x = m_Points[i].x;
                    }
                    if (m_Points[i].y < box.m_Min.y)
                    {
                        box.m_Min.y = m_Points[i].y;
                    }
                    if (m_Points[i].y > box.m_Max.y)
                    {
                        box.m_Max.y = m_Points[i].y;
                    }
                    if (m_Points[i].z < box.m_Min.z)
                    {
                        box.m_Min.z = m_Points[i].z;
                    }
                    if (m_Points[i].z > box.m_Max.z)
                    {
                        box.m_Max.z = m_Points[i].z;
                    }
                }
            }
            return box;
        }
    }
}
