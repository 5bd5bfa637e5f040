using System;
using System.Collections.Generic;

namespace WelvaLin.Geometry
{
	/// <summary>
	/// polygonset geometry
	/// </summary>
	public class GeoPolygonSet : Geo
	{
		/// <summary>
		/// Outer rings; an empty Bounds list makes most queries return false, 0 or -1 and makes
		/// PointCount ignore Holes.
		/// </summary>
		public List<GeoPolygon> Bounds = new List<GeoPolygon>();
		/// <summary>
		/// Hole rings apply to the whole set: each query tests them against every bound, not
		/// against one owning bound.
		/// </summary>
		public List<GeoPolygon> Holes = new List<GeoPolygon>();

		public GeoPolygonSet()
		{
		}

		public GeoPolygonSet(GeoPolygonSet polygonSet)
		{
			// Copies both lists through Utility.Copy, so any previous contents of this instance
			// are replaced.
			CopyFrom(polygonSet);
		}

		public GeoPolygonSet(GeoPolygon polygon)
		{
			// The polygon is wrapped in a new GeoPolygon, so later edits to the caller's polygon
			// do not reach this set.
			Bounds.Add(new GeoPolygon(polygon));
		}

		/// <summary>
		/// polygonset type
		/// </summary>
		public override GEO_TYPE Type { get { return GEO_TYPE.POLYGONSET; } }

		/// <summary>
		/// polygonset boundingbox
		/// </summary>
		public GeoBoundary Boundary
		{
			get
			{
				GeoBoundary boundary = new GeoBoundary();

				// With no bounds, the fresh default GeoBoundary is returned as is.
				if (Bounds.Count != 0)
				{
					for (int i = 0; i < Bounds.Count; i++)
					{
						if (i == 0)
						{
							// The first box seeds the result so that Union never grows from the
							// default, empty boundary.
							boundary = Bounds[i].Boundary;
						}
						else
						{
							boundary.Union(Bounds[i].Boundary);
						}
					}
				}

				return boundary;
			}
		}

		/// <summary>
		/// number of point in polygondset
		/// </summary>
		public int PointCount
		{
			get
			{
				int nNum = 0;

				if (Bounds.Count != 0)
				{
					for (int i = 0; i < Bounds.Count; i++)
					{
						nNum += Bounds[i].Count;
					}

					// Holes are counted only when at least one bound exists; a set with holes and
					// no bounds reports 0.
					if (Holes.Count != 0)
					{
						for (int i = 0; i < Holes.Count; i++)
						{
							nNum += Holes[i].Count;
						}
					}
				}

				return nNum;
			}
		}

		/// <summary>
		/// center point of polygonset
		/// </summary>
		public GeoPoint Center
		{
			get
			{
				// Unweighted mean of the bound centers: bounds centered at (0,0) and (10,0) give
				// (5,0), whatever their sizes; holes are ignored. With no bounds this is the
				// default GeoPoint.
				GeoPoint p = new GeoPoint();

				if (Bounds.Count != 0)
				{
					GeoPoint center;

					for (int i = 0; i < Bounds.Count; i++)
					{
						center = Bounds[i].Center;
						p.x += center.x;
						p.y += center.y;
					}

					p.x /= Bounds.Count;
					p.y /= Bounds.Count;
				}

				return p;
			}
		}

		/// <summary>
		/// copy polyon set
		/// </summary>
		/// <param name="polygonSet">polygon set to copy</param>
		public void CopyFrom(GeoPolygonSet polygonSet)
		{
			Utility.Copy(Bounds, polygonSet.Bounds);
			Utility.Copy(Holes, polygonSet.Holes);
		}

		/// <summary>
		/// clear all contents
		/// </summary>
		public void RemoveAll()
		{
			Bounds.Clear();
			Holes.Clear();
		}

