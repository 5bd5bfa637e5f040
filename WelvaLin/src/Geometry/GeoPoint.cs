using System;
using System.Collections.Generic;
using System.IO;

namespace WelvaLin.Geometry
{
    //! Representing a vector/point in 2d or 3d space.
    /*!
      This class represents a vector/point in 2d or 3d space. Here are
      some basic operations between points that supported by this
      class:

      p1==p2 /p1!=p2 : Returns true if two points are equal or not
      equal. A Utility.ThreadErrorRange is used as the tolerance for
      zero checking.<BR>

      p1>p2 /p1<p2 : Returns if p1 is larger or less than p2
      of not. Larger means x is larger or when x is same, y is larger.<BR>

      p1+p2 : Vector addition.<BR>

      p1-p2 : Vector subtraction.<BR>

      p1*scale : Vector scaling. Note that this is equivalent to compute a
      new point that located on the same direction from origin but
      distance increase n times farer.<BR>

      p1/scale : Vector scaling. This is equivalent to p1*(1/scale).<BR>

      <BR>

      p.Normalize() : Normalize the point. The result point will
      located on a unit vector that has the same direction as the
      original one from the origin.<BR>
    */

    public class GeoPoint : Geo
    {
        /// <summary>
        /// z is stored and serialized, but the arithmetic operators, Length, Distance and
        /// PolarAngle use only x and y; every operator result has z = 0.
        /// </summary>
        public double x { get; set; }
        public double y { get; set; }
        public double z { get; set; }
        //! This internal data was used for anything you want to assoceiate with the point.
        internal int Data;

        public GeoPoint()
        {
            x = y = z = 0;
        }
        public GeoPoint(double aX, double aY)
        {
            x = aX;
            y = aY;
            z = 0;
        }
        public GeoPoint(double aX, double aY, double aZ)
        {
            x = aX;
            y = aY;
            z = aZ;
        }
        public GeoPoint(GeoPoint p)
        {
            CopyFrom(p);
        }
        //! The type of data will be used when writting to XML file.
        public override GEO_TYPE Type { get { return GEO_TYPE.POINT; } }

        //! Set the coordinates of this point.
        public void Set(double x, double y, double z = 0)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
        //! Copy from another GeoPoint, including its associated data.
        public void CopyFrom(GeoPoint p)
        {
            x = p.x;
            y = p.y;
            z = p.z;
            Data = p.Data;
        }

        //! This operation, GeoPoint==GeoPoint returns true if both points equal and false otherwise.

        /*!
          \param p1 GEO_POINT
          \param p2 GEO_POINT

          \return
          <li>bool true iff x1==x2 && y1==y2</li>
          <li>bool false otherwise</li>
        */
        public static bool operator ==(GeoPoint p1, GeoPoint p2)
        {
            // Nulls are compared by reference first (the object casts stop this operator from
            // calling itself). Two nulls are equal, and one null is unequal to anything.
            if ((object)p1 == null && (object)p2 == null) return true;
            if ((object)p1 == null) return false;
            if ((object)p2 == null) return false;

            // Only x and y are compared, each within Utility.ThreadErrorRange. Points that differ
            // only in z are equal, and the test is not transitive: a~b and b~c do not give a~c.
            if (Math.Abs(p1.x - p2.x) > Utility.ThreadErrorRange) return false;
            if (Math.Abs(p1.y - p2.y) > Utility.ThreadErrorRange) return false;
            return true;
        }
        //! This operation, GeoPoint!=GeoPoint returns true if both points not equal and false otherwise.

