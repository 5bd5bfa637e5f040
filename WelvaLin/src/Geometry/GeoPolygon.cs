using System;
using System.Collections.Generic;
using System.IO;

namespace WelvaLin.Geometry
{
	/// <summary>
	/// The vertices are kept open, with no repeated closing point, and are clockwise when set
	/// through SetGeoData. Edge i runs from vertex i to vertex (i+1) mod Count.
	/// </summary>
	public class GeoPolygon : Geo
	{
		public List<GeoPoint> Buffer = new List<GeoPoint>();

		public override GEO_TYPE Type
		{
			get
			{
				return GEO_TYPE.POLYGON;
			}
		}

		public int Count
		{
			get
			{
				return this.Buffer.Count;
			}
		}

		/// <summary>
		/// An empty polygon returns a default boundary, since the extents are only set from the
		/// first vertex on.
		/// </summary>
		public GeoBoundary Boundary
		{
			get
			{
				GeoBoundary result = new GeoBoundary();
				for (int i = 0; i < this.Buffer.Count; i++)
				{
					if (i == 0)
					{
						result.west = (result.east = this.Buffer[i].x);
						result.north = (result.south = this.Buffer[i].y);
					}
					else
					{
						if (this.Buffer[i].x < result.west)
						{
							result.west = this.Buffer[i].x;
						}
						if (this.Buffer[i].y < result.south)
						{
							result.south = this.Buffer[i].y;
						}
						if (this.Buffer[i].x > result.east)
						{
							result.east = this.Buffer[i].x;
						}
						if (this.Buffer[i].y > result.north)
						{
							result.north = this.Buffer[i].y;
						}
					}
				}
				return result;
			}
		}

		/// <summary>
		/// This is the plain average of the vertices, not the area centroid. An empty polygon
		/// yields a default point.
		/// </summary>
		public GeoPoint Center
		{
			get
			{
				GeoPoint geoPoint = new GeoPoint();
				if (this.Buffer.Count > 0)
				{
					for (int i = 0; i < this.Buffer.Count; i++)
					{
						geoPoint.x += this.Buffer[i].x;
						geoPoint.y += this.Buffer[i].y;
					}
					geoPoint.x /= (double)this.Buffer.Count;
					geoPoint.y /= (double)this.Buffer.Count;
				}
				return geoPoint;
			}
		}

		public GeoPolygon()
		{
		}

		public GeoPolygon(GeoPolygon polygon)
		{
			this.SetGeoData(polygon.Buffer);
		}

		public GeoPolygon(List<GeoPoint> buffer)
		{
			this.SetGeoData(buffer);
		}

		public GeoPoint this[int index]
		{
			get
			{
				return this.Buffer[index];
			}
			set
			{
				this.Buffer[index] = value;
			}
		}

		/// <summary>
		/// Returns the turn from (from - a) to (to - a) in degrees, normalised to (-180, 180]. Both
		/// ±180 map to +180. A PolarAngle of -1 marks a degenerate vector and is also answered with
		/// 180.
		/// </summary>
		private double SignedAngle(GeoPoint a, GeoPoint from, GeoPoint to)
		{
			GeoPoint geoPoint = from - a;
			GeoPoint geoPoint2 = to - a;
			double polarAngle = geoPoint.PolarAngle;
			double polarAngle2 = geoPoint2.PolarAngle;
			if ((polarAngle == -1.0) || (polarAngle2 == -1.0))
			{
				return 180.0;
			}
			double num = polarAngle2 - polarAngle;
			if ((num == 180.0) || (num == -180.0))
			{
				return 180.0;
			}
			if (num < -180.0)
			{
				return num + 360.0;
			}
			if (num > 180.0)
			{
				return num - 360.0;
			}
			return num;
		}

		/// <summary>
		/// One pass of edge-by-edge clipping. Vertices not on the LEFT of e are kept, and a
		/// crossing point is inserted wherever an edge changes side. Because outlines are stored
		/// clockwise, this keeps the inner side of e. The pass fails when fewer than 3 points
		/// survive.
		/// </summary>
		private bool ClipPolygonToLine(GeoPolygon s, GeoLine e, GeoPolygon result)
		{
			List<GeoPoint> list = new List<GeoPoint>();
			GeoPoint geoPoint = new GeoPoint();
			for (int i = 0; i < s.Count; i++)
			{
				GeoPoint geoPoint2 = s[i];
				GeoPoint geoPoint3 = s[(i + 1) % s.Count];
				bool flag = e.Classify(geoPoint2) != GEO_STATUS.LEFT;
				bool flag2 = e.Classify(geoPoint3) != GEO_STATUS.LEFT;
				// geoPoint is only refreshed when the edge changes side. The two mixed branches
				// below rely on it holding this edge's crossing.
				if (flag != flag2)
				{
					GeoLine line = new GeoLine(geoPoint2, geoPoint3);
					e.Intersect(line, geoPoint, false);
				}
				if (flag && flag2)
				{
					list.Add(new GeoPoint(geoPoint3));
				}
				else if (flag && !flag2)
				{
					// This skips a crossing that coincides with the start vertex, so no point is
					// duplicated.
					if (geoPoint2 != geoPoint)
					{
						list.Add(new GeoPoint(geoPoint));
					}
				}
				else if (flag || flag2)
				{
					list.Add(new GeoPoint(geoPoint));
					if (geoPoint3 != geoPoint)
					{
						list.Add(new GeoPoint(geoPoint3));
					}
				}
			}
			if (list.Count >= 3)
			{
				result.SetGeoData(list);
				return true;
			}
			return false;
		}

		public void CopyFrom(GeoPolygon polygon)
		{
			Utility.Copy(this.Buffer, polygon.Buffer);
		}

		public void CopyFrom(List<GeoPoint> buffer)
		{
			Utility.Copy(this.Buffer, buffer);
		}

		public void RemoveAll()
		{
			this.Buffer.Clear();
		}

		/// <summary>
		/// Stores the outline clockwise and open: counter-clockwise input is copied in reverse, and
		/// a closing point equal to the first is dropped. Input with fewer than 3 points returns
		/// false and leaves Buffer as it was. Input that is 3 points only because it is closed ends
		/// with Buffer cleared.
		/// </summary>
		public bool SetGeoData(List<GeoPoint> buffer)
		{
			if (buffer.Count >= 3)
			{
				this.Buffer.Clear();
				if (Utility.IsClockwise(buffer))
				{
					Utility.Copy(this.Buffer, buffer);
				}
				else
				{
					for (int i = buffer.Count - 1; i >= 0; i--)
					{
						this.Buffer.Add(new GeoPoint(buffer[i]));
					}
				}
				// A closed triangle of 4 points becomes 3 points here, which still passes the
				// check below. A closed 3-point input drops to 2 and is rejected.
				if (this.Buffer[0] == this.Buffer[this.Buffer.Count - 1])
				{
					this.Buffer.RemoveAt(this.Buffer.Count - 1);
				}
				if (this.Buffer.Count >= 3)
				{
					return true;
				}
				this.Buffer.Clear();
				return false;
			}
			return false;
		}