		/// <summary>
		/// combin two polygonset
		/// </summary>
		/// <param name="geoPolygonSet">input polygonset</param>
		/// <param name="retPolygonSet">out polygonset</param>
		/// <param name="combinType">combine type AND/OR/SUBSRC/SUBDST</param>
		/// <returns>true if succeeded to combin two polygonsets, false if failed</returns>
		public bool CombinPolygonSet(GeoPolygonSet geoPolygonSet, out GeoPolygonSet retPolygonSet, GEO_CB_TYPE combinType)
		{
			// AND is the fallback when combinType matches none of the four cases.
			CPolygonSetCombineEngine.COMBINE_OP op = CPolygonSetCombineEngine.COMBINE_OP.AND;

			switch (combinType)
			{
				case GEO_CB_TYPE.AND: op = CPolygonSetCombineEngine.COMBINE_OP.AND; break;
				case GEO_CB_TYPE.OR: op = CPolygonSetCombineEngine.COMBINE_OP.OR; break;
				case GEO_CB_TYPE.SUBDST: op = CPolygonSetCombineEngine.COMBINE_OP.SUBDST; break;
				case GEO_CB_TYPE.SUBSRC: op = CPolygonSetCombineEngine.COMBINE_OP.SUBSRC; break;
			}

			// The first argument is passed as 0.0; this set is the first operand and the argument
			// is the second, which decides the direction of SUBSRC and SUBDST.
			return CPolygonSetCombineEngine.Combine(0.0, op, this, geoPolygonSet, out retPolygonSet);
		}

		/// <summary>
		/// get the area
		/// </summary>
		/// <returns>return the area</returns>
		public double GetArea()
		{
			double total_area = 0;

			if (Bounds.Count != 0)
			{
				for (int i = 0; i < Bounds.Count; i++)
				{
					total_area += Bounds[i].GetArea();
				}
			}

			if (Holes.Count != 0)
			{
				for (int i = 0; i < Holes.Count; i++)
				{
					total_area -= Holes[i].GetArea();
				}
			}

			// Holes are subtracted regardless of the bound they lie in, so the difference can go
			// negative; it is clamped at 0. Bounds of area 10 and holes totalling 12 return 0.
			if (total_area < 0) total_area = 0;

			return total_area;
		}