        /*!
          \param p1 GEO_POINT
          \param p2 GEO_POINT

          \returns
          <li>bool false iff x1==x2 && y1==y2</li>
          <li>bool true otherwise</li>
        */
        public static bool operator !=(GeoPoint p1, GeoPoint p2)
        {
            return !(p1 == p2);
        }
        //! Check if 2 points are equal.
        /*!
          \param obj :Another point object. A 2D or 3D point.
          \return bool:True if two points are equal. False otherwise.
        */
        public override bool Equals(object obj)
        {
            // A null obj casts without error and then compares unequal to this. An object of
            // another type throws InvalidCastException, which is caught and gives false.
            try
            {
                return this == (GeoPoint)obj;
            }
            catch { }

            return false;
        }
        //! Get a HashCode of this point.
        /*!
          \returns int: A hash code.
        */
        public override int GetHashCode() { return m_HashCode; }
        /// <summary>
        /// All four operators build a new 2D point, so the z of both operands is dropped.
        /// </summary>
        public static GeoPoint operator +(GeoPoint p1, GeoPoint p2)
        {
            return new GeoPoint(p1.x + p2.x, p1.y + p2.y);
        }
        public static GeoPoint operator -(GeoPoint p1, GeoPoint p2)
        {
            return new GeoPoint(p1.x - p2.x, p1.y - p2.y);
        }
        public static GeoPoint operator *(GeoPoint p1, double scale)
        {
            return new GeoPoint(p1.x * scale, p1.y * scale);
        }
        /// <summary>
        /// Dividing by zero does not throw for doubles. It gives infinities, or NaN for a zero
        /// coordinate.
        /// </summary>
        public static GeoPoint operator /(GeoPoint p1, double div)
        {
            return new GeoPoint(p1.x / div, p1.y / div);
        }
        public double Length
        {
            get
            {
                return Math.Sqrt(x * x + y * y);
            }
        }
        //! <p>Get the polar angle of this point. This method treats this point as a vector from origin to the point and computing its cross product with unit x vector. This determines the angle between this point to origin and the X axis. This measurement is in degree.</p>
        /*!
          \returns
          <li>double: The angle between point to origin and X axis. This is an degree measurement.</li>
          <li>-1 iff: this point is located at origin.</li>
        */
        public double PolarAngle
        {
            get
            {
                // -1 is a sentinel for the origin. Valid angles lie in [0, 360), so callers can
                // tell the two apart.
                if (x == 0 && y == 0) return -1;
                // A vertical vector is handled here so that y / x below never divides by zero.
                if (x == 0) return y > 0 ? 90.0 : 270.0;
                double angle = Math.Atan(y / x);
                // Scales the Atan result, which lies in (-90°, 90°) once converted, to degrees.
                angle = angle * 57.295780490442965;
                // Atan cannot tell opposite quadrants apart, so the sign of x picks the
                // half-plane. For (1,-1), atan gives -45, which becomes 315. For (-1,-1), atan
                // gives 45, which becomes 225. For (-1,1), atan gives -45, which becomes 135.
                if (x > 0)
                    if (y >= 0) return angle;
                    else return 360.0 + angle;
                else
                    return 180.0 + angle;
            }
        }
        //! This method checks where this point locating with respect to P0 and P1.
        /*!
          This method classifies this point with respect to a line determined by two input points P0 and P1. The result classification will be one of the following enumeration value : LEFT, RIGHT, BEHIND, BEYOND, BETWEEN, ORIGIN or DESTINATION. Note that the classification is for
          the line, not the trajectory or motion of the point (from
          where to where).

          LEFT : This point is on the left-hand side of the line. <BR>
          RIGHT : This point is on the right-hand side of the line. <BR>
          BEHIND : This point is locatd at the infinite path of the line from P0 to P1. <BR>
          BEYOND : This point is locatd at the infinite path of the line from P1 to P0. <BR>
          ORIGIN : This point is located at P0. <BR>
          DESTINATION : This point is located at P1.<BR>
          BETWEEN : This point is located on the line between P0 and P1.<BR>

          \param p0 :GeoPoint: Point of the line start.
          \param p1 :GeoPoint: Point of the line end.

          \return GEO_STATUS
        */