		/// <summary>
		/// Even-odd ray casting toward +x. A point on any edge, within Utility.ErrorRange, returns
		/// true at once with inBound set. Fewer than 3 vertices always count as outside.
		/// </summary>
		public bool PtInPolygon(GeoPoint p, ref bool inBound)
		{
			inBound = false;
			if (this.Buffer.Count < 3)
			{
				return false;
			}
			int num = 0;
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				GeoPoint geoPoint = this.Buffer[i];
				GeoPoint geoPoint2 = this.Buffer[(i + 1) % this.Buffer.Count];
				// Zero-length edges are skipped. Such an edge could never straddle p.y anyway.
				if (geoPoint.x != geoPoint2.x || geoPoint.y != geoPoint2.y)
				{
					if (this.IsPointOnLineSegment(p, geoPoint, geoPoint2, Utility.ErrorRange))
					{
						inBound = true;
						return true;
					}
					// The straddle test requires the two y values to lie on opposite sides of p.y,
					// so the divisor geoPoint.y - geoPoint2.y is never zero here.
					if (geoPoint2.y > p.y != geoPoint.y > p.y && p.x < (geoPoint.x - geoPoint2.x) * (p.y - geoPoint2.y) / (geoPoint.y - geoPoint2.y) + geoPoint2.x)
					{
						num++;
					}
				}
			}
			return num % 2 == 1;
		}

