#region --- Namespaces ---

using System;
using System.Collections.Generic;
using System.Drawing;

#endregion

namespace WelvaLin.Geometry
{
	#region --- Class Geo(Base) ---

	/// <summary>
	/// the base geometry object
	/// </summary>
	public abstract class Geo
	{
		//for GetHashCode
		private static int m_MaxId = 0;
		/// <summary>
		/// Lock object guarding m_MaxId, so that ids stay unique across threads.
		/// </summary>
		private static object m_MaxIdCS = new object();
		protected readonly int m_HashCode;
		private int AllocId()
		{
			int returnValue;
			lock (m_MaxIdCS)
			{
				m_MaxId++;
				returnValue = m_MaxId;
			}
			return returnValue;
		}

		/// <summary>
		/// geometry type
		/// </summary>
		public abstract GEO_TYPE Type { get; }

		//===================
		protected Geo()
		{
			// Each instance gets its own increasing id, which is used as its hash code.
			m_HashCode = AllocId();
		}
	}
	#endregion

	#region --- Class BOUNDARY ---
	/// <summary>
	/// boundary geometry object
	/// </summary>
	public class GeoBoundary : Geo
	{
		#region ===  coordinate ================

		/// <summary>
		/// Gets or sets the west coordinate
		/// </summary>
		public double west { get; set; }

		/// <summary>
		/// Gets or sets the south coordinate
		/// </summary>
		public double south { get; set; }

		/// <summary>
		/// Gets or sets the east coordinate
		/// </summary>
		public double east { get; set; }

		/// <summary>
		/// Gets or sets the north coordinate
		/// </summary>
		public double north { get; set; }
		#endregion ====================

		#region constructors
		/// <summary>
		/// construct a empty GeoBoundary
		/// </summary>
		public GeoBoundary()
		{
			west = south = east = north = 0;
		}

		/// <summary>
		/// construct a boundary geometry with four coordinates.
		/// </summary>
		/// <param name="aWest">west coordinate</param>
		/// <param name="aSouth">south coordinate</param>
		/// <param name="aEast">east coordinate</param>
		/// <param name="aNorth">north coordinate</param>
		public GeoBoundary(double aWest, double aSouth, double aEast, double aNorth)
		{
			this.west = aWest;
			this.south = aSouth;
			this.east = aEast;
			this.north = aNorth;
		}

		/// <summary>
		/// copy the input boundary to a new geometry object
		/// </summary>
		/// <param name="boundary">input boundary geometry object</param>
		public GeoBoundary(GeoBoundary boundary)
		{
			CopyFrom(boundary);
		}

		/// <summary>
		/// construct a boundary geometry with four coordinates.
		/// </summary>
		/// <param name="wsen">four boundary coordinates in the orders of west, south, east and north</param>
		public GeoBoundary(double[] wsen)
		{
			if (wsen.Length > 0)
			{
				west = wsen[0];
			}
			if (wsen.Length > 1)
			{
				south = wsen[1];
			}
			if (wsen.Length > 2)
			{
				east = wsen[2];
			}
			if (wsen.Length > 3)
			{
				north = wsen[3];
			}
		}
		#endregion ========================

		public override GEO_TYPE Type => GEO_TYPE.BOUNDARY;


		#region internal functionn for intersection

		//去除吻合值
		protected void RemoveDupData(List<double> buffer)
		{
			// Scans from the end and removes a value when an identical value appears earlier;
			// exact double equality is used.
			if (buffer.Count > 1)
			{
				for (var i = buffer.Count - 1; i >= 1; i--)
				{
					int j;
					bool dual = false;
					for (j = 0; j < i; j++)
					{
						if (buffer[i] == buffer[j])
						{
							dual = true;
							break;
						}
					}
					if (dual)
					{
						buffer.RemoveAt(i);
					}
				}
			}
		}
		//資料排序法
		protected void SortData(List<double> buffer)
		{
			// In-place exchange sort into ascending order, meant for the 4-item lists used here.
			if (buffer.Count > 1)
			{
				for (var i = 0; i < buffer.Count - 1; i++)
				{
					for (var j = i + 1; j < buffer.Count; j++)
					{
						if (buffer[i] > buffer[j])
						{
							double temp = buffer[i];
							buffer[i] = buffer[j];
							buffer[j] = temp;
						}
					}
				}
			}
		}