        public GEO_STATUS Classify(GeoPoint p0, GeoPoint p1)
        {
            // The endpoints are copied into a temporary line, so p0 and p1 are never modified.
            GeoLine line = new GeoLine(p0, p1);
            return line.Classify(this);
        }
        //! Calculate the distance between two points
        /*!
          \param p :GeoPoint. The destination point that we want to know the distance from this point to.
          \return double. The distance between two points.
        */

        public double Distance(GeoPoint p)
        {
            // Planar Euclidean distance in the same units as x and y; z is ignored.
            return Math.Sqrt(Math.Pow(p.x - x, 2) + Math.Pow(p.y - y, 2));
        }
        //! Compute the distance between a polyline and this point.
        /*!
          \param polyline :GeoPolyline. The polyline you want to compute.
          \return double. The distance from a polyline to this point.
        */
        public double Distance(GeoPolyline polyline)
        {
            return polyline.Distance(this);
        }
        //! Compute the distance between a polygon and this point.
        /*!
          \param polygon :GeoPolygon. The polygon you want to compute.
          \return double. The distance from a polygon to this point.
        */
        public double Distance(GeoPolygon polygon)
        {
            return polygon.Distance(this);
        }
        //! Compute the distance between a polygon set and this point.
        /*!
          \param polygonSet :GeoPolygonSet. The polygon set you want to compute.
          \return double. The distance from a polygonSet to this point.
        */
        public double Distance(GeoPolygonSet polygonSet)
        {
            return polygonSet.Distance(this);
        }
        //! The vector can be transalated to a different positon with this method.
        /*!
          \param p :GeoPoint.The point to perform an offset.
        */
        public void Offset(GeoPoint p)
        {
            // Only x and y move; z keeps its value.
            x += p.x;
            y += p.y;
        }
        //! A buffer polygon which size is 'delta' will be created centered at this point after executing this method.
        /*!
          \param delta :double. The size of this buffer.
          \param polygonSet :GeoPolygonSet. The output buffer. The buffer will be centered at this point after executing this method.
          \return
          <li>bool: True if successed. False otherwise.</li>
        */
        public bool MakeBuffer(double delta, out GeoPolygonSet polygonSet)
        {
            return CGeoCombineEngine.MakeBuffer(this, delta, out polygonSet);
        }
        //! Normalize the point. The result point will located on a unit vector that has the same direction as the original one from the origin.
        public void Normalize()
        {
            // A zero vector is left unchanged rather than divided by zero. z is not scaled and
            // does not count toward the length.
            double dist = Distance(new GeoPoint(0, 0));
            if (dist > 0)
            {
                x /= dist;
                y /= dist;
            }
        }
        //! Rotate a point
        /*!
          \param angle :double. The rotation angle in degree. Positive angle will rotate this point counter-clockwise.
          \param wrtPoint :GeoPoint. We an select the center of rotation. The point that not changed.
        */
        public void Rotate(double angle, GeoPoint wrtPoint = null)
        {
            // Uses the standard counter-clockwise rotation matrix. Rotating (1,0) by 90 about the
            // origin gives (0,1), within floating-point rounding.
            angle = Utility.DEG_to_RAD(angle);
            // With a pivot, the point is moved into the pivot's frame, rotated there, and moved
            // back, so the pivot itself stays fixed. Without a pivot, the rotation is about the
            // origin.
            if (wrtPoint != null)
            {
                x = x - wrtPoint.x;
                y = y - wrtPoint.y;
            }
            double newx = x * Math.Cos(angle) - y * Math.Sin(angle);
            double newy = x * Math.Sin(angle) + y * Math.Cos(angle);
            x = newx; y = newy;

            if (wrtPoint != null)
            {
                x = x + wrtPoint.x;
                y = y + wrtPoint.y;
            }
        }
        //! Load GeoPoint from a GeoJson string.
        /*!
          \param json :string. The GeoJson(EPSG4326) string generate from Utility.ToGeoJson().
          \return bool.
        */
        public bool FromGeoJson(string json)
        {
            bool ret = true;
            try
            {
                // Only GeoException is turned into false; any other exception reaches the caller.
                // Coordinates already written before a failure stay in this point.
                Utility.ToPoint(json, this);
            }
            catch (WelvaLin.Geometry.GeoException)
            {
                ret = false;
            }
            return ret;
        }
        //! Get a GeoJson string(WGS84/EPSG4326).
        /*!
          \return string. A GeoJson string that represents Point.
        */
        public string ToGeoJson(bool includeZ = false)
        {
            return Utility.ToGeoJson(this, includeZ);
        }
        //! Load a GeoPoint from a file.
        /*!
          \param filePath :string.The path to the file to load a point from.
        */
        public bool FromFile(string filePath)
        {
            bool ret = false;
            try
            {
                System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, FileAccess.Read);
                BinaryReader br = new BinaryReader(fs);
                // Convert.ToInt32 limits the file to int range. The whole file is handed to
                // FromBlob, which reads the first 24 bytes.
                byte[] bs = br.ReadBytes(Convert.ToInt32(fs.Length));
                int used = FromBlob(bs);
                br.Close();
                fs.Close();
                ret = used > 0;
            }
            catch (Exception) { }
            return ret;
        }
        //! Save a GeoPoint to a file.
        /*!
          \param filePath :string.The path to the file to save a point.
        */
        public bool ToFile(string filePath)
        {
            bool ret = false;
            try
            {
                // OpenOrCreate does not truncate an existing file. SetLength(0) removes the tail
                // an older, longer file would otherwise leave after the new bytes.
                System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.OpenOrCreate, FileAccess.Write, System.IO.FileShare.None);
                fs.SetLength(0);
                fs.Seek(0, SeekOrigin.Begin);
                BinaryWriter bw = new BinaryWriter(fs);
                byte[] bs = ToBlob();
                bw.Write(bs);
                bw.Close();
                fs.Close();
                ret = true;
            }
            catch (Exception) { }
            return ret;
        }
        //! Serialize GeoPoint to binary bytes.
        /*!
          \return
          <li>byte[]: A binary representation that contains enough information to re-stablish a GeoPoint.</li>
        */
        public byte[] ToBlob()
        {
            // The layout is three 8-byte doubles, x, y and z, 24 bytes in all, in BitConverter's
            // machine byte order. Blobs read on a machine with the other endianness decode
            // wrongly.
            List<byte> bs = new List<byte>();
            bs.AddRange(BitConverter.GetBytes(x));
            bs.AddRange(BitConverter.GetBytes(y));
            bs.AddRange(BitConverter.GetBytes(z));
            return bs.ToArray();
        }
        //! Re-establish this from a binary that returned by ToBlob().
        /*!
          \param blob :byte[].
          \param startindex :int. Starting position of blob.
          \return
          <li>int: The size of 'blob' that consumed by this method.</li>
        */
        public int FromBlob(byte[] blob, int startindex = 0)
        {
            // Returns the number of bytes consumed, 24 on success. If the blob is too short, no
            // field is changed and 0 is returned.
            int ret = 0;
            try
            {
                double nx = BitConverter.ToDouble(blob, startindex);
                double ny = BitConverter.ToDouble(blob, startindex + 8);
                double nz = BitConverter.ToDouble(blob, startindex + 16);
                x = nx; y = ny; z = nz;
                ret = 24;
            }
            catch (Exception) { }
            return ret;
        }
        /// <summary>
        /// Orders by x and then y with exact comparison, with no tolerance, unlike ==. Two points
        /// can be == and still have one &gt; the other.
        /// </summary>
        public static bool operator >(GeoPoint p1, GeoPoint p2)
        {
            return p1.x > p2.x || (p1.x == p2.x && p1.y > p2.y);
        }
        public static bool operator <(GeoPoint p1, GeoPoint p2)
        {
            return p1.x < p2.x || (p1.x == p2.x && p1.y < p2.y);
        }

    }
}
