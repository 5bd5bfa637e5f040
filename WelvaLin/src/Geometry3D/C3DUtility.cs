using WelvaLin.Geometry;
using System;


namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// 3D Utility.
    /// </summary>
    public class C3DUtility
    {
        /// <summary>
        /// Decide whether the input vector can be rotated.
        /// </summary>
        /// <param name="axis"> Input vector about rotation. </param>
        /// <param name="v"> Input vector. </param>
        /// <returns> True if can rotate. </returns>
        public static bool CanRotate(Geo3DPoint axis, Geo3DPoint v)
        {
            Geo3DPoint axis1 = new Geo3DPoint(axis);
            Geo3DPoint v1 = new Geo3DPoint(v);

            axis1.Normalize();
            v1.Normalize();
            // This rejects an axis that is parallel or antiparallel to v, to within a distance of
            // 0.002 between the unit vectors, since rotating about such an axis leaves v unchanged
            // or has no stable result.
            return axis1.Distance(v1) > 0.002 && axis1.Distance(v1.Mul(-1)) > 0.002;
        }

        /// <summary>
        /// Calculate the angle in degree of two input vector.
        /// </summary>
        /// <param name="v1"> Input vector A . </param>
        /// <param name="v2"> Input vector B. </param>
        /// <returns> The angle in degree of two input vector. </returns>
        public static double GetIncludedAngle(Geo3DPoint v1, Geo3DPoint v2)
        {
            // These shortcuts compare the raw vectors, not unit vectors, so they only catch equal
            // or opposite vectors of the same length.
            if (v1.Distance(v2) < 0.001)
            {
                return 0;
            }
            else if (v1.Distance(v2.Mul(-1d)) < 0.001)
            {
                return 180;
            }
            // Rounding can push the cosine slightly past plus or minus one, so it is held to that
            // range before Math.Acos.
            return (double)Utility.RAD_to_DEG(Math.Acos(Math.Max(-1.0, Math.Min(1.0, v1.DotProduct(v2) / (v1.Length() * v2.Length())))));
        }

        /// <summary>
        /// Get rotation angle and axis between input vector A and the other one. 
        /// </summary>
        /// <param name="v1"> Input vector A. </param>
        /// <param name="v2"> Input vector B. </param>
        /// <returns> The result of rotation angle and axis. </returns>
        public static object[] GetRotateArgAndAxis(Geo3DPoint v1, Geo3DPoint v2, Geo3DPoint pRefAxis)
        {
            object[] oRet = null;
            // The checks compare directions, so they take the vectors at unit length.
            Geo3DPoint n1 = new Geo3DPoint(v1), n2 = new Geo3DPoint(v2);
            n1.Normalize();
            n2.Normalize();
            // Check not same
            if (Math.Abs(n1.Distance(n2)) > 0.000001 && Math.Abs(n1.Distance(n2.Mul(-1))) > 0.000001)
            {
                double arg = Utility.DEG_to_RAD(GetIncludedAngle(v1, v2));
                // counter-clockwise is plus
                Geo3DPoint axis = v1.CrossProduct(v2);
                axis.Normalize();

                // The cross product sign alone does not settle the direction, so the vector is
                // rotated both ways and the axis whose result lands nearer v2 is kept.
                Geo3DPoint v11 = new Geo3DPoint(v1), v12 = new Geo3DPoint(v1);
                v11.RotateBy(axis, arg);
                v12.RotateBy(axis.Mul(-1), arg);

                double dd1 = v11.Distance(v2), dd2 = v12.Distance(v2);
                if (dd1 > dd2)
                {
                    axis.x = -axis.x;
                    axis.y = -axis.y;
                    axis.z = -axis.z;
                }
                oRet = new object[2] { arg, axis };
            }
            else if (Math.Abs(Math.Abs(n1.Distance(n2)) - 2) < 0.000001)
            {
                double arg = Utility.DEG_to_RAD(180);
                Geo3DPoint axis = null;

                if (pRefAxis != null)
                    axis = new Geo3DPoint(pRefAxis);
                else
                    axis = new Geo3DPoint(0, 0, 1);

                oRet = new object[2] { arg, axis };
            }
            return oRet;
        }

        /// <summary>
        /// Get rotation angle of 3 vector between input 4 vectors.
        /// </summary>
        /// <param name="v1"> Input vector A. </param>
        /// <param name="up1"> Input up vector A. </param>
        /// <param name="v2"> Input vector B. </param>
        /// <param name="up2"> Input up vector B. </param>
        /// <returns> The result of rotation angle of 3 vector. </returns>
        public static object[] Get3VRotateParm(Geo3DPoint v1, Geo3DPoint up1, Geo3DPoint v2, Geo3DPoint up2)
        {
            Geo3DPoint heading_axis = null, pitch_axis = null, roll_axis = null;

            double heading = 0.0, pitch = 0.0, roll = 0.0;

            // Heading is measured in the xy plane. Vectors that are nearly vertical, with a
            // horizontal length of 0.001 or less, get a heading of zero.
            Geo3DPoint v1_heading = new Geo3DPoint(v1.x, v1.y, 0);
            Geo3DPoint v2_heading = new Geo3DPoint(v2.x, v2.y, 0);

            object[] oArg;
            if ((v1_heading.Length() > 0.001) && (v2_heading.Length() > 0.001))
            {
                v1_heading.Normalize();
                v2_heading.Normalize();
                oArg = GetRotateArgAndAxis(v1_heading, v2_heading, null);

                if (oArg != null)
                {
                    heading = (double)oArg[0];
                    heading_axis = (Geo3DPoint)oArg[1];
                }
                else
                {
                    heading = 0.0;
                }
            }
            else
            {
                heading = 0.0;
            }

            Geo3DPoint v11 = new Geo3DPoint(v1);
            if (heading != 0.0)
            {
                if (CanRotate(heading_axis, v11))
                    v11.RotateBy(heading_axis, heading);
            }

            // The pitch is measured after the heading has been applied, so the order heading,
            // pitch, roll matters.
            oArg = GetRotateArgAndAxis(v11, v2, null);
            if (oArg != null)
            {
                pitch = (double)oArg[0];
                pitch_axis = (Geo3DPoint)oArg[1];
            }
            else
            {
                pitch = 0.0;
            }

            Geo3DPoint up11 = new Geo3DPoint(up1);
            if (heading != 0.0)
            {
                if (CanRotate(heading_axis, up11))
                    up11.RotateBy(heading_axis, heading);
            }

            Geo3DPoint up111 = new Geo3DPoint(up11);
            if (pitch != 0.0)
            {
                if (CanRotate(pitch_axis, up111))
                    up111.RotateBy(pitch_axis, pitch);
            }

            oArg = GetRotateArgAndAxis(up111, up2, null);
            if (oArg != null)
            {
                roll = (double)oArg[0];
                roll_axis = (Geo3DPoint)oArg[1];
            }
            else
            {
                roll = 0.0;
            }

            // The array order is heading, axis, pitch, axis, roll, axis. An axis is null when its
            // angle was not computed.
            object[] oRet = new object[6] { heading, heading_axis, pitch, pitch_axis, roll, roll_axis };
            return oRet;
        }
        /// <summary>
        /// Get four vector and reference axis between input V and Up.
        /// </summary>
        /// <param name="v"> Input world-coordinate position. </param>
        /// <param name="up"> Input Up vector of the camera. </param>
        /// <param name="rot"> Input reference axis. </param>
        public static void Get_Rot_From_V_Up(Geo3DPoint v, Geo3DPoint up, ref Geo3DPoint rot)
        {
            Geo3DPoint m_Vn = new Geo3DPoint(v);
            Geo3DPoint m_Un = new Geo3DPoint(up);
            m_Vn.Normalize();
            m_Un.Normalize();

            // z is V, y is Up and x is sideward.
            Geo3DPoint nz = new Geo3DPoint(m_Vn);
            // The argument order gives nx = up × v. Swapping the two would flip the sideways axis.
            Geo3DPoint nx = m_Un.CrossProduct(m_Vn); // nx = ny × nz
            Geo3DPoint ny = new Geo3DPoint(m_Un);

            // heading
            rot.z = 0.0;
            Geo3DPlane cp = new Geo3DPlane(ny, 0.0);
            Geo3DPoint ptArg_x_axis = cp.ClosestPt(new Geo3DPoint(1, 0, 0));
            if (ptArg_x_axis.Length() > 0.001)
            {
                ptArg_x_axis.Normalize();

                object[] oArg = GetRotateArgAndAxis(m_Vn, ptArg_x_axis, m_Un);
                if (oArg != null)
                {
                    rot.z = (double)oArg[0];
                    // A returned axis more than 0.9 away from ny points the other way, so the
                    // angle's sign is flipped to keep it about ny.
                    if (((Geo3DPoint)oArg[1]).Distance(ny) > 0.9)
                        rot.z = -rot.z;
                    // rotate
                    if (CanRotate(ny, m_Vn))
                        m_Vn.RotateBy(ny, rot.z);
                    if (CanRotate(ny, m_Un))
                        m_Un.RotateBy(ny, rot.z);
                    if (CanRotate(ny, nz))
                        nz.RotateBy(ny, rot.z);
                    if (CanRotate(ny, nx))
                        nx.RotateBy(ny, rot.z);
                }
            }
            rot.z = -rot.z;
            // pitch
            rot.y = 0.0;
            Geo3DPoint off = m_Un.CrossProduct(m_Vn);
            // The heading has turned V about Up onto x's projection across Up; the pitch turns it
            // onto x itself.
            object[] oArg1 = GetRotateArgAndAxis(m_Vn, new Geo3DPoint(1, 0, 0), off);
            if (oArg1 != null)
            {
                rot.y = (double)oArg1[0];
                if (((Geo3DPoint)oArg1[1]).Distance(nx) > 0.9)
                    rot.y = -rot.y;
                // rotate
                if (CanRotate(nx, m_Vn))
                    m_Vn.RotateBy(nx, rot.y);
                if (CanRotate(nx, m_Un))
                    m_Un.RotateBy(nx, rot.y);
                if (CanRotate(nx, nz))
                    nz.RotateBy(nx, rot.y);
                if (CanRotate(nx, ny))
                    ny.RotateBy(nx, rot.y);
            }
            rot.y = -rot.y;
            // roll
            rot.x = 0.0;
            Geo3DPoint def = m_Vn;
            // With V on x, the roll turns Up about it onto z.
            object[] oArg2 = GetRotateArgAndAxis(m_Un, new Geo3DPoint(0, 0, 1), def);
            if (oArg2 != null)
            {
                rot.x = (double)oArg2[0];
                if (((Geo3DPoint)oArg2[1]).Distance(m_Vn) > 0.9)
                    rot.x = -rot.x;
                // rotate
                if (CanRotate(nz, m_Vn))
                    m_Vn.RotateBy(nz, rot.x);
                if (CanRotate(nz, m_Un))
                    m_Un.RotateBy(nz, rot.x);
            }
            rot.x = -rot.x;
        }
    }
}