		#endregion

		#region ===  internal functioom ================
		/// <summary>
		/// copy the input boundary to this boundary geometry object
		/// </summary>
		/// <param name="boundary">input boundary geometry object</param>
		public void CopyFrom(GeoBoundary boundary)
		{
			this.west = boundary.west;
			this.south = boundary.south;
			this.east = boundary.east;
			this.north = boundary.north;
		}

		/// <summary>
		/// convert the boundary geometry to a double array
		/// </summary>
		/// <returns>boundary geometry</returns>
		public double[] ToArray()
		{
			return new double[] { west, south, east, north };
		}
		#endregion =================

		#region === 允許"==","!=" ===
		/// <summary>
		/// define equal operator
		/// </summary>
		/// <param name="rect1">the first boundary for compare</param>
		/// <param name="rect2">the second boundary for compare</param>
		/// <returns>true if two input boundary are equal</returns>
		public static bool operator ==(GeoBoundary rect1, GeoBoundary rect2)
		{
			// Casting to Object makes the null checks compare references instead of calling this
			// operator again.
			if ((Object)rect1 == null && (Object)rect2 == null)
			{
				return true;
			}
			else if ((Object)rect1 == null)
			{
				return false;
			}
			else if ((Object)rect2 == null)
			{
				return false;
			}
			else
			{
				return (rect1.west == rect2.west &&
						rect1.south == rect2.south &&
						rect1.east == rect2.east &&
						rect1.north == rect2.north);
			}
		}
		/// <summary>
		/// define not equal operator
		/// </summary>
		/// <param name="rect1">the first boundary for compare</param>
		/// <param name="rect2">the second boundary for compare</param>
		/// <returns>true if two input boundary are different</returns>
		public static bool operator !=(GeoBoundary rect1, GeoBoundary rect2)
		{
			return !(rect1 == rect2);
		}
		/// <summary>
		/// check if two boundary are equal. the same as operator "=="
		/// </summary>
		/// <param name="obj">Another GeoBoundary</param>
		/// <returns>true if two boundary are equal</returns>
		public override bool Equals(object obj)
		{
			// A non-GeoBoundary obj makes the cast throw, and that case returns false.
			try
			{
				return (this == (GeoBoundary)obj);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// overide GetHashCode
		/// </summary>
		/// <returns></returns>
		public override int GetHashCode()
		{
			// Built from the four sides that Equals compares, so equal boundaries hash alike.
			return HashCode.Combine(west, south, east, north);
		}
		#endregion === 允許"=","!=" ===


		#region === public function ===
		/// <summary>
		/// gets the boundary width
		/// </summary>
		public double Width
		{
			get
			{
				// Abs makes the width independent of whether west is less than east.
				return Math.Abs(this.east - this.west);
			}
		}
		/// <summary>
		/// gets the boundary height 
		/// </summary>
		public double Height
		{
			get
			{
				return Math.Abs(this.north - this.south);
			}
		}
		/// <summary>
		/// gets the center point of the boundary
		/// </summary>
		public GeoPoint Center
		{
			get
			{
				return new GeoPoint((this.west + this.east) / 2,
									(this.south + this.north) / 2);
			}
		}

		/// <summary>
		/// check if the boundary geometry is an empty boundary
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				// A boundary of zero width or zero height counts as empty, even if it is not at
				// the origin.
				return (Width == 0 || Height == 0);
			}
		}