		/// <summary>
		/// check if polyline intersect
		/// </summary>
		/// <param name="polyline">geometry polyline</param>
		/// <param name="slice">true if intersect with border</param>
		/// <returns>true if intersect</returns>
		public bool IsIntersect(GeoPolyline polyline, bool slice)
		{
			// A polyline that lies wholly inside any hole reports no intersection, even when it
			// also touches a bound.
			if (Holes.Count != 0)
			{
				for (int i = 0; i < Holes.Count; i++)
				{
					if (Holes[i].Include(polyline))
					{
						return false;
					}
				}
			}

			if (Bounds.Count != 0)
			{
				for (int i = 0; i < Bounds.Count; i++)
				{
					if (Bounds[i].IsIntersect(polyline, slice))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// check if polygon intersect
		/// </summary>
		/// <param name="polygon">geometry polygon</param>
		/// <param name="slice">true if intersect with border</param>
		/// <returns>true if intersect</returns>
		public bool IsIntersect(GeoPolygon polygon, bool slice)
		{
			return polygon.IsIntersect(this, slice);
		}

		/// <summary>
		/// check if two polygonsets intersect
		/// </summary>
		/// <param name="polygonSet">geometry polygonset</param>
		/// <param name="slice">true if intersect with border</param>
		/// <returns>true if intersect</returns>
		public bool IsIntersect(GeoPolygonSet polygonSet, bool slice)
		{
			bool res = false;

			if (Bounds.Count != 0)
			{
				// The "&& !res" conditions and the break below stop both loops at the first
				// confirmed hit.
				for (int i = 0; i < Bounds.Count && !res; i++)
				{
					if (polygonSet.Bounds.Count != 0)
					{
						for (int ii = 0; ii < polygonSet.Bounds.Count && !res; ii++)
						{
							// has intersect
							if (Bounds[i].IsIntersect(polygonSet.Bounds[ii], slice))
							{
								// in holes
								int i2;
								bool included = false;

								for (i2 = 0; i2 < Holes.Count; i2++)
								{
									// The border flag is inverted for hole tests: when slice
									// counts touching as intersecting, a bound only touching a
									// hole's border is not treated as included in it.
									if (Holes[i2].Include(polygonSet.Bounds[ii], !slice))
									{
										included = true;
										break;
									}
								}

								// The test is symmetric: this set's holes are checked against the
								// other bound, then the other set's holes against this bound.
								if (!included)
								{
									for (i2 = 0; i2 < polygonSet.Holes.Count; i2++)
									{
										if (polygonSet.Holes[i2].Include(Bounds[i], !slice))
										{
											included = true;
											break;
										}
									}
								}

								if (!included)
								{
									res = true;
									break;
								}
							}
						}
					}
				}
			}

			return res;
		}

		/// <summary>
		/// check if it includes a specified point
		/// </summary>
		/// <param name="p">input point</param>
		/// <returns>true if polygonset includes the point</returns>
		public bool Include(GeoPoint p)
		{
			// Holes are tested first, so a point inside a hole is outside the set even if another
			// bound covers it.
			if (Holes.Count != 0)
			{
				for (int i = 0; i < Holes.Count; i++)
				{
					if (Holes[i].Include(p))
					{
						return false;
					}
				}
			}

			if (Bounds.Count != 0)
			{
				for (int i = 0; i < Bounds.Count; i++)
				{
					if (Bounds[i].Include(p))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// check if it includes a specified line
		/// </summary>
		/// <param name="line">line geometry</param>
		/// <returns>true if polygonset includes the line</returns>
		public bool Include(GeoLine line)
		{
			if (Holes.Count != 0)
			{
				for (int i = 0; i < Holes.Count; i++)
				{
					// Here any contact with a hole, including its border, rules out containment,
					// which is stricter than the point case.
					if (Holes[i].IsIntersect(line, true))
					{
						return false;
					}
				}
			}

			if (Bounds.Count != 0)
			{
				for (int i = 0; i < Bounds.Count; i++)
				{
					if (Bounds[i].Include(line))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// check if it includes a specified polyline
		/// </summary>
		/// <param name="polyline">polyline</param>
		/// <returns>true if polygonset includes the polyline</returns>
		public bool Include(GeoPolyline polyline)
		{
			if (Holes.Count != 0)
			{
				for (int i = 0; i < Holes.Count; i++)
				{
					if (Holes[i].IsIntersect(polyline, true))
					{
						return false;
					}
				}
			}

			if (Bounds.Count != 0)
			{
				for (int i = 0; i < Bounds.Count; i++)
				{
					if (Bounds[i].Include(polyline))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// check if it includes a specified polygon
		/// </summary>
		/// <param name="polygon">input polygon</param>
		/// <param name="slice">true if slice</param>
		/// <returns>true if polygonset includes the polygon</returns>
		public bool Include(GeoPolygon polygon, bool slice)
		{
			if (Holes.Count != 0)
			{
				for (int i = 0; i < Holes.Count; i++)
				{
					if (Holes[i].IsIntersect(polygon, true))
					{
						return false;
					}
				}
			}

			if (Bounds.Count != 0)
			{
				for (int i = 0; i < Bounds.Count; i++)
				{
					if (Bounds[i].Include(polygon, true))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// check if it includes a specified polygonset
		/// </summary>
		/// <param name="polygonSet">input polygonset</param>
		/// <param name="slice">true if slice</param>
		/// <returns>true if polygonset includes the polygonset</returns>
		public bool Include(GeoPolygonSet polygonSet, bool slice)
		{
			if (Holes.Count != 0)
			{
				for (int i = 0; i < Holes.Count; i++)
				{
					if (Holes[i].IsIntersect(polygonSet, true))
					{
						return false;
					}
				}
			}

			if (Bounds.Count != 0)
			{
				for (int i = 0; i < Bounds.Count; i++)
				{
					if (Bounds[i].Include(polygonSet, true))
					{
						return true;
					}
				}
			}

			return false;
		}

		/// <summary>
		/// get the distance from specified point
		/// </summary>
		/// <param name="p">input point</param>
		/// <returns>distance</returns>
		public double Distance(GeoPoint p)
		{
			// -1 marks "no geometry"; callers must tell it apart from a real distance.
			if (Bounds.Count == 0)
			{
				return -1;
			}

			// bound is filled by the containment checks but never read here.
			bool bound = false;

			// in polygon
			if (PtInPolygonSet(p, ref bound))
			{
				// Points inside the filled area, or on a border where PtInPolygonSet counts that
				// as inside, are at distance 0.
				return 0;
			}

			// find distance
			double T = -1;
			bool inside = false;

			if (Holes.Count != 0)
			{
				for (int k = 0; k < Holes.Count; k++)
				{
					if (Holes[k].PtInPolygon(p, ref bound))
					{
						inside = true;
						break;
					}
				}
			}

			// A point inside a hole is measured to the nearest hole ring, otherwise to the nearest
			// bound ring; both use the ring as a polyline, so the distance is to the edge, not to
			// the filled area.
			if (inside)
			{
				double t;

				for (int k = 0; k < Holes.Count; k++)
				{
					t = Holes[k].ConvertToPolyline().Distance(p);
					// T == -1 acts as "unset", so the first distance always replaces it.
					if (T == -1 || T > t)
					{
						T = t;
					}
				}
			}
			else
			{
				double t;

				for (int k = 0; k < Bounds.Count; k++)
				{
					t = Bounds[k].ConvertToPolyline().Distance(p);
					if (T == -1 || T > t)
					{
						T = t;
					}
				}
			}

			return T;
		}

		/// <summary>
		/// get the distance from specified line
		/// </summary>
		/// <param name="line">line</param>
		/// <returns>distance</returns>
		public double Distance(GeoLine line)
		{
			return line.Distance(this);
		}

		/// <summary>
		/// get the distance from specified polyline
		/// </summary>
		/// <param name="polyline">polyline</param>
		/// <returns>distance</returns>
		public double Distance(GeoPolyline polyline)
		{
			if (Bounds.Count != 0)
			{
				double T = -1;
				double t;

				for (int i = 0; i < Bounds.Count; i++)
				{
					t = Bounds[i].Distance(polyline);
					if (T == -1 || T > t)
					{
						T = t;
					}
				}

				return T;
			}

			// An empty set returns 0 here, unlike the point and polygonset overloads, which return
			// -1.
			return 0;
		}

		/// <summary>
		/// get the distance from specified polygon
		/// </summary>
		/// <param name="polygon">polygon</param>
		/// <returns>distance</returns>
		public double Distance(GeoPolygon polygon)
		{
			double T = -1;
			double t;

			for (int i = 0; i < Bounds.Count; i++)
			{
				t = Bounds[i].Distance(polygon);
				if (T == -1 || T > t)
				{
					T = t;
				}
			}

			// With no bounds the loop never runs and -1 is returned; holes are not considered.
			return T;
		}

		/// <summary>
		/// get the distance from specified polygonset
		/// </summary>
		/// <param name="polygonSet">polygonser</param>
		/// <returns>distance</returns>
		public double Distance(GeoPolygonSet polygonSet)
		{
			double T = -1;

			if (Bounds.Count != 0)
			{
				double t;

				for (int i = 0; i < Bounds.Count; i++)
				{
					if (polygonSet.Bounds.Count != 0)
					{
						for (int ii = 0; ii < polygonSet.Bounds.Count; ii++)
						{
							t = Bounds[i].Distance(polygonSet.Bounds[ii]);
							if (T == -1 || T > t)
							{
								T = t;
							}
						}
					}
				}
			}

			// -1 when either set has no bounds; holes of both sets are ignored.
			return T;
		}

		/// <summary>
		/// check if the point is within the polygonset
		/// </summary>
		/// <param name="p">input point</param>
		/// <param name="bound">true if the point is on the bounds</param>
		/// <returns>true if the point is within it</returns>
		public bool PtInPolygonSet(GeoPoint p, ref bool bound)
		{
			bool inside = false;

			if (Bounds.Count != 0)
			{
				for (int i = 0; i < Bounds.Count; i++)
				{
					// in polygon
					if (Bounds[i].PtInPolygon(p, ref bound))
					{
						inside = true;
						if (Holes.Count == 0)
						{
							break;
						}

						// A separate flag keeps hole tests from overwriting the caller's bound
						// result.
						bool b = false;

						for (int j = 0; j < Holes.Count; j++)
						{
							if (Holes[j].PtInPolygon(p, ref b))
							{
								inside = false;
								break;
							}
						}

						break;
					}
				}
			}

			return inside;
		}

		/// <summary>
		/// For each hole, the index of the bound that holds its first vertex, or 0 when none does.
		/// </summary>
		internal int[] GetHoleOwners()
		{
			int[] owners = new int[Holes.Count];
			for (int h = 0; h < Holes.Count; h++)
			{
				bool onBound = false;
				for (int b = 0; Holes[h].Count > 0 && b < Bounds.Count; b++)
				{
					if (Bounds[b].PtInPolygon(Holes[h][0], ref onBound))
					{
						owners[h] = b;
						break;
					}
				}
			}
			return owners;
		}

		/// <summary>
		/// offset all points in the polygon set
		/// </summary>
		/// <param name="p">offset vector</param>
		public void Offset(GeoPoint p)
		{
			if (Bounds.Count != 0)
			{
				for (int i = 0; i < Bounds.Count; i++)
				{
					Bounds[i].Offset(p);
				}
			}

			if (Holes.Count != 0)
			{
				for (int i = 0; i < Holes.Count; i++)
				{
					Holes[i].Offset(p);
				}
			}
		}

		/// <summary>
		/// create polygonset that is made by offsetting all contours
		/// </summary>
		/// <param name="distance">distance</param>
		/// <param name="polygonSet">out polygonset</param>
		/// <returns>true if succeeded to create a polygonset</returns>
		public bool MakeBuffer(double distance, out GeoPolygonSet polygonSet)
		{
			bool res = true;

			// Starts from a copy of this set, so the buffers are joined onto the original area
			// rather than replacing it.
			polygonSet = new GeoPolygonSet(this);

			if (Bounds.Count != 0)
			{
				int i;
				GeoPolygonSet tmp = new GeoPolygonSet();
				GeoPolygonSet polysetTmp = new GeoPolygonSet();

				for (i = 0; i < Bounds.Count; i++)
				{
					// Each ring is buffered as an open polyline, then ORed in. A failure sets res
					// to false but does not stop the loop.
					if (!Bounds[i].ConvertToPolyline().MakeBuffer(distance, out tmp, true) || !polygonSet.CombinPolygonSet(tmp, out polysetTmp, GEO_CB_TYPE.OR))
					{
						res = false;
					}

					// Copies even after a failed step, so the result may hold a partial or stale
					// union.
					polygonSet.CopyFrom(polysetTmp);
				}
			}

			if (Holes.Count != 0)
			{
				int i;

				GeoPolygonSet tmp = new GeoPolygonSet();
				GeoPolygonSet polysetTmp = new GeoPolygonSet();

				for (i = 0; i < Holes.Count; i++)
				{
					if (!Holes[i].ConvertToPolyline().MakeBuffer(distance, out tmp, true) || !polygonSet.CombinPolygonSet(tmp, out polysetTmp, GEO_CB_TYPE.OR))
					{
						res = false;
					}

					// Assigns the reference where the bounds loop copies; polysetTmp is freshly
					// produced by each combine, so the two behave the same.
					polygonSet = polysetTmp;
				}
			}

			return res;
		}

		/// <summary>
		/// convert input geojson string to data
		/// </summary>
		/// <param name="json">input geojson </param>
		/// <returns>true if succeeded to convert</returns>
		public bool FromGeoJson(string json)
		{
			bool res = true;

			try
			{
				// Parse errors surface only as GeoException; any other exception propagates to the
				// caller.
				Utility.ToPolygonSet(json, this);
			}
			catch (GeoException)
			{
				res = false;
			}

			return res;
		}

		/// <summary>
		/// convert to geojson string
		/// </summary>
		/// <returns>geojson string</returns>
		public string ToGeoJson(bool includeZ = false)
		{
			return Utility.ToGeoJson(this, includeZ);
		}

		/// <summary>
		/// convert file data to polygonset
		/// </summary>
		/// <param name="filePath">input file path</param>
		/// <returns>true if cuceeeded to conver the file to polygonset</returns>
		public bool FromFile(string filePath)
		{
			bool res = false;

			try
			{
				System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read);
				System.IO.BinaryReader br2 = new System.IO.BinaryReader(fs);

				// Reads the whole file into memory; the int conversion throws for files over 2 GB,
				// and that exception is caught below.
				byte[] point = br2.ReadBytes(Convert.ToInt32(fs.Length));
				// A truncated or malformed file makes FromBlob return 0, and that gives false.
				int size = FromBlob(point);

				br2.Close();
				fs.Close();

				res = size > 0;
			}
			catch (Exception e)
			{
				System.Diagnostics.Debug.Print(e.Message);
			}

			return res;
		}

		/// <summary>
		/// save polygonset to file
		/// </summary>
		/// <param name="filePath">file path</param>
		/// <returns>true if cuceeeded to save the polygonset to file</returns>
		public bool ToFile(string filePath)
		{
			bool res = false;

			try
			{
				// OpenOrCreate does not truncate, so SetLength(0) is needed or leftover bytes from
				// a longer old file would remain.
				System.IO.FileStream fs = new System.IO.FileStream(filePath, System.IO.FileMode.OpenOrCreate, System.IO.FileAccess.Write, System.IO.FileShare.None);

				//  Truncate the file before the write.
				fs.SetLength(0);

				//  Seek to the beginning of the file.
				fs.Seek(0, System.IO.SeekOrigin.Begin);

				System.IO.BinaryWriter br = new System.IO.BinaryWriter(fs);

				byte[] blob = ToBlob();

				br.Write(blob);

				br.Close();
				fs.Close();

				res = true;
			}
			catch (Exception e)
			{
				System.Diagnostics.Debug.Print(e.Message);
			}

			return res;
		}

		/// <summary>
		/// convert to blob
		/// </summary>
		/// <returns>blob array</returns>
		public byte[] ToBlob()
		{
			// Layout: int32 bound count, each bound's blob, int32 hole count, each hole's blob.
			// BitConverter uses the machine's byte order.
			List<byte> vt = new List<byte>();

			// bounds
			vt.AddRange(BitConverter.GetBytes(Bounds.Count));

			for (int i = 0; i < Bounds.Count; i++)
			{
				vt.AddRange(Bounds[i].ToBlob());
			}

			// holes
			vt.AddRange(BitConverter.GetBytes(Holes.Count));

			for (int i = 0; i < Holes.Count; i++)
			{
				vt.AddRange(Holes[i].ToBlob());
			}

			return vt.ToArray();
		}

		/// <summary>
		/// convert from blob
		/// </summary>
		/// <param name="blob">input blob array</param>
		/// <param name="startindex">start index</param>
		/// <returns>translated length</returns>
		public int FromBlob(byte[] blob, int startindex = 0)
		{
			// On a failure the method returns 0, while Bounds or Holes may already be partly
			// filled.
			int res_index = startindex;

			try
			{
				// bounds
				int num = BitConverter.ToInt32(blob, startindex);
				startindex += 4;

				Bounds.Clear();

				for (int i = 0; i < num; i++)
				{
					GeoPolygon polygon = new GeoPolygon();
					// Each polygon reports its own consumed length, which moves the read cursor
					// forward.
					int size = polygon.FromBlob(blob, startindex);
					if (size == 0)
					{
						return 0;
					}
					startindex += size;
					Bounds.Add(polygon);
				}

				// holes
				num = BitConverter.ToInt32(blob, startindex);
				startindex += 4;

				Holes.Clear();

				for (int i = 0; i < num; i++)
				{
					GeoPolygon polygon = new GeoPolygon();
					int size = polygon.FromBlob(blob, startindex);
					if (size == 0)
					{
						return 0;
					}
					startindex += size;
					Holes.Add(polygon);
				}

				// Converts the absolute cursor into the number of bytes consumed from the starting
				// index.
				res_index = startindex - res_index;
			}
			catch (Exception e)
			{
				System.Diagnostics.Debug.Print(e.Message);
				res_index = 0;
			}

			return res_index;
		}

		/// <summary>
		/// decimate points and make a simple polyline
		/// </summary>
		/// <param name="maxErr">max error</param>
		/// <param name="checkIntersection">true if check the result to make no interseciton between layers</param>
		/// <returns>number of points after decimation</returns>
		public int Simplify(double maxErr, bool checkIntersection = true)
		{
			// checkIntersection is not passed on; the simplify engine always gets only maxErr.
			CSimplifyEngine.Simplify(this, maxErr);

			return PointCount;
		}
	}
}