		/// <summary>
		/// The cross product must be within errorRange, which keeps the point on the infinite line.
		/// The dot product must then fall in [0, |p2-p1|²], which keeps it between the two ends.
		/// The tolerance is on the cross product, so it scales with the edge length rather than
		/// being a plain distance.
		/// </summary>
		private bool IsPointOnLineSegment(GeoPoint point, GeoPoint p1, GeoPoint p2, double errorRange)
		{
			if (Math.Abs((point.y - p1.y) * (p2.x - p1.x) - (point.x - p1.x) * (p2.y - p1.y)) > errorRange)
			{
				return false;
			}
			double num = (point.x - p1.x) * (p2.x - p1.x) + (point.y - p1.y) * (p2.y - p1.y);
			if (num < 0.0)
			{
				return false;
			}
			double num2 = Math.Pow(p2.x - p1.x, 2.0) + Math.Pow(p2.y - p1.y, 2.0);
			if (num > num2)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// Shoelace formula applied to a copy shifted so the vertex average sits at the origin. The
		/// shift keeps the cross products small when coordinates are large. Example: the square
		/// (0,0),(1,0),(1,1),(0,1) is shifted by (-0.5,-0.5), and the terms sum to ±2, giving an
		/// area of 1.
		/// </summary>
		public double GetArea()
		{
			GeoPolygon geoPolygon = new GeoPolygon(this);
			GeoPoint center = geoPolygon.Center;
			center.x = -center.x;
			center.y = -center.y;
			geoPolygon.Offset(center);
			double num = 0.0;
			for (int i = 0; i < geoPolygon.Buffer.Count; i++)
			{
				int index = (i + 1) % geoPolygon.Buffer.Count;
				num += geoPolygon.Buffer[i].x * geoPolygon.Buffer[index].y - geoPolygon.Buffer[index].x * geoPolygon.Buffer[i].y;
			}
			// Abs makes the result independent of the winding order.
			return Math.Abs(num) / 2.0;
		}

		public bool IsConvex()
		{
			GeoLine geoLine = new GeoLine();
			GeoPoint geoPoint = new GeoPoint();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				geoLine.From.CopyFrom(this.Buffer[i]);
				geoLine.To.CopyFrom(this.Buffer[(i + 1) % this.Buffer.Count]);
				geoPoint.CopyFrom(this.Buffer[(i + 2) % this.Buffer.Count]);
				if (geoLine.Classify(geoPoint) == GEO_STATUS.LEFT)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// For each edge containing p, this collects the neighbouring vertices on either side of p.
		/// p at an edge's end is counted once, from the following edge. The return value is the
		/// number of pairs found.
		/// </summary>
		protected int GetTrianglePair(GeoPoint p, List<GeoPoint> prePoints, List<GeoPoint> nextPoints)
		{
			prePoints.Clear();
			nextPoints.Clear();
			if (this.Buffer.Count < 2)
			{
				return 0;
			}
			GeoLine geoLine = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				int num = (i + 1) % this.Buffer.Count;
				geoLine.From.CopyFrom(this.Buffer[i]);
				geoLine.To.CopyFrom(this.Buffer[num]);
				if (geoLine.PtInsideLine(p))
				{
					if (p == geoLine.From)
					{
						int index = (i - 1 + this.Buffer.Count) % this.Buffer.Count;
						prePoints.Add(new GeoPoint(this.Buffer[index]));
						nextPoints.Add(new GeoPoint(this.Buffer[num]));
					}
					else if (p != geoLine.To)
					{
						prePoints.Add(new GeoPoint(geoLine.From));
						nextPoints.Add(new GeoPoint(geoLine.To));
					}
				}
			}
			return prePoints.Count;
		}

		/// <summary>
		/// Valid means at least 3 vertices, clockwise order, and no edge crossing a non-adjacent
		/// edge. errPoint receives the first offending crossing.
		/// </summary>
		public bool IsGood(out GeoPoint errPoint)
		{
			errPoint = new GeoPoint();
			if (this.Buffer.Count < 3)
			{
				return false;
			}
			if (!Utility.IsClockwise(this.Buffer))
			{
				return false;
			}
			GeoLine geoLine = new GeoLine();
			GeoLine geoLine2 = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				int num = (i + 1) % this.Buffer.Count;
				geoLine.From.CopyFrom(this.Buffer[i]);
				geoLine.To.CopyFrom(this.Buffer[num]);
				for (int j = 0; j < this.Buffer.Count; j++)
				{
					int num2 = (j + 1) % this.Buffer.Count;
					geoLine2.From.CopyFrom(this.Buffer[j]);
					geoLine2.To.CopyFrom(this.Buffer[num2]);
					// Adjacent edges share a vertex by construction, so those pairs are skipped.
					if (i != j && i != num2 && num != j)
					{
						GeoPoint interPoint = new GeoPoint();
						if (geoLine.IsIntersect(geoLine2, true, interPoint, false))
						{
							bool flag = false;
							// A crossing that lies inside both edges is always a fault. A crossing
							// at a vertex is a fault only when a small triangle around that vertex
							// overlaps the other edge.
							if (interPoint != geoLine.From && interPoint != geoLine.To && interPoint != geoLine2.From && interPoint != geoLine2.To)
							{
								flag = true;
							}
							else if ((interPoint == geoLine.From || interPoint == geoLine.To) && interPoint != geoLine2.From && interPoint != geoLine2.To)
							{
								GeoPolygon geoPolygon = new GeoPolygon();
								List<GeoPoint> list = new List<GeoPoint>();
								if (interPoint == geoLine.From)
								{
									int index = (i - 1 + this.Buffer.Count) % this.Buffer.Count;
									list.Add(new GeoPoint(this.Buffer[index]));
									list.Add(new GeoPoint(geoLine.From));
									list.Add(new GeoPoint(geoLine.To));
								}
								else
								{
									list.Add(new GeoPoint(geoLine.From));
									list.Add(new GeoPoint(geoLine.To));
									int index2 = (num + 1) % this.Buffer.Count;
									list.Add(new GeoPoint(this.Buffer[index2]));
								}
								geoPolygon.SetGeoData(list);
								if (geoPolygon.IsIntersect(geoLine2, false))
								{
									flag = true;
								}
							}
							else if (interPoint != geoLine.From && interPoint != geoLine.To && (interPoint == geoLine2.From || interPoint == geoLine2.To))
							{
								GeoPolygon geoPolygon2 = new GeoPolygon();
								List<GeoPoint> list2 = new List<GeoPoint>();
								if (interPoint == geoLine2.From)
								{
									int index3 = (j - 1 + this.Buffer.Count) % this.Buffer.Count;
									list2.Add(new GeoPoint(this.Buffer[index3]));
									list2.Add(new GeoPoint(geoLine2.From));
									list2.Add(new GeoPoint(geoLine2.To));
								}
								else
								{
									list2.Add(new GeoPoint(geoLine2.From));
									list2.Add(new GeoPoint(geoLine2.To));
									int index4 = (num2 + 1) % this.Buffer.Count;
									list2.Add(new GeoPoint(this.Buffer[index4]));
								}
								geoPolygon2.SetGeoData(list2);
								if (geoPolygon2.IsIntersect(geoLine, false))
								{
									flag = true;
								}
							}
							else
							{
								List<GeoPoint> list3 = new List<GeoPoint>();
								List<GeoPoint> list4 = new List<GeoPoint>();
								// Here the crossing is a vertex of both edges. It is a fault only
								// when the two vertex wedges at that point overlap with positive
								// area. A vertex touched by other than exactly two edge pairs is a
								// fault.
								if (this.GetTrianglePair(interPoint, list3, list4) == 2)
								{
									GeoPolygon geoPolygon3 = new GeoPolygon();
									GeoPolygon geoPolygon4 = new GeoPolygon();
									List<GeoPoint> list5 = new List<GeoPoint>();
									list5.Add(new GeoPoint(list3[0]));
									list5.Add(new GeoPoint(interPoint));
									list5.Add(new GeoPoint(list4[0]));
									geoPolygon3.SetGeoData(list5);
									List<GeoPoint> list6 = new List<GeoPoint>();
									list6.Add(new GeoPoint(list3[1]));
									list6.Add(new GeoPoint(interPoint));
									list6.Add(new GeoPoint(list4[1]));
									geoPolygon4.SetGeoData(list6);
									GeoPolygonSet geoPolygonSet;
									if (geoPolygon3.CombinPolygon(geoPolygon4, out geoPolygonSet, GEO_CB_TYPE.AND) && geoPolygonSet.GetArea() > 0.0)
									{
										flag = true;
									}
								}
								else
								{
									flag = true;
								}
							}
							if (flag)
							{
								errPoint.CopyFrom(interPoint);
								return false;
							}
						}
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Parametric clip of s against this polygon. num is the latest entering parameter and num2
		/// the earliest leaving one, both starting at [0,1]. The segment survives only while num
		/// &lt;= num2. When result is null, only the test is performed.
		/// </summary>
		public bool ClipLine(GeoLine s, GeoLine result)
		{
			double num = 0.0;
			double num2 = 1.0;
			double num3 = 0.0;
			GeoPoint rhs = s.To - s.From;
			GeoLine geoLine = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				geoLine.From.CopyFrom(this.Buffer[i]);
				geoLine.To.CopyFrom(this.Buffer[(i + 1) % this.Buffer.Count]);
				GEO_STATUS geo_STATUS = s.Intersect(geoLine, ref num3);
				GEO_STATUS geo_STATUS2 = geo_STATUS;
				// When s is parallel to this edge, s is either wholly on the outer side, so it is
				// rejected, or it puts no limit on the parameters.
				if (geo_STATUS2 != GEO_STATUS.SKEW_NO_CROSS && geo_STATUS2 != GEO_STATUS.SKEW_CROSS)
				{
					if (geoLine.Classify(s.From) == GEO_STATUS.LEFT)
					{
						return false;
					}
				}
				else
				{
					GeoLine geoLine2 = new GeoLine(geoLine);
					geoLine2.Rot();
					// The rotated edge gives its normal. The sign of the dot product with the
					// direction of s decides whether the crossing is an entry, which raises the
					// lower bound, or an exit, which lowers the upper bound.
					if (Utility.DotProduct(geoLine2.To - geoLine2.From, rhs) > 0.0)
					{
						if (num3 > num)
						{
							num = num3;
						}
					}
					else if (num3 < num2)
					{
						num2 = num3;
					}
				}
			}
			if (num <= num2)
			{
				if (result != null)
				{
					result.From.CopyFrom(s.GetPoint(num));
					result.To.CopyFrom(s.GetPoint(num2));
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Clips s against every edge of this polygon in turn. Any pass that leaves fewer than 3
		/// points fails the whole clip, and result is not written in that case.
		/// </summary>
		public bool ClipPolygon(GeoPolygon s, GeoPolygon result)
		{
			GeoPolygon geoPolygon = new GeoPolygon(s);
			GeoPolygon geoPolygon2 = new GeoPolygon();
			bool result2 = true;
			GeoLine e = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				e.From.CopyFrom(this.Buffer[i]);
				e.To.CopyFrom(this.Buffer[(i + 1) % this.Buffer.Count]);
				if (this.ClipPolygonToLine(geoPolygon, e, geoPolygon2))
				{
					geoPolygon = geoPolygon2;
				}
				else
				{
					result2 = false;
					break;
				}
			}
			if (result2)
			{
				if (result != null)
				{
					result.CopyFrom(geoPolygon);
				}
				return true;
			}
			return false;
		}

		public bool IsIntersect(GeoLine line, bool slice)
		{
			GeoPolyline p = new GeoPolyline(line);
			return this.IsIntersect(p, slice);
		}

		public bool IsIntersect(GeoPolyline polyline, bool slice)
		{
			GeoPolyline geoPolyline = this.ConvertToPolyline();
			bool flag = false;
			if (geoPolyline.IsIntersect(polyline, true) || this.PtInPolygon(polyline[0], ref flag))
			{
				return true;
			}
			return false;
		}

		/// <summary>
		/// The bounding boxes are inflated by 0.0001 so outlines that only touch still reach the
		/// edge tests. With slice set, any shared point counts as an intersection. Without it, only
		/// overlap of the interiors counts.
		/// </summary>
		public bool IsIntersect(GeoPolygon p, bool slice)
		{
			GeoBoundary boundary = this.Boundary;
			boundary.Inflate(0.0001, 0.0001);
			GeoBoundary boundary2 = p.Boundary;
			boundary2.Inflate(0.0001, 0.0001);
			if (!boundary.IntersectRect(boundary2))
			{
				return false;
			}
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				GeoLine geoLine = new GeoLine(this.Buffer[i], this.Buffer[(i + 1) % this.Buffer.Count]);
				for (int j = 0; j < p.Buffer.Count; j++)
				{
					GeoLine geoLine2 = new GeoLine(p.Buffer[j], p.Buffer[(j + 1) % p.Buffer.Count]);
					GeoPoint geoPoint = new GeoPoint();
					GEO_STATUS geo_STATUS = GEO_STATUS.PARALLEL;
					if (geoLine.Intersect(geoLine2, geoPoint, ref geo_STATUS, true, false))
					{
						if (slice)
						{
							return true;
						}
						if (geo_STATUS != GEO_STATUS.COLLINEAR)
						{
							// For a crossing at a vertex, the edge midpoint is tested strictly
							// inside the other polygon. This tells overlap apart from touching.
							bool flag = geoPoint == geoLine.From || geoPoint == geoLine.To;
							bool flag2 = geoPoint == geoLine2.From || geoPoint == geoLine2.To;
							if (!flag && !flag2)
							{
								return true;
							}
							if (flag)
							{
								bool flag3 = false;
								if (p.PtInPolygon(geoLine.Center, ref flag3) && !flag3)
								{
									return true;
								}
							}
							if (flag2)
							{
								bool flag4 = false;
								if (this.PtInPolygon(geoLine2.Center, ref flag4) && !flag4)
								{
									return true;
								}
							}
						}
					}
				}
			}
			// This stays true only when every vertex of each polygon lies on the other's boundary,
			// as with identical outlines, which then count as intersecting.
			bool flag5 = true;
			for (int k = 0; k < p.Count; k++)
			{
				bool flag6 = false;
				if (this.PtInPolygon(p.Buffer[k], ref flag6) && (slice || !flag6))
				{
					return true;
				}
				flag5 &= flag6;
			}
			for (int l = 0; l < this.Count; l++)
			{
				bool flag7 = false;
				if (p.PtInPolygon(this.Buffer[l], ref flag7) && (slice || !flag7))
				{
					return true;
				}
				flag5 &= flag7;
			}
			return flag5;
		}

		public bool IsIntersect(GeoPolygonSet polygonSet, bool slice)
		{
			GeoPolygonSet geoPolygonSet = new GeoPolygonSet();
			geoPolygonSet.Bounds.Add(new GeoPolygon(this));
			return geoPolygonSet.IsIntersect(polygonSet, slice);
		}

		public bool CombinPolygon(GeoPolygon polygon, out GeoPolygonSet polygonSet, GEO_CB_TYPE combinType)
		{
			CPolygonSetCombineEngine.COMBINE_OP op = CPolygonSetCombineEngine.COMBINE_OP.AND;
			switch (combinType)
			{
			case GEO_CB_TYPE.OR:
				op = CPolygonSetCombineEngine.COMBINE_OP.OR;
				break;
			case GEO_CB_TYPE.SUBDST:
				op = CPolygonSetCombineEngine.COMBINE_OP.SUBDST;
				break;
			case GEO_CB_TYPE.SUBSRC:
				op = CPolygonSetCombineEngine.COMBINE_OP.SUBSRC;
				break;
			}
			return CPolygonSetCombineEngine.Combine(0.0, op, this, polygon, out polygonSet);
		}

		public bool SplitBy(GeoLine line, List<GeoPolygon> rightAnser, List<GeoPolygon> leftAnser)
		{
			return this.SplitBy(new GeoPolyline(line), rightAnser, leftAnser);
		}

		protected int SearchEdgeWithFirstPointHaveConstValue(List<GeoLine> edges, GeoPoint p)
		{
			for (int i = 0; i < edges.Count; i++)
			{
				if (edges[i].From == p)
				{
					return i;
				}
			}
			return -1;
		}

		/// <summary>
		/// For a polyline that starts strictly inside, this finds its first crossing with the
		/// outline and sets removeCount to the index of the segment holding it. A ray is then cast
		/// from that crossing back through the start. retP becomes the nearest boundary hit on the
		/// ray, pushed outward past the boundary.
		/// </summary>
		protected bool CorrectHead(GeoPolyline polyline, GeoPoint retP, ref bool headHaveInter, ref GeoPoint interP, ref long removeCount)
		{
			headHaveInter = false;
			removeCount = 0L;
			bool flag = false;
			if (!this.PtInPolygon(polyline[0], ref flag) || flag)
			{
				return false;
			}
			GeoLine geoLine = new GeoLine();
			GeoLine geoLine2 = new GeoLine();
			GeoPoint geoPoint = new GeoPoint();
			List<GeoPoint> list = new List<GeoPoint>();
			int i;
			for (i = 0; i < polyline.Count - 1; i++)
			{
				geoLine.From.CopyFrom(polyline[i]);
				geoLine.To.CopyFrom(polyline[i + 1]);
				list.Clear();
				for (int j = 0; j < this.Buffer.Count; j++)
				{
					int num = (j + 1) % this.Buffer.Count;
					geoLine2.From.CopyFrom(this.Buffer[j]);
					geoLine2.To.CopyFrom(this.Buffer[num]);
					if (geoLine.IsIntersect(geoLine2, true, geoPoint, false))
					{
						list.Add(new GeoPoint(geoPoint));
					}
				}
				if (list.Count != 0)
				{
					int segIndex = i;
					if (list.Count > 1)
					{
						// This reuses i, so the segment index is saved beforehand for removeCount.
						for (i = 0; i < list.Count - 1; i++)
						{
							for (int j = i + 1; j < list.Count; j++)
							{
								if (polyline[0].Distance(list[i]) > polyline[0].Distance(list[j]))
								{
									GeoPoint value = list[i];
									list[i] = list[j];
									list[j] = value;
								}
							}
						}
					}
					geoPoint.CopyFrom(list[0]);
					interP.CopyFrom(list[0]);
					removeCount = (long)segIndex;
					headHaveInter = true;
					break;
				}
			}
			if (!headHaveInter)
			{
				geoPoint.CopyFrom(polyline[1]);
				interP.CopyFrom(polyline[1]);
			}
			geoLine.From.CopyFrom(geoPoint);
			geoLine.To.CopyFrom(polyline[0]);
			list.Clear();
			for (int k = 0; k < this.Buffer.Count; k++)
			{
				int num2 = (k + 1) % this.Buffer.Count;
				geoLine2.From.CopyFrom(this.Buffer[k]);
				geoLine2.To.CopyFrom(this.Buffer[num2]);
				GEO_STATUS geo_STATUS = geoLine.Intersect(geoLine2, geoPoint, false);
				GEO_STATUS geo_STATUS2 = geo_STATUS;
				if (geo_STATUS2 != GEO_STATUS.COLLINEAR && geo_STATUS2 != GEO_STATUS.PARALLEL)
				{
					if (geoLine2.PtInsideLine(geoPoint))
					{
						list.Add(new GeoPoint(geoPoint));
					}
				}
			}
			if (list.Count != 0)
			{
				double polarAngle = (geoLine.To - geoLine.From).PolarAngle;
				for (i = list.Count - 1; i >= 0; i--)
				{
					double num3 = (list[i] - geoLine.From).PolarAngle;
					double num4;
					for (num4 = polarAngle - num3; num4 < -180.0; num4 += 360.0)
					{
					}
					while (num4 > 180.0)
					{
						num4 -= 360.0;
					}
					// Hits more than 10° off the ray direction are dropped, which keeps only
					// points roughly ahead of the start.
					if (Math.Abs(num4) > 10.0)
					{
						list.RemoveAt(i);
					}
				}
				if (list.Count > 1)
				{
					for (i = 0; i < list.Count - 1; i++)
					{
						for (int j = i + 1; j < list.Count; j++)
						{
							if (geoLine.To.Distance(list[i]) > geoLine.To.Distance(list[j]))
							{
								GeoPoint value2 = list[i];
								list[i] = list[j];
								list[j] = value2;
							}
						}
					}
				}
			}
			if (list.Count != 0)
			{
				retP.CopyFrom(list[0]);
				// The push-out is half the gap to the next hit, or 10 units when there is only one
				// hit.
				double num5 = 10.0;
				if (list.Count > 1)
				{
					num5 = list[0].Distance(list[1]) / 2.0;
				}
				double num6 = (retP - polyline[0]).PolarAngle;
				retP.x += num5 * Math.Cos(Utility.DEG_to_RAD(num6));
				retP.y += num5 * Math.Sin(Utility.DEG_to_RAD(num6));
				return true;
			}
			return false;
		}

		/// <summary>
		/// This mirrors CorrectHead for the last point. It walks segments backwards and extends
		/// outward beyond the end.
		/// </summary>
		protected bool CorrectEnd(GeoPolyline polyline, GeoPoint retP, ref bool endHaveInter, ref GeoPoint interP, ref long removeCount)
		{
			endHaveInter = false;
			removeCount = 0L;
			bool flag = false;
			if (!this.PtInPolygon(polyline[polyline.Count - 1], ref flag) || flag)
			{
				return false;
			}
			GeoLine geoLine = new GeoLine();
			GeoLine geoLine2 = new GeoLine();
			GeoPoint geoPoint = new GeoPoint();
			List<GeoPoint> list = new List<GeoPoint>();
			int i;
			for (i = polyline.Count - 1; i >= 1; i--)
			{
				geoLine.From.CopyFrom(polyline[i]);
				geoLine.To.CopyFrom(polyline[i - 1]);
				list.Clear();
				for (int j = 0; j < this.Buffer.Count; j++)
				{
					int num = (j + 1) % this.Buffer.Count;
					geoLine2.From.CopyFrom(this.Buffer[j]);
					geoLine2.To.CopyFrom(this.Buffer[num]);
					if (geoLine.IsIntersect(geoLine2, true, geoPoint, false))
					{
						list.Add(new GeoPoint(geoPoint));
					}
				}
				if (list.Count != 0)
				{
					int segIndex = i;
					if (list.Count > 1)
					{
						for (i = 0; i < list.Count - 1; i++)
						{
							for (int j = i + 1; j < list.Count; j++)
							{
								if (polyline[polyline.Count - 1].Distance(list[i]) > polyline[polyline.Count - 1].Distance(list[j]))
								{
									GeoPoint value = list[i];
									list[i] = list[j];
									list[j] = value;
								}
							}
						}
					}
					geoPoint.CopyFrom(list[0]);
					interP.CopyFrom(list[0]);
					removeCount = (long)(polyline.Count - 1 - segIndex);
					endHaveInter = true;
					break;
				}
			}
			if (!endHaveInter)
			{
				geoPoint.CopyFrom(polyline[polyline.Count - 2]);
				interP.CopyFrom(polyline[polyline.Count - 2]);
			}
			geoLine.From.CopyFrom(geoPoint);
			geoLine.To.CopyFrom(polyline[polyline.Count - 1]);
			list.Clear();
			for (int k = 0; k < this.Buffer.Count; k++)
			{
				int num2 = (k + 1) % this.Buffer.Count;
				geoLine2.From.CopyFrom(this.Buffer[k]);
				geoLine2.To.CopyFrom(this.Buffer[num2]);
				GEO_STATUS geo_STATUS = geoLine.Intersect(geoLine2, geoPoint, false);
				GEO_STATUS geo_STATUS2 = geo_STATUS;
				if (geo_STATUS2 != GEO_STATUS.COLLINEAR && geo_STATUS2 != GEO_STATUS.PARALLEL)
				{
					if (geoLine2.PtInsideLine(geoPoint))
					{
						list.Add(new GeoPoint(geoPoint));
					}
				}
			}
			if (list.Count != 0)
			{
				double polarAngle = (geoLine.To - geoLine.From).PolarAngle;
				for (i = list.Count - 1; i >= 0; i--)
				{
					double num3 = (list[i] - geoLine.From).PolarAngle;
					double num4;
					for (num4 = polarAngle - num3; num4 < -180.0; num4 += 360.0)
					{
					}
					while (num4 > 180.0)
					{
						num4 -= 360.0;
					}
					if (Math.Abs(num4) > 10.0)
					{
						list.RemoveAt(i);
					}
				}
				if (list.Count > 1)
				{
					for (i = 0; i < list.Count - 1; i++)
					{
						for (int j = i + 1; j < list.Count; j++)
						{
							if (geoLine.To.Distance(list[i]) > geoLine.To.Distance(list[j]))
							{
								GeoPoint value2 = list[i];
								list[i] = list[j];
								list[j] = value2;
							}
						}
					}
				}
			}
			if (list.Count != 0)
			{
				retP.CopyFrom(list[0]);
				double num5 = 10.0;
				if (list.Count > 1)
				{
					num5 = list[0].Distance(list[1]) / 2.0;
				}
				double num6 = (retP - polyline[polyline.Count - 1]).PolarAngle;
				retP.x += num5 * Math.Cos(Utility.DEG_to_RAD(num6));
				retP.y += num5 * Math.Sin(Utility.DEG_to_RAD(num6));
				return true;
			}
			return false;
		}

		/// <summary>
		/// Splits along a polyline and returns false when tracing cannot close a loop. First, every
		/// crossing is inserted into both the outline and the line. Then the outline edges, the
		/// inner line pieces and their reverses are traced into closed rings. Rings that took a
		/// reversed line piece go to leftAnser, and the rest go to rightAnser.
		/// </summary>
		public bool SplitBy(GeoPolyline line, List<GeoPolygon> rightAnser, List<GeoPolygon> leftAnser)
		{
			rightAnser.Clear();
			leftAnser.Clear();
			List<GeoPoint> list = new List<GeoPoint>();
			List<GeoPoint> list2 = new List<GeoPoint>();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				list.Add(this.Buffer[i]);
			}
			for (int j = 0; j < line.Buffer.Count; j++)
			{
				list2.Add(line.Buffer[j]);
			}
			GeoLine geoLine = new GeoLine();
			GeoLine line2 = new GeoLine();
			List<GeoPoint> list3 = new List<GeoPoint>();
			List<GeoPoint> ps = new List<GeoPoint>();
			for (int k = 0; k < list.Count; k++)
			{
				ps.Clear();
				int num = (k + 1) % list.Count;
				geoLine.From.CopyFrom(list[k]);
				geoLine.To.CopyFrom(list[num]);
				for (int l = 0; l < list2.Count - 1; l++)
				{
					int num2 = l + 1;
					line2.From.CopyFrom(list2[l]);
					line2.To.CopyFrom(list2[num2]);
					if (Utility.CollectPoint(geoLine, line2, list3) != 0)
					{
						for (int m = 0; m < list3.Count; m++)
						{
							if (!(list3[m] == geoLine.From) && !(list3[m] == geoLine.To))
							{
								bool flag = false;
								if (ps.Count != 0)
								{
									for (int n = 0; n < ps.Count; n++)
									{
										if (ps[n] == list3[m])
										{
											flag = true;
											break;
										}
									}
								}
								if (!flag)
								{
									ps.Add(new GeoPoint(list3[m]));
								}
							}
						}
						List<GeoPoint> list4 = new List<GeoPoint>();
						for (int num3 = 0; num3 < list3.Count; num3++)
						{
							if (!(list3[num3] == line2.From) && !(list3[num3] == line2.To))
							{
								list4.Add(new GeoPoint(list3[num3]));
							}
						}
						if (list4.Count != 0)
						{
							if (list4.Count >= 2)
							{
								for (int num3 = 0; num3 < list4.Count - 1; num3++)
								{
									for (int num4 = num3 + 1; num4 < list4.Count; num4++)
									{
										// The points are sorted farthest first, and each is
										// inserted at the same index, which pushes earlier ones
										// back. This leaves them nearest first along the line.
										// Example: with distances 3 and 1, inserting 3 then 1
										// gives the order 1, 3.
										if (line2.From.Distance(list4[num3]) < line2.From.Distance(list4[num4]))
										{
											GeoPoint value = list4[num3];
											list4[num3] = list4[num4];
											list4[num4] = value;
										}
									}
								}
							}
							for (int num3 = 0; num3 < list4.Count; num3++)
							{
								list2.Insert(num2, new GeoPoint(list4[num3]));
							}
							// This skips the points just inserted so they are not tested again as
							// segment starts.
							l += list4.Count;
						}
					}
				}
				if (ps.Count != 0)
				{
					if (ps.Count >= 2)
					{
						for (int num7 = 0; num7 < ps.Count - 1; num7++)
						{
							for (int num5 = num7 + 1; num5 < ps.Count; num5++)
							{
								if (geoLine.From.Distance(ps[num7]) < geoLine.From.Distance(ps[num5]))
								{
									GeoPoint value2 = ps[num7];
									ps[num7] = ps[num5];
									ps[num5] = value2;
								}
							}
						}
					}
					for (int num7 = 0; num7 < ps.Count; num7++)
					{
						list.Insert(num, new GeoPoint(ps[num7]));
					}
					// This has the same effect for the outline, so the new vertices are not split
					// against again.
					k += ps.Count;
				}
			}
			bool flag2 = false;
			List<GeoLine> list5 = new List<GeoLine>();
			List<GeoLine> l2 = new List<GeoLine>();
			List<GeoLine> list6 = new List<GeoLine>();
			for (int num = 0; num < list.Count; num++)
			{
				int index = (num + 1) % list.Count;
				list5.Add(new GeoLine(list[num], list[index]));
			}
			for (int num = 0; num < list2.Count - 1; num++)
			{
				// Only line pieces whose midpoint is strictly inside become cut edges. Both
				// directions are kept, so each side of the cut can use one.
				if (this.PtInPolygon((list2[num] + list2[num + 1]) * 0.5, ref flag2) && !flag2)
				{
					l2.Add(new GeoLine(list2[num], list2[num + 1]));
					list6.Add(new GeoLine(list2[num + 1], list2[num]));
				}
			}
			GeoPoint geoPoint = new GeoPoint();
			GeoPoint geoPoint2 = new GeoPoint();
			while (list5.Count != 0)
			{
				list3.Clear();
				byte b = 0;
				geoPoint.CopyFrom(list5[list5.Count - 1].From);
				geoPoint2.CopyFrom(list5[list5.Count - 1].To);
				list5.RemoveAt(list5.Count - 1);
				list3.Add(geoPoint);
				do
				{
					// b records which kind of cut edge the current ring has taken: 0 for none, 1
					// for reversed, 2 for forward. Once one kind is taken, the other is not mixed
					// into the same ring.
					if (b == 0 || b == 1)
					{
						int num6 = this.SearchEdgeWithFirstPointHaveConstValue(list6, geoPoint2);
						if (num6 != -1)
						{
							list3.Add(new GeoPoint(list6[num6].From));
							geoPoint2.CopyFrom(list6[num6].To);
							list6.RemoveAt(num6);
							b = 1;
							continue;
						}
					}
					if (b == 0 || b == 2)
					{
						int num6 = this.SearchEdgeWithFirstPointHaveConstValue(l2, geoPoint2);
						if (num6 != -1)
						{
							list3.Add(new GeoPoint(l2[num6].From));
							geoPoint2.CopyFrom(l2[num6].To);
							l2.RemoveAt(num6);
							b = 2;
							continue;
						}
					}
					int value3 = this.SearchEdgeWithFirstPointHaveConstValue(list5, geoPoint2);
					if (value3 == -1)
					{
						return false;
					}
					list3.Add(new GeoPoint(list5[value3].From));
					geoPoint2.CopyFrom(list5[value3].To);
					list5.RemoveAt(value3);
				}
				while (!(geoPoint2 == geoPoint));
				if (list3.Count < 3)
				{
					return false;
				}
				if (b == 1)
				{
					leftAnser.Add(new GeoPolygon(list3));
				}
				else if (b == 0 || b == 2)
				{
					rightAnser.Add(new GeoPolygon(list3));
				}
			}
			return rightAnser.Count != 0 || leftAnser.Count != 0;
		}

		/// <summary>
		/// inside is this AND polygon, and outside is this minus inside. The method returns true
		/// only when both combine steps succeed.
		/// </summary>
		public bool SplitBy(GeoPolygon polygon, out GeoPolygonSet inside, out GeoPolygonSet outside)
		{
			inside = new GeoPolygonSet();
			outside = new GeoPolygonSet();
			bool result;
			GeoPolygonSet geoPolygonSet;
			bool flag = CGeoCombineEngine.CombinePolygonSet(new GeoPolygonSet(this), new GeoPolygonSet(polygon), out geoPolygonSet, GEO_CB_TYPE.AND);
			if (flag)
			{
				inside.CopyFrom(geoPolygonSet);
			}
			if (result = CGeoCombineEngine.CombinePolygonSet(new GeoPolygonSet(this), inside, out geoPolygonSet, GEO_CB_TYPE.SUBDST))
			{
				outside = geoPolygonSet;
			}
			return flag && result;
		}

		/// <summary>
		/// percent is clamped to [0, 0.99]. An end inside the polygon is extended to the boundary
		/// only when its share of the way from the crossing to the extended point is at least
		/// percent. Otherwise the dangling part is cut back to the crossing.
		/// </summary>
		public bool SplitPolygonByPercent(GeoPolyline polyline, double percent, List<GeoPolygon> rightAnser, List<GeoPolygon> leftAnser)
		{
			if (percent > 0.99)
			{
				percent = 0.99;
			}
			if (percent < 0.0)
			{
				percent = 0.0;
			}
			rightAnser.Clear();
			leftAnser.Clear();
			if (polyline.Count <= 1)
			{
				return false;
			}
			GeoPolyline geoPolyline = new GeoPolyline(polyline);
			GeoPoint geoPoint = new GeoPoint();
			GeoPoint geoPoint2 = new GeoPoint();
			GeoPoint geoPoint3 = new GeoPoint();
			GeoPoint geoPoint4 = new GeoPoint();
			bool flag = false;
			bool flag2 = false;
			bool flag3 = false;
			bool flag4 = false;
			long num = 0L;
			long num2 = 0L;
			flag = this.CorrectHead(geoPolyline, geoPoint, ref flag3, ref geoPoint3, ref num);
			flag2 = this.CorrectEnd(geoPolyline, geoPoint2, ref flag4, ref geoPoint4, ref num2);
			if (!flag3 && flag2)
			{
				geoPoint3.CopyFrom(geoPoint2);
			}
			if (!flag4 && flag)
			{
				geoPoint4.CopyFrom(geoPoint);
			}
			if (flag)
			{
				// A ratio of 1 means the start already lies at the extended point, and 0 means it
				// sits on the crossing.
				if (geoPolyline[0].Distance(geoPoint3) / geoPoint.Distance(geoPoint3) >= percent)
				{
					geoPolyline[0].CopyFrom(geoPoint);
				}
				else if (flag3)
				{
					for (long num3 = 0L; num3 < num; num3 += 1L)
					{
						geoPolyline.Buffer.RemoveAt(0);
					}
					geoPolyline[0].CopyFrom(geoPoint3);
				}
			}
			if (flag2)
			{
				if (geoPolyline[geoPolyline.Count - 1].Distance(geoPoint4) / geoPoint2.Distance(geoPoint4) >= percent)
				{
					geoPolyline[geoPolyline.Count - 1].CopyFrom(geoPoint2);
				}
				else if (flag4)
				{
					for (long num4 = 0L; num4 < num2; num4 += 1L)
					{
						geoPolyline.Buffer.RemoveAt(geoPolyline.Count - 1);
					}
					geoPolyline[geoPolyline.Count - 1].CopyFrom(geoPoint4);
				}
			}
			return this.SplitBy(geoPolyline, rightAnser, leftAnser);
		}

		public bool Include(GeoPoint p)
		{
			if (!this.Boundary.PtInRect(p))
			{
				return false;
			}
			bool flag = false;
			return this.PtInPolygon(p, ref flag);
		}

		/// <summary>
		/// Both ends must be inside or on the outline. Every edge crossing must touch an end or a
		/// vertex. The midpoints between successive crossings, sorted by distance from From, must
		/// all be inside.
		/// </summary>
		public bool Include(GeoLine line)
		{
			if (!this.Boundary.Include(line.Boundary))
			{
				return false;
			}
			bool flag = false;
			if (!this.PtInPolygon(line.From, ref flag))
			{
				return false;
			}
			if (!this.PtInPolygon(line.To, ref flag))
			{
				return false;
			}
			List<double> list = new List<double>();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				GeoLine geoLine = new GeoLine(this.Buffer[i], this.Buffer[(i + 1) % this.Buffer.Count]);
				GeoPoint geoPoint = new GeoPoint();
				GEO_STATUS geo_STATUS = GEO_STATUS.PARALLEL;
				if (line.Intersect(geoLine, geoPoint, ref geo_STATUS, true, false) && geo_STATUS != GEO_STATUS.COLLINEAR)
				{
					bool flag2 = geoPoint == line.From || geoPoint == line.To;
					bool flag3 = geoPoint == geoLine.From || geoPoint == geoLine.To;
					if (!flag2 && !flag3)
					{
						return false;
					}
					list.Add(line.From.Distance(geoPoint));
				}
			}
			if (list.Count > 1)
			{
				list.Sort();
				GeoPoint geoPoint2 = line.To - line.From;
				geoPoint2.Normalize();
				for (int j = 0; j + 1 < list.Count; j++)
				{
					GeoPoint p = line.From + geoPoint2 * (list[j + 1] + list[j]) * 0.5;
					if (!this.PtInPolygon(p, ref flag))
					{
						return false;
					}
				}
			}
			return true;
		}

		public bool Include(GeoPolyline polyline)
		{
			for (int i = 0; i < polyline.Count - 1; i++)
			{
				if (!this.Include(new GeoLine(polyline[i], polyline[i + 1])))
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// With bound false, any contact between the outlines fails. With bound true, touching is
		/// allowed unless an edge of either polygon runs through the other's interior.
		/// </summary>
		public bool Include(GeoPolygon polygon, bool bound)
		{
			GeoBoundary boundary = this.Boundary;
			boundary.Inflate(0.0001, 0.0001);
			if (!boundary.Include(polygon.Boundary))
			{
				return false;
			}
			for (int i = 0; i < polygon.Buffer.Count; i++)
			{
				bool flag = false;
				if (!this.PtInPolygon(polygon.Buffer[i], ref flag) || (!bound && flag))
				{
					return false;
				}
			}
			for (int j = 0; j < this.Buffer.Count; j++)
			{
				GeoLine geoLine = new GeoLine(this.Buffer[j], this.Buffer[(j + 1) % this.Buffer.Count]);
				for (int k = 0; k < polygon.Buffer.Count; k++)
				{
					GeoLine geoLine2 = new GeoLine(polygon.Buffer[k], polygon.Buffer[(k + 1) % polygon.Buffer.Count]);
					GeoPoint geoPoint = new GeoPoint();
					GEO_STATUS geo_STATUS = GEO_STATUS.PARALLEL;
					if (geoLine.Intersect(geoLine2, geoPoint, ref geo_STATUS, true, false))
					{
						if (!bound)
						{
							return false;
						}
						if (geo_STATUS != GEO_STATUS.COLLINEAR)
						{
							bool flag2 = geoPoint == geoLine.From || geoPoint == geoLine.To;
							bool flag3 = geoPoint == geoLine2.From || geoPoint == geoLine2.To;
							if (!flag2 && !flag3)
							{
								return false;
							}
							if (flag3)
							{
								bool flag4 = false;
								if (!this.PtInPolygon(geoLine2.Center, ref flag4))
								{
									return false;
								}
							}
							if (flag2)
							{
								bool flag5 = false;
								if (polygon.PtInPolygon(geoLine.Center, ref flag5) && !flag5)
								{
									return false;
								}
							}
						}
					}
				}
			}
			return true;
		}

		public bool Include(GeoPolygonSet polygonSet, bool bound)
		{
			if (!this.Boundary.Include(polygonSet.Boundary))
			{
				return false;
			}
			if (polygonSet.Bounds.Count > 0)
			{
				for (int i = 0; i < polygonSet.Bounds.Count; i++)
				{
					if (!this.Include(polygonSet.Bounds[i], bound))
					{
						return false;
					}
				}
			}
			return true;
		}

		/// <summary>
		/// Returns 0 for a point inside or on the outline. Otherwise it returns the nearest edge
		/// distance, and -1 when there are no edges.
		/// </summary>
		public double Distance(GeoPoint p)
		{
			bool flag = false;
			if (this.PtInPolygon(p, ref flag))
			{
				return 0.0;
			}
			double num = -1.0;
			GeoLine geoLine = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				geoLine.From.CopyFrom(this.Buffer[i]);
				geoLine.To.CopyFrom(this.Buffer[(i + 1) % this.Buffer.Count]);
				double num2 = geoLine.Distance(p);
				if (num == -1.0 || num2 < num)
				{
					num = num2;
				}
				if (num == 0.0)
				{
					break;
				}
			}
			return num;
		}

		public double Distance(GeoLine l)
		{
			bool flag = false;
			if (this.PtInPolygon(l.From, ref flag) || this.PtInPolygon(l.To, ref flag))
			{
				return 0.0;
			}
			double num = -1.0;
			GeoLine geoLine = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				geoLine.From.CopyFrom(this.Buffer[i]);
				geoLine.To.CopyFrom(this.Buffer[(i + 1) % this.Buffer.Count]);
				double num2 = geoLine.Distance(l);
				if (num == -1.0 || num2 < num)
				{
					num = num2;
				}
				if (num == 0.0)
				{
					break;
				}
			}
			return num;
		}

		public double Distance(GeoPolyline polyline)
		{
			return polyline.Distance(this);
		}

		public double Distance(GeoPolygon polygon)
		{
			if (this.IsIntersect(polygon, true))
			{
				return 0.0;
			}
			double num = -1.0;
			GeoLine geoLine = new GeoLine();
			GeoLine geoLine2 = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				geoLine.From.CopyFrom(this.Buffer[i]);
				geoLine.To.CopyFrom(this.Buffer[(i + 1) % this.Buffer.Count]);
				for (int j = 0; j < polygon.Buffer.Count; j++)
				{
					geoLine2.From.CopyFrom(polygon.Buffer[j]);
					geoLine2.To.CopyFrom(polygon.Buffer[(j + 1) % polygon.Buffer.Count]);
					double num2 = geoLine.Distance(geoLine2);
					if (num == -1.0 || num2 < num)
					{
						num = num2;
					}
					if (num == 0.0)
					{
						return 0.0;
					}
				}
			}
			return num;
		}

		public double Distance(GeoPolygonSet polygonSet)
		{
			return polygonSet.Distance(this);
		}

		/// <summary>
		/// This measures to the outline even for points inside, unlike Distance.
		/// </summary>
		public double DistanceInBound(GeoPoint p)
		{
			double num = -1.0;
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				GeoLine geoLine = new GeoLine(this.Buffer[i], this.Buffer[(i + 1) % this.Buffer.Count]);
				double num2 = geoLine.Distance(p);
				if (num == -1.0 || num2 < num)
				{
					num = num2;
				}
				if (num == 0.0)
				{
					break;
				}
			}
			return num;
		}

