namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// 3D Sphere
    /// </summary>
    public class Geo3DSphere
    {
        /// <summary>
        /// 
        /// </summary>
        public Geo3DPoint m_Center = new Geo3DPoint();

        /// <summary>
        /// 
        /// </summary>
        public double m_Radius;

        /// <summary>
        /// 
        /// </summary>
        public Geo3DSphere()
        {
            // A zero radius makes IsOn always false, because it uses a strict less-than.
            m_Radius = 0;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sphere"></param>
        public Geo3DSphere(Geo3DSphere sphere)
        {
            CopyFrom(sphere);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="center"></param>
        /// <param name="radius"></param>
        public Geo3DSphere(Geo3DPoint center, double radius)
        {
            CopyFrom(center, radius);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="center"></param>
        /// <param name="radius"></param>
        public void CopyFrom(Geo3DPoint center, double radius)
        {
            m_Center.CopyFrom(center);
            m_Radius = radius;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sphere"></param>
        public void CopyFrom(Geo3DSphere sphere)
        {
            m_Center.CopyFrom(sphere.m_Center);
            m_Radius = sphere.m_Radius;
        }

        /// <summary>
        /// 透過圓心做 Sphere 旋轉
        /// </summary>
        /// <param name="vec"></param>
        /// <param name="angle"></param>
        /// <param name="wpt"></param>
        /// <returns></returns>
        public Geo3DSphere RotateBy(Geo3DPoint vec, double angle, ref Geo3DPoint wpt)
        {
            // Only the center moves; the radius is unchanged by rotation.
            Geo3DPoint center = new Geo3DPoint(m_Center);
            center.RotateBy(vec, angle, ref wpt);
            CopyFrom(center, m_Radius);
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
            double result = pt.Distance(m_Center);
            // Points inside return 0; points outside return the distance to the surface, e.g.
            // center 0, radius 2, point at 5 gives 3.
            if (result < m_Radius)
            {
                return 0;
            }
            return result - m_Radius;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="pt"></param>
        /// <returns></returns>
        public bool IsOn(Geo3DPoint pt)
        {
            // The bound is strict, so points exactly on the surface don't count.
            if (pt.Distance(m_Center) < m_Radius)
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
        public bool IsOn(Geo3DLineSeg line)
        {
            return line.IsInside(this);
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sphere"></param>
        /// <returns></returns>
        public bool IsOn(Geo3DSphere sphere)
        {
            // Checks that the whole given sphere fits inside this one.
            if (IsOn(sphere.m_Center) && sphere.m_Center.Distance(m_Center) + sphere.m_Radius <= m_Radius)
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
        public bool IsOn(Geo3DAABox box)
        {
            // The corner farthest from the center is tested, so all eight corners are covered.
            Geo3DPoint far = new Geo3DPoint(
                System.Math.Abs(box.m_Min.x - m_Center.x) > System.Math.Abs(box.m_Max.x - m_Center.x) ? box.m_Min.x : box.m_Max.x,
                System.Math.Abs(box.m_Min.y - m_Center.y) > System.Math.Abs(box.m_Max.y - m_Center.y) ? box.m_Min.y : box.m_Max.y,
                System.Math.Abs(box.m_Min.z - m_Center.z) > System.Math.Abs(box.m_Max.z - m_Center.z) ? box.m_Min.z : box.m_Max.z);
            if (IsOn(far))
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
            return sphere.IsOn(this); 
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="box"></param>
        /// <returns></returns>
        public bool IsInside(Geo3DAABox box)
        {
            // The center must be in the box, and the sphere must stay within every face of the
            // box.
            if (!m_Center.IsInside(box)) return false;

            if (m_Center.x - m_Radius >= box.m_Min.x && m_Center.x + m_Radius <= box.m_Max.x &&
                m_Center.y - m_Radius >= box.m_Min.y && m_Center.y + m_Radius <= box.m_Max.y &&
                m_Center.z - m_Radius >= box.m_Min.z && m_Center.z + m_Radius <= box.m_Max.z)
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
        public bool GetBoundBox(Geo3DAABox box)
        {
            // A zero radius leaves box untouched and returns false.
            if (m_Radius == 0) return false;

            // The box spans center ± radius on each axis; center (1,1,1) with radius 2 gives
            // (-1,-1,-1) to (3,3,3).
            box.CopyFrom(
                new Geo3DPoint(m_Center.x - m_Radius, m_Center.y - m_Radius, m_Center.z - m_Radius),
                new Geo3DPoint(m_Center.x + m_Radius, m_Center.y + m_Radius, m_Center.z + m_Radius)
                );

            return true;
        }
    }
}