		/// <summary>
		/// set this boundary to be an empty boundary
		/// </summary>
		public void SetNULL()
		{
			west = south = east = north = 0;
		}
		/// <summary>
		/// check if the input point is in the boundary or not
		/// </summary>
		/// <param name="p">3D coordinate point</param>
		/// <returns>true if the input point is in the boundary</returns>
		public bool PtInRect(GeoPoint p)
		{
			GeoPoint c = this.Center;
			// Tolerance of 1e-6 counts points just outside the edge as inside.
			return (Math.Abs(p.x - c.x) <= Width / 2 + 0.000001 &&
					Math.Abs(p.y - c.y) <= Height / 2 + 0.000001);
		}
		/// <summary>
		/// check if this boundary is intersected with another boundary or not
		/// </summary>
		/// <param name="rect">another boundary</param>
		/// <returns>true if the two boundary are intersected with each other, false otherwise</returns>
		public bool IntersectRect(GeoBoundary rect)
		{
			GeoPoint c1 = this.Center;
			GeoPoint c2 = rect.Center;
			// Edges that only touch count as intersecting, because the test uses <=.
			return (Math.Abs(c1.x - c2.x) <= (Width / 2 + rect.Width / 2) &&
					Math.Abs(c1.y - c2.y) <= (Height / 2 + rect.Height / 2));
		}
		//計算兩個Boundary的交集
		/// <summary>
		/// calculate and keep the intersecting bounadry of two bounary objects.
		/// </summary>
		/// <param name="rect1">the input bounadry object</param>
		/// <param name="rect2">antoher boundary object</param>
		/// <returns>the return value is true if the two boundary has an intersection. Then this object contains intersection of the two boundaries. The return value is false, if the two boundary are not intersected and this action will not change this boundary object.</returns>
		public bool IntersectRect(GeoBoundary rect1,GeoBoundary rect2)
		{
			// Changes this object only on success; when it returns false partway through,
			// west/east may already be written.
			bool isSuccess = false;
			//1. 判斷是否相交
			if (rect1.IntersectRect(rect2))
			{
				isSuccess = true;
				List<double> buffer = new List<double>();
				/////求得X方向交集
				buffer.Add(rect1.west);
				buffer.Add(rect1.east);
				buffer.Add(rect2.west);
				buffer.Add(rect2.east);
				RemoveDupData(buffer);
				SortData(buffer);
				if (buffer.Count > 1)
				{
					bool first = true;
					double s;
					double x1 = (rect1.west + rect1.east) / 2;
					double w1 = rect1.Width / 2;
					double x2 = (rect2.west + rect2.east) / 2;
					double w2 = rect2.Width / 2;
					// Each piece between sorted break values is kept when its midpoint lies
					// strictly inside both ranges; e.g. 0..4 with 2..6 gives breaks 0,2,4,6 and
					// keeps 2..4.
					for (var i = 0; i < buffer.Count - 1; i++)
					{
						s = (buffer[i] + buffer[i + 1]) / 2;
						if (Math.Abs(s - x1) < w1 &&
							Math.Abs(s - x2) < w2)
						{
							if (first)
							{
								first = false;
								this.west = buffer[i];
							}
							this.east = buffer[i + 1];
						}
						else
						{ 
							if (!first)
								break;  
						}
					}
					if (first)
					{
						return false;
					}
				}
				/////求得Y方向交集
				buffer.Clear();
				buffer.Add(rect1.north);
				buffer.Add(rect1.south);
				buffer.Add(rect2.north);
				buffer.Add(rect2.south);
				RemoveDupData(buffer);
				SortData(buffer);
				if (buffer.Count > 1)
				{
					bool first = true;
					double s;
					double y1 = (rect1.north + rect1.south) / 2;
					double h1 = rect1.Height / 2;
					double y2 = (rect2.north + rect2.south) / 2;
					double h2 = rect2.Height / 2;
					for (var i = 0; i < buffer.Count - 1; i++)
					{
						s = (buffer[i] + buffer[i + 1]) / 2;
						if (Math.Abs(s - y1) < h1 &&
							Math.Abs(s - y2) < h2)
						{
							if (first)
							{
								first = false;
								// north gets the lower value here; the sign checks below put it
								// back in rect1's orientation.
								this.north = buffer[i];
							}
							this.south = buffer[i + 1];
						}
						else
						{
							if (!first)
								break;
						}
					}
					if (first)
					{
						return false;
					}
				}
				buffer.Clear();
				// Matches rect1's west/east and north/south direction, so reversed axes stay
				// reversed.
				if ((this.east - this.west) * (rect1.east - rect1.west) < 0)
				{
					double tmp = this.west;
					this.west = this.east;
					this.east = tmp;
				}
				if ((this.south - this.north) * (rect1.south - rect1.north) < 0)
				{
					double tmp = this.north;
					this.north = this.south;
					this.south = tmp;
				}
			}
			return isSuccess;
		}
		/// <summary>
		/// check if the input two bounaries are intersected or not
		/// </summary>
		/// <param name="rect1">first boundary geometry object</param>
		/// <param name="rect2">second boundary geometry object</param>
		/// <returns>if the two boundary are not intersected, the return value will be null. Otherwise, it will contain the intersection of these two boundaries.</returns>
		public static GeoBoundary DoIntersectRect(GeoBoundary rect1, GeoBoundary rect2)
		{
			var RECT = new GeoBoundary();
			if (RECT.IntersectRect(rect1, rect2))
				return RECT;
			else
				return null;
		}
		//檢查一個boundary是否已被含於本boundary
		/// <summary>
		/// check if the input boundary is contained by this boundary object. 
		/// </summary>
		/// <param name="rect">boundary to check.</param>
		/// <returns>the return value is true if this boundary object contains the input boundary, false otherwise.</returns>
		public bool Include(GeoBoundary rect)
		{
			double x1, y1, X2, Y2;
			double x1_, y1_, X2_, Y2_;
			x1 = this.west;
			y1 = this.north;
			X2 = this.east;
			Y2 = this.south;
			x1_ = rect.west;
			y1_ = rect.north;
			X2_ = rect.east;
			Y2_ = rect.south;
			// Both boxes are put in min/max order first, so the test works for either axis
			// direction.
			if (x1 > X2)
			{
				double tmp = x1;
				x1 = X2;
				X2 = tmp;
			}
			if (y1 > Y2)
			{
				double tmp = y1;
				y1 = Y2;
				Y2 = tmp;
			}
			if (x1_ > X2_)
			{
				double tmp = x1_;
				x1_ = X2_;
				X2_ = tmp;
			}
			if (y1_ > Y2_)
			{
				double tmp = y1_;
				y1_ = Y2_;
				Y2_ = tmp;
			}
			if ((x1 <= x1_) && (X2 >= X2_) &&
				(y1 <= y1_) && (Y2 >= Y2_))
			{
				return true;
			}
			else
			{
				return false;
			}
		}
		//計算兩個Boundary的聯集
		/// <summary>
		/// calculate the union of this boundary and the input geometry object.
		/// </summary>
		/// <param name="rect">input boundary to calculate its union of this boundary.</param>
		/// <returns>this object contains the union of two boundaries.</returns>
		public void Union(GeoBoundary rect)
		{
			List<double> buffer = new List<double>();
			buffer.Add(west);
			buffer.Add(east);
			buffer.Add(rect.west);
			buffer.Add(rect.east);
			SortData(buffer);
			// Keeps this boundary's axis direction; with west greater than east the union is
			// stored reversed.
			if (west <= east)
			{
				west = buffer[0];
				east = buffer[3];
			}
			else
			{
				west = buffer[3];
				east = buffer[0];
			}
			buffer.Clear();
			buffer.Add(north);
			buffer.Add(south);
			buffer.Add(rect.north);
			buffer.Add(rect.south);
			SortData(buffer);
			if (south <= north)
			{
				south = buffer[0];
				north = buffer[3];
			}
			else
			{
				south = buffer[3];
				north = buffer[0];
			}
			buffer.Clear();
		}
		/// <summary>
		/// sacle the boundary size by a given scaling factor
		/// </summary>
		/// <param name="scale">the scaling factor</param>
		public void Scale(double scale)
		{
			GeoPoint C = this.Center;
			double dx = this.Width * scale / 2;
			double dy = this.Height * scale / 2;
			// The sign of each side's distance from the centre keeps its direction; a zero width or
			// height leaves that side at the centre.
			west = C.x - dx * Math.Sign(C.x - west);
			east = C.x + dx * Math.Sign(east - C.x);
			north = C.y - dy * Math.Sign(C.y - north);
			south = C.y + dy * Math.Sign(south - C.y);
		}
		/// <summary>
		/// reduce the boundary size
		/// </summary>
		/// <param name="deltaX">the offset of west-east</param>
		/// <param name="deltaY">the offset of north-south</param>
		public void Deflate(double deltaX, double deltaY)
		{
			this.west += deltaX;
			this.east -= deltaX;
			this.south += deltaY;
			this.north -= deltaY;
		}
		/// <summary>
		/// expand the boundary size
		/// </summary>
		/// <param name="deltaX">the offset of west-east</param>
		/// <param name="deltaY">the offset of north-south</param>
		public void Inflate(double deltaX, double deltaY)
		{
			this.west -= deltaX;
			this.east += deltaX;
			this.south -= deltaY;
			this.north += deltaY;
		}
		/// <summary>
		/// move the boundary to the specified position
		/// </summary>
		/// <param name="deltaX">the move distance of west-east</param>
		/// <param name="deltaY">the move distance of north-south</param>
		public void Offset(double deltaX, double deltaY)
		{
			this.west += deltaX;
			this.east += deltaX;
			this.north += deltaY;
			this.south += deltaY;
		}
		/// <summary>
		/// move the boundary to the specified position
		/// </summary>
		/// <param name="p">offset point</param>
		public void Offset(GeoPoint p)
		{
			this.Offset(p.x, p.y);
		}
		/// <summary>
		/// expand the boundary to be integers
		/// </summary>
		public void ExpandToInteger()
		{
			// Rounds outward in whichever direction the axis runs, so the integer box still
			// contains the original.
			if (west <= east)
			{
				west = Math.Floor(west);
				east = Math.Ceiling(east);
			}
			else
			{
				east = Math.Floor(east);
				west = Math.Ceiling(west);
			}
			if (south <= north)
			{
				south = Math.Floor(south);
				north = Math.Ceiling(north);
			}
			else
			{
				north = Math.Floor(north);
				south = Math.Ceiling(south);
			}
		}
		/// <summary>
		/// contract the boundary to be integers
		/// </summary>
		public void ContractionToInteger()
		{
			// Rounds inward, so the result lies inside the original; a span narrower than one unit
			// can end up inverted.
			if (west <= east)
			{
				west = Math.Ceiling(west);
				east = Math.Floor(east);
			}
			else
			{
				east = Math.Ceiling(east);
				west = Math.Floor(west);
			}
			if (south <= north)
			{
				south = Math.Ceiling(south);
				north = Math.Floor(north);
			}
			else
			{
				north = Math.Ceiling(north);
				south = Math.Floor(south);
			}
		}
		/// <summary>
		/// convert this boundary to a Microsoft RectangleF object
		/// </summary>
		/// <returns>a Microsoft RectangleF object</returns>
		public RectangleF ToRectangleF()
		{
			// North is used as the top and south as the bottom.
			return RectangleF.FromLTRB((float)west, (float)north, (float)east, (float)south);
		}
		/// <summary>
		/// convert this boundary to a Microsoft Rectangle object
		/// </summary>
		/// <returns>A Microsoft Rectangle object</returns>
		public Rectangle ToRectangle()
		{
			// The int cast truncates toward zero instead of rounding.
			return Rectangle.FromLTRB((int)west, (int)north, (int)east, (int)south);
		}
		/// <summary>
		/// read data from a geojson string
		/// </summary>
		/// <param name="json">geojson string</param>
		/// <returns>ture if loading successfully, false otherwise</returns>
		public bool FromGeoJson(string json)
		{
			var success = true;
			try
			{
				// Only GeoException is caught; any other exception still propagates, and fields
				// may already be partly written.
				Utility.ToBoundary(json, this);
			}
			catch (GeoException)
			{
				success = false;
			}
			return success;
		}
        /// <summary>
        /// convert this boundary geomentry to a geojson string
        /// </summary>
        /// <returns>geojson string</returns>
        public string ToGeoJson()
        {
            return Utility.ToGeoJson(this);
        }
        /// <summary>
        /// convert this boundary geometry to a polygon geomety
        /// </summary>
        /// <returns>a polygon geometry object</returns>
        public GeoPolygon ToPolygon()
        {
            // Corners run NW, NE, SE, SW with no repeated closing point.
            return new GeoPolygon
            {
                Buffer ={
                    new GeoPoint(west, north),
                    new GeoPoint(east, north),
                    new GeoPoint(east, south),
                    new GeoPoint(west, south)}
            };
        }
		#endregion
    }
	#endregion ____ CLASS BOUNDARY _____
}
