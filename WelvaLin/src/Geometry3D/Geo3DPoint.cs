using System;

namespace WelvaLin.Geometry3D
{
    /// <summary>
    /// 3D point, also used as a 3D vector.
    /// </summary>
    public class Geo3DPoint
    {
        /// <summary> X value. </summary>
        public double x;
        /// <summary> Y value. </summary>
        public double y;
        /// <summary> Z value. </summary>
        public double z;

        /// <summary>
        /// Constructor.
        /// </summary>
        public Geo3DPoint()
        {
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="x"> X value. </param>
        /// <param name="y"> Y value. </param>
        /// <param name="z"> Z value. </param>
        public Geo3DPoint(double x, double y, double z)
        {
            Set(x, y, z);
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="copy"> Input source. </param>
        public Geo3DPoint(Geo3DPoint copy)
        {
            CopyFrom(copy);
        }

        /// <summary>
        /// Copy from other input source.
        /// </summary>
        /// <param name="pt"> Input source. </param>
        public void CopyFrom(Geo3DPoint pt)
        {
            Set(pt.x, pt.y, pt.z);
        }

        /// <summary>
        /// Set the three values.
        /// </summary>
        /// <param name="x"> X value. </param>
        /// <param name="y"> Y value. </param>
        /// <param name="z"> Z value. </param>
        public void Set(double x, double y, double z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        /// <summary>
        /// Set every value to positive infinity, which marks "no result".
        /// </summary>
        public void SetInfinity()
        {
            Set(double.PositiveInfinity, double.PositiveInfinity, double.PositiveInfinity);
        }

        /// <summary>
        /// Add a vector.
        /// </summary>
        /// <param name="pt"> Input vector. </param>
        /// <returns> New point; this point is unchanged. </returns>
        public Geo3DPoint Plus(Geo3DPoint pt) { return new Geo3DPoint(x + pt.x, y + pt.y, z + pt.z); }

        /// <summary>
        /// Subtract a vector.
        /// </summary>
        /// <param name="pt"> Input vector. </param>
        /// <returns> New point; this point is unchanged. </returns>
        public Geo3DPoint Sub(Geo3DPoint pt) { return new Geo3DPoint(x - pt.x, y - pt.y, z - pt.z); }

        /// <summary>
        /// Scale by a factor.
        /// </summary>
        /// <param name="s"> Factor. </param>
        /// <returns> New point; this point is unchanged. </returns>
        public Geo3DPoint Mul(double s) { return new Geo3DPoint(x * s, y * s, z * s); }

        /// <summary>
        /// Calculate dot product.
        /// </summary>
        /// <param name="pt"> Input vector. </param>
        /// <returns> Dot product. </returns>
        public double DotProduct(Geo3DPoint pt) { return x * pt.x + y * pt.y + z * pt.z; }

        /// <summary>
        /// Calculate cross product, this × pt.
        /// </summary>
        /// <param name="pt"> Input vector. </param>
        /// <returns> New vector. </returns>
        public Geo3DPoint CrossProduct(Geo3DPoint pt)
        {
            return new Geo3DPoint(y * pt.z - z * pt.y, z * pt.x - x * pt.z, x * pt.y - y * pt.x);
        }

        /// <summary>
        /// Length of the vector.
        /// </summary>
        /// <returns> Length. </returns>
        public double Length() { return Math.Sqrt(LengthSqrd()); }

        /// <summary>
        /// Squared length of the vector.
        /// </summary>
        /// <returns> Squared length. </returns>
        public double LengthSqrd() { return DotProduct(this); }

        /// <summary>
        /// Get the unit vector.
        /// </summary>
        /// <returns> New unit vector; a zero vector stays zero. </returns>
        public Geo3DPoint Normal()
        {
            Geo3DPoint n = new Geo3DPoint(this);
            n.Normalize();
            return n;
        }

        /// <summary>
        /// Make this vector unit length in place. A zero vector is left unchanged.
        /// </summary>
        public void Normalize()
        {
            double len = Length();
            if (len > 0.0)
                Set(x / len, y / len, z / len);
        }

        /// <summary>
        /// Rotate this vector about an axis through the origin (right-hand rule).
        /// </summary>
        /// <param name="axis"> Rotation axis, need not be unit length. </param>
        /// <param name="angle"> In radians. </param>
        public void RotateBy(Geo3DPoint axis, double angle)
        {
            Geo3DPoint k = axis.Normal();
            if (k.LengthSqrd() == 0.0)
                return;
            // Rodrigues: v' = v cos + (k × v) sin + k (k · v)(1 - cos).
            double c = Math.Cos(angle), s = Math.Sin(angle);
            Geo3DPoint r = Mul(c).Plus(k.CrossProduct(this).Mul(s)).Plus(k.Mul(k.DotProduct(this) * (1.0 - c)));
            CopyFrom(r);
        }

        /// <summary>
        /// Rotate this point about an axis through a world point (right-hand rule).
        /// </summary>
        /// <param name="axis"> Rotation axis direction. </param>
        /// <param name="angle"> In radians. </param>
        /// <param name="wpt"> World point the axis passes through; it is not changed. </param>
        public void RotateBy(Geo3DPoint axis, double angle, ref Geo3DPoint wpt)
        {
            Geo3DPoint v = Sub(wpt);
            v.RotateBy(axis, angle);
            CopyFrom(v.Plus(wpt));
        }

        /// <summary>
        /// Calculate distance to a point.
        /// </summary>
        /// <param name="pt"> Input point. </param>
        /// <returns> Distance. </returns>
        public double Distance(Geo3DPoint pt) { return Sub(pt).Length(); }

        /// <summary>
        /// Calculate distance to a line segment.
        /// </summary>
        /// <param name="line"> Input line segment. </param>
        /// <returns> Distance. </returns>
        public double Distance(Geo3DLineSeg line) { return line.Distance(this); }

        /// <summary>
        /// Calculate distance to a box.
        /// </summary>
        /// <param name="box"> Input box. </param>
        /// <returns> Distance, 0 inside the box. </returns>
        public double Distance(Geo3DAABox box) { return box.Distance(this); }

        /// <summary>
        /// Check if is equal, within Global.FuzzyTolerance on each axis.
        /// </summary>
        /// <param name="pt"> Input point. </param>
        /// <returns> True if is equal, or false. </returns>
        public bool IsEqual(Geo3DPoint pt)
        {
            return Math.Abs(x - pt.x) <= Global.FuzzyTolerance &&
                   Math.Abs(y - pt.y) <= Global.FuzzyTolerance &&
                   Math.Abs(z - pt.z) <= Global.FuzzyTolerance;
        }

        /// <summary>
        /// Check if is not equal.
        /// </summary>
        /// <param name="pt"> Input point. </param>
        /// <returns> True if is not equal, or false. </returns>
        public bool IsNotEqual(Geo3DPoint pt) { return !IsEqual(pt); }

        /// <summary>
        /// Check if this point is on the line segment.
        /// </summary>
        /// <param name="line"> Input line segment. </param>
        /// <returns> True if is inside, or false. </returns>
        public bool IsInside(Geo3DLineSeg line) { return line.IsOn(this); }

        /// <summary>
        /// Check if this point is in the box.
        /// </summary>
        /// <param name="box"> Input box. </param>
        /// <returns> True if is inside, or false. </returns>
        public bool IsInside(Geo3DAABox box) { return box.IsOn(this); }
    }
}