		public void Offset(GeoPoint p)
		{
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				this.Buffer[i].x += p.x;
				this.Buffer[i].y += p.y;
			}
		}

		/// <summary>
		/// Buffers a copy centred on its bounding-box centre, then shifts the result back. This
		/// keeps the engine's arithmetic near the origin.
		/// </summary>
		public bool MakeBuffer(double distance, out GeoPolygonSet polygonSet)
		{
			bool result = false;
			GeoPolygon geoPolygon = new GeoPolygon(this);
			GeoPoint center = geoPolygon.Boundary.Center;
			geoPolygon.Offset(center * -1.0);
			if (CGeoCombineEngine.MakeBuffer(geoPolygon, distance, out polygonSet))
			{
				polygonSet.Offset(center);
				result = true;
			}
			return result;
		}

		public int Simplify(double maxErr)
		{
			CSimplifyEngine.Simplify(this, maxErr, (List<GeoPolygon>)null, 0L);
			return this.Buffer.Count;
		}

		/// <summary>
		/// A closed polyline needs at least 4 points: 3 distinct ones plus the closing copy. If
		/// maxErr leaves fewer, simplification is redone with tolerance 4.0, and the outline is
		/// kept unchanged when even that fails.
		/// </summary>
		public int Simplify(double maxErr, List<GeoPolyline> polylines)
		{
			if (this.Buffer.Count >= 3)
			{
				GeoPolyline geoPolyline = this.ConvertToPolyline();
				if (geoPolyline.Simplify(maxErr, polylines) < 4)
				{
					geoPolyline = this.ConvertToPolyline();
					geoPolyline.Simplify(4.0, polylines);
				}
				if (geoPolyline.Count >= 4)
				{
					// This drops the closing copy to restore the open-ring layout.
					geoPolyline.Buffer.RemoveAt(geoPolyline.Count - 1);
					Utility.Copy(this.Buffer, geoPolyline.Buffer);
				}
			}
			return this.Buffer.Count;
		}

		public int Simplify(int count)
		{
			CSimplifyEngine.Simplify(this, 0.0, (List<GeoPolygon>)null, (long)count);
			return this.Buffer.Count;
		}

		/// <summary>
		/// The polyline repeats the first vertex at the end, so the closing edge is included.
		/// </summary>
		public GeoPolyline ConvertToPolyline()
		{
			List<GeoPoint> list = new List<GeoPoint>();
			Utility.Copy(list, this.Buffer);
			if (list.Count > 0)
			{
				list.Add(new GeoPoint(list[0]));
			}
			return new GeoPolyline(list);
		}

		/// <summary>
		/// Only the first polygon in the parsed set is taken. When none parse, the outline is left
		/// unchanged and the method still returns true.
		/// </summary>
		public bool FromGeoJson(string json)
		{
			bool result = true;
			try
			{
				GeoPolygonSet geoPolygonSet = new GeoPolygonSet();
				Utility.ToPolygonSet(json, geoPolygonSet);
				if (geoPolygonSet.Bounds.Count > 0)
				{
					this.CopyFrom(geoPolygonSet.Bounds[0].Buffer);
				}
			}
			catch (GeoException)
			{
				result = false;
			}
			return result;
		}

		public string ToGeoJson(bool includeZ = false)
		{
			GeoPolygonSet geoPolygonSet = new GeoPolygonSet();
			geoPolygonSet.Bounds.Add(this);
			return Utility.ToGeoJson(geoPolygonSet, includeZ);
		}

		public bool FromFile(string filePath)
		{
			bool result = false;
			try
			{
				FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read);
				BinaryReader binaryReader = new BinaryReader(fileStream);
				byte[] blob = binaryReader.ReadBytes(Convert.ToInt32(fileStream.Length));
				int size = this.FromBlob(blob, 0);
				binaryReader.Close();
				fileStream.Close();
				result = size > 0;
			}
			catch (Exception)
			{
			}
			return result;
		}

		public bool ToFile(string filePath)
		{
			bool result = false;
			try
			{
				FileStream fileStream = new FileStream(filePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
				// OpenOrCreate does not truncate, so the file is emptied first and no bytes from
				// older, longer content remain.
				fileStream.SetLength(0L);
				fileStream.Seek(0L, SeekOrigin.Begin);
				BinaryWriter binaryWriter = new BinaryWriter(fileStream);
				byte[] array = this.ToBlob();
				binaryWriter.Write(array);
				binaryWriter.Close();
				fileStream.Close();
				result = true;
			}
			catch (Exception)
			{
			}
			return result;
		}

		public byte[] ToBlob()
		{
			List<byte> list = new List<byte>();
			list.AddRange(BitConverter.GetBytes(this.Buffer.Count));
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				list.AddRange(this.Buffer[i].ToBlob());
			}
			return list.ToArray();
		}

		/// <summary>
		/// Returns the number of bytes consumed, so callers can read several polygons from one blob
		/// by advancing startindex, or 0 if the blob is too short.
		/// </summary>
		public int FromBlob(byte[] blob, int startindex = 0)
		{
			int num = startindex;
			try
			{
				// The count is read before Buffer is cleared, so a blob too short to hold it
				// leaves the current outline untouched.
				int num2 = BitConverter.ToInt32(blob, startindex);
				startindex += 4;
				this.Buffer.Clear();
				for (int i = 0; i < num2; i++)
				{
					GeoPoint geoPoint = new GeoPoint();
					int size = geoPoint.FromBlob(blob, startindex);
					if (size == 0)
					{
						return 0;
					}
					startindex += size;
					this.Buffer.Add(geoPoint);
				}
				num = startindex - num;
			}
			catch (Exception)
			{
				num = 0;
			}
			return num;
		}
	}
}
