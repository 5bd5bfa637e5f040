using WelvaLin.Geometry;
using System;

namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// 計算 N-VECTOR。
    /// </summary>
    public class CNVector
    {
        /// <summary>
        /// 角度轉單位角度。
        /// </summary>
        /// <param name="arg"> 角度。 </param>
        /// <returns> 單位角度。 </returns>
        protected static double DegToArg(double arg)
        {
            // Values outside plus or minus 360 are wrapped but keep their sign. For example, 725
            // becomes 5, and -725 becomes -5.
            if (arg > 360 || arg < -360)
            {
                long l = (long)(arg / 360);
                arg = arg - (l * 360);
            }

            arg = arg / 180 * Math.PI;

            return arg;
        }

        /// <summary>
        /// 單位角度轉角度。
        /// </summary>
        /// <param name="arg"> 單位角度。 </param>
        /// <returns> 角度。 </returns>
        protected static double ArgToDeg(double arg)
        {
            arg = arg / Math.PI * 180;

            if (arg > 360 || arg < -360)
            {
                long l = (long)(arg / 360);
                arg = arg - (l * 360);
            }

            return arg;
        }

        /// <summary>
        /// 世界坐標轉 N-VECTOR。
        /// </summary>
        /// <param name="pt"> 世界坐標。 </param>
        /// <returns> 相對應的 N-Vector。 </returns>
        public static Geo3DPoint ToNVector(Geo3DPoint pt)
        {
            Geo3DPoint argPt = new Geo3DPoint(pt);
            argPt.x = CNVector.DegToArg(argPt.x);
            argPt.y = CNVector.DegToArg(argPt.y);
            argPt.z = 0;
            // x is treated as longitude and y as latitude in degrees, with height dropped. The
            // result is a unit vector; for example, (0,0) maps to (1,0,0).
            Geo3DPoint ret = new Geo3DPoint() { x = Math.Cos(argPt.y) * Math.Cos(argPt.x), y = Math.Cos(argPt.y) * Math.Sin(argPt.x), z = Math.Sin(argPt.y) };
            return ret;
        }

        /// <summary>
        /// N-VECTOR 轉世界坐標。
        /// </summary>
        /// <param name="pt"> N-Vector。 </param>
        /// <returns> 相對應的世界坐標。 </returns>
        public static Geo3DPoint FromNVector(Geo3DPoint pt)
        {
            Geo3DPoint ret = new Geo3DPoint()
            {
                x = CNVector.ArgToDeg(Math.Atan2(pt.y, pt.x)),
                y = CNVector.ArgToDeg(Math.Atan2(pt.z, Math.Sqrt(Math.Pow(pt.x, 2) + Math.Pow(pt.y, 2)))),
                z = 0
            };
            return ret;
        }

        /// <summary>
        /// 計算兩點的大圓距離。
        /// </summary>
        /// <param name="from"> 起始點坐標。 </param>
        /// <param name="to"> 終點坐標。 </param>
        /// <param name="sphericalRadius"> 球体半徑(公尺)，地球预设为 6378137 公尺。 </param>
        /// <returns> 兩點之間的距離。 </returns>
        public static double CalcGreatCircleDistance(Geo3DPoint from, Geo3DPoint to, double sphericalRadius = 6378137)
        {
            double d;
            Geo3DPoint vFrom = ToNVector(from);
            Geo3DPoint vTo = ToNVector(to);
            // Atan2 of the cross product length and the dot product gives the central angle, and
            // stays accurate for nearly equal or nearly opposite points where acos loses
            // precision.
            d = Math.Atan2(vFrom.CrossProduct(vTo).Length(), vFrom.DotProduct(vTo)) * sphericalRadius;
            // A height difference is combined with the surface distance as if the two were
            // perpendicular, for example 3000 and 4000 give 5000.
            if (from.z != to.z)
            {
                var dz = Math.Abs(from.z - to.z);
                d = Math.Sqrt(d * d + dz * dz);
            }
            return d;
        }

        /// <summary>
        /// 計算兩點的最短距離。
        /// </summary>
        /// <param name="from"> 起始點坐標。 </param>
        /// <param name="to"> 終點坐標。 </param>
        /// <param name="sphericalRadius"> 球体半徑(公尺)，地球预设为 6378137 公尺。 </param>
        /// <returns> 兩點之間的距離。 </returns>
        public static double CalcEuclideanDistance(Geo3DPoint from, Geo3DPoint to, double sphericalRadius = 6378137)
        {
            double d;
            Geo3DPoint vFrom = ToNVector(from);
            Geo3DPoint vTo = ToNVector(to);
            // This is the chord length through the sphere, which is always shorter than the
            // great-circle distance for separated points.
            d = vFrom.Sub(vTo).Length() * sphericalRadius;

            if (from.z != to.z)
            {
                var dz = Math.Abs(from.z - to.z);
                d = Math.Sqrt(d * d + dz * dz);
            }

            return d;
        }

        /// <summary>
        /// 計算透過大圓移動目標至某距離的終點坐標。
        /// </summary>
        /// <param name="from"> 起始坐標。 </param>
        /// <param name="azimuthm"> 移動角度。 </param>
        /// <param name="distance"> 移動距離。 </param>
        /// <param name="EarthRadius"> 地球半徑。(地球半徑公尺) </param>
        /// <returns> 終點坐標。 </returns>
        public static Geo3DPoint MoveByGreatCircleDistance(Geo3DPoint from, double azimuthm, double distance, double EarthRadius = 6378137)
        {
            Geo3DPoint w = CNVector.ToNVector(from);
            double angle = CNVector.DegToArg(azimuthm);
            // T is east at the start point. It is undefined at the poles, where the cross product
            // is zero.
            Geo3DPoint T = new Geo3DPoint(0, 0, 1).CrossProduct(w).Normal();
            // An azimuth of zero gives N as w × T, and ninety degrees gives T.
            Geo3DPoint N = w.CrossProduct(T).Mul(Math.Cos(angle)).Plus(T.Mul(Math.Sin(angle)));
            return CNVector.FromNVector(w.Mul(Math.Cos(distance / EarthRadius)).Plus(N.Mul(Math.Sin(distance / EarthRadius))));
        }
    }
}
