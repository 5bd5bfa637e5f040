/*
 * Holds a polygon as a list of vertices with an implied closing edge, and answers geometric
 * questions about it: containment of points and shapes, intersection, distance, area, convexity
 * and validity. Most queries walk edge i to (i + 1) % Count and build on PtInPolygon. Set
 * operations, buffering and simplification are handed to CPolygonSetCombineEngine,
 * CGeoCombineEngine and CSimplifyEngine. SetGeoData is the normalizing entry point used by the
 * constructors, while CopyFrom, the indexer and FromBlob bypass it. Cutting by a polyline runs
 * SplitBy, optionally after CorrectHead and CorrectEnd have extended or trimmed the line's
 * dangling ends.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WelvaLin.Geometry
{
	/// <summary>
	/// Vertices are stored open: the edge from the last vertex back to the first is implied, and
	/// loops close the ring with a modulo index.
	/// </summary>
	public class GeoPolygon : Geo
	{
		/// <summary>
		/// Public and mutable, so callers can change it without SetGeoData's orientation and size
		/// checks.
		/// </summary>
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

		public GeoBoundary Boundary
		{
			get
			{
				// Axis-aligned box built in one pass: the first vertex seeds all four sides and
				// later vertices widen them. Example: (1,5),(4,2),(3,7) give west 1, east 4, south
				// 2, north 7. With an empty Buffer the box is returned as constructed.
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

		public GeoPoint Center
		{
			get
			{
				// Plain average of the vertices rather than the area centroid, so extra vertices
				// along one side pull it that way. Example: (0,0),(2,0),(2,2),(0,2) give (1,1),
				// and adding (1,0) gives (1,0.8). With no vertices the default GeoPoint is
				// returned.
				GeoPoint center = new GeoPoint();
				if (this.Buffer.Count > 0)
				{
					for (int i = 0; i < this.Buffer.Count; i++)
					{
						center.x += this.Buffer[i].x;
						center.y += this.Buffer[i].y;
					}
					center.x /= (double)this.Buffer.Count;
					center.y /= (double)this.Buffer.Count;
				}
				return center;
			}
		}

		public GeoPolygon()
		{
		}

		public GeoPolygon(GeoPolygon polygon)
		{
			// Goes through SetGeoData, so a source with fewer than three vertices yields an empty
			// polygon.
			this.SetGeoData(polygon.Buffer);
		}

		public GeoPolygon(List<GeoPoint> buffer)
		{
			this.SetGeoData(buffer);
		}

		/// <summary>
		/// Reads and replaces the stored objects directly, with no copy and no reorientation.
		/// </summary>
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

		private double SignedAngle(GeoPoint a, GeoPoint from, GeoPoint to)
		{
			GeoPoint fromVector = from - a;
			GeoPoint toVector = to - a;
			double fromPolarAngle = fromVector.PolarAngle;
			double toPolarAngle = toVector.PolarAngle;
			if ((fromPolarAngle == -1.0) || (toPolarAngle == -1.0))
			{
				return 180.0;
			}
			double turn = toPolarAngle - fromPolarAngle;
			if ((turn == 180.0) || (turn == -180.0))
			{
				return 180.0;
			}
			if (turn < -180.0)
			{
				return turn + 360.0;
			}
			if (turn > 180.0)
			{
				return turn - 360.0;
			}
			return turn;
		}

		/// <summary>
		/// One Sutherland–Hodgman pass keeps only the part of s that e does not classify as LEFT.
		/// Output is gathered in a local list and written to result only at the end, so the same
		/// object can be passed as both s and result. Fewer than three output points means nothing
		/// survives; false is returned and result is left untouched.
		/// </summary>
		private bool ClipPolygonToLine(GeoPolygon s, GeoLine e, GeoPolygon result)
		{
			List<GeoPoint> clipped = new List<GeoPoint>();
			GeoPoint crossPoint = new GeoPoint();
			for (int i = 0; i < s.Count; i++)
			{
				GeoPoint start = s[i];
				GeoPoint end = s[(i + 1) % s.Count];
				bool startKept = e.Classify(start) != GEO_STATUS.LEFT;
				bool endKept = e.Classify(end) != GEO_STATUS.LEFT;
				// crossPoint is only refreshed when the edge changes side. The two mixed branches
				// below rely on it holding this edge's crossing.
				if (startKept != endKept)
				{
					GeoLine line = new GeoLine(start, end);
					e.Intersect(line, crossPoint, false);
				}
				// Both ends are kept: emit only the end, because the start was emitted by the
				// previous edge.
				if (startKept && endKept)
				{
					clipped.Add(new GeoPoint(end));
				}
				else if (startKept && !endKept)
				{
					// The edge is leaving: emit the crossing, unless it coincides with start,
					// which was already emitted.
					if (start != crossPoint)
					{
						clipped.Add(new GeoPoint(crossPoint));
					}
				}
				else if (startKept || endKept)
				{
					// The only case left is entering (start dropped, end kept): emit the crossing,
					// then the end unless the two coincide.
					clipped.Add(new GeoPoint(crossPoint));
					if (end != crossPoint)
					{
						clipped.Add(new GeoPoint(end));
					}
				}
			}
			if (clipped.Count >= 3)
			{
				result.SetGeoData(clipped);
				return true;
			}
			return false;
		}

		/// <summary>
		/// Unlike the constructors, this copies without SetGeoData, so neither orientation nor
		/// vertex count is checked.
		/// </summary>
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
		/// Needs at least three points. They are stored in the order Utility.IsClockwise accepts,
		/// and are reversed as fresh GeoPoint copies otherwise.
		/// </summary>
		public bool SetGeoData(List<GeoPoint> buffer)
		{
			if (buffer.Count >= 3)
			{
				// Input with fewer than three points never gets here and leaves the old vertices
				// unchanged. Past this point the old vertices are always discarded.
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
				// A closed ring repeats its first vertex at the end. Dropping it keeps the implied
				// closing edge from having zero length; for example, a triangle given as four
				// points stores three.
				if (this.Buffer[0] == this.Buffer[this.Buffer.Count - 1])
				{
					this.Buffer.RemoveAt(this.Buffer.Count - 1);
				}
				if (this.Buffer.Count >= 3)
				{
					return true;
				}
				// Only two distinct points remained after dropping the closing vertex, so the
				// polygon is left empty and false is returned.
				this.Buffer.Clear();
				return false;
			}
			return false;
		}

		/// <summary>
		/// Even–odd ray cast toward +x. Each edge is first tested for p lying on it within
		/// Utility.ErrorRange, and a hit sets inBound and counts as inside. Zero-length edges are
		/// skipped. Fewer than three vertices always means outside.
		/// </summary>
		public bool PtInPolygon(GeoPoint p, ref bool inBound)
		{
			inBound = false;
			if (this.Buffer.Count < 3)
			{
				return false;
			}
			int crossings = 0;
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				GeoPoint start = this.Buffer[i];
				GeoPoint end = this.Buffer[(i + 1) % this.Buffer.Count];
				if (start.x != end.x || start.y != end.y)
				{
					if (this.IsPointOnLineSegment(p, start, end, Utility.ErrorRange))
					{
						inBound = true;
						return true;
					}
					// The straddle test requires the two y values to lie on opposite sides of p.y,
					// so the divisor start.y - end.y is never zero here.
					if (end.y > p.y != start.y > p.y && p.x < (start.x - end.x) * (p.y - end.y) / (start.y - end.y) + end.x)
					{
						// The crossing counts only when the edge meets the horizontal through p to
						// its right. The strict > on both y values makes a vertex at exactly p.y
						// count for one of its two edges, not both. Example: square (0,0)-(2,2),
						// p=(1,1): only the edge at x=2 counts, giving 1 crossing, so p is inside.
						crossings++;
					}
				}
			}
			return crossings % 2 == 1;
		}

		/// <summary>
		/// The cross product must be within errorRange, which bounds an area-like value, so the
		/// allowed distance shrinks as the segment grows. The projection dot product must then lie
		/// between 0 and the squared length. Example: p1=(0,0), p2=(4,0): (2,0) gives cross 0 and
		/// dot 8 ≤ 16, on the segment; (5,0) gives dot 20 &gt; 16, off.
		/// </summary>
		private bool IsPointOnLineSegment(GeoPoint point, GeoPoint p1, GeoPoint p2, double errorRange)
		{
			if (Math.Abs((point.y - p1.y) * (p2.x - p1.x) - (point.x - p1.x) * (p2.y - p1.y)) > errorRange)
			{
				return false;
			}
			double dot = (point.x - p1.x) * (p2.x - p1.x) + (point.y - p1.y) * (p2.y - p1.y);
			if (dot < 0.0)
			{
				return false;
			}
			double lengthSquared = Math.Pow(p2.x - p1.x, 2.0) + Math.Pow(p2.y - p1.y, 2.0);
			if (dot > lengthSquared)
			{
				return false;
			}
			return true;
		}

		public double GetArea()
		{
			// Works on a copy made through SetGeoData, so this polygon is not moved; fewer than
			// three vertices yields an area of 0.
			GeoPolygon shifted = new GeoPolygon(this);
			GeoPoint center = shifted.Center;
			center.x = -center.x;
			center.y = -center.y;
			// Translation leaves the area unchanged. Moving the vertex average to the origin keeps
			// the shoelace products small for large coordinates, which limits floating-point
			// cancellation.
			shifted.Offset(center);
			double sum = 0.0;
			for (int i = 0; i < shifted.Buffer.Count; i++)
			{
				int index = (i + 1) % shifted.Buffer.Count;
				sum += shifted.Buffer[i].x * shifted.Buffer[index].y - shifted.Buffer[index].x * shifted.Buffer[i].y;
			}
			// The absolute value makes the result independent of orientation. Example: square
			// (0,0),(2,0),(2,2),(0,2) shifts to corners at ±1; each term is 2, the sum is 8 and
			// the area is 4.
			return Math.Abs(sum) / 2.0;
		}

		/// <summary>
		/// Checks each consecutive triple and fails as soon as the third vertex lies LEFT of the
		/// edge through the first two. Collinear vertices pass, and an empty polygon reports true.
		/// </summary>
		public bool IsConvex()
		{
			GeoLine edge = new GeoLine();
			GeoPoint nextVertex = new GeoPoint();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				edge.From.CopyFrom(this.Buffer[i]);
				edge.To.CopyFrom(this.Buffer[(i + 1) % this.Buffer.Count]);
				nextVertex.CopyFrom(this.Buffer[(i + 2) % this.Buffer.Count]);
				if (edge.Classify(nextVertex) == GEO_STATUS.LEFT)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// For a point p on the outline, collects one pair of neighbouring points for each place
		/// the ring passes through p. The return value is the number of pairs.
		/// </summary>
		protected int GetTrianglePair(GeoPoint p, List<GeoPoint> prePoints, List<GeoPoint> nextPoints)
		{
			prePoints.Clear();
			nextPoints.Clear();
			if (this.Buffer.Count < 2)
			{
				return 0;
			}
			GeoLine edge = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				int next = (i + 1) % this.Buffer.Count;
				edge.From.CopyFrom(this.Buffer[i]);
				edge.To.CopyFrom(this.Buffer[next]);
				if (edge.PtInsideLine(p))
				{
					// p is this edge's start vertex, so its neighbours are the previous and the
					// next vertex.
					if (p == edge.From)
					{
						int index = (i - 1 + this.Buffer.Count) % this.Buffer.Count;
						prePoints.Add(new GeoPoint(this.Buffer[index]));
						nextPoints.Add(new GeoPoint(this.Buffer[next]));
					}
					else if (p != edge.To)
					{
						// p lies inside the edge, so the edge's endpoints are its neighbours. When
						// p equals edge.To it is skipped, because the next edge sees it as
						// edge.From; each vertex visit is therefore counted once.
						prePoints.Add(new GeoPoint(edge.From));
						nextPoints.Add(new GeoPoint(edge.To));
					}
				}
			}
			// A vertex that the ring passes through twice yields 2, the count IsGood requires.
			return prePoints.Count;
		}

		/// <summary>
		/// Valid means at least three vertices, the orientation accepted by Utility.IsClockwise,
		/// and no non-adjacent edges that cross rather than touch. On failure errPoint receives the
		/// offending contact point.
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
			GeoLine edge = new GeoLine();
			GeoLine otherEdge = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				int next = (i + 1) % this.Buffer.Count;
				edge.From.CopyFrom(this.Buffer[i]);
				edge.To.CopyFrom(this.Buffer[next]);
				for (int j = 0; j < this.Buffer.Count; j++)
				{
					int otherNext = (j + 1) % this.Buffer.Count;
					otherEdge.From.CopyFrom(this.Buffer[j]);
					otherEdge.To.CopyFrom(this.Buffer[otherNext]);
					// Skips an edge paired with itself and with its two neighbours, which always
					// touch at a shared vertex. Each remaining pair is examined twice, once from
					// each side.
					if (i != j && i != otherNext && next != j)
					{
						GeoPoint interPoint = new GeoPoint();
						if (edge.IsIntersect(otherEdge, true, interPoint, false))
						{
							bool fault = false;
							// Case one: the contact is interior to both edges, a plain
							// self-crossing.
							if (interPoint != edge.From && interPoint != edge.To && interPoint != otherEdge.From && interPoint != otherEdge.To)
							{
								fault = true;
							}
							else if ((interPoint == edge.From || interPoint == edge.To) && interPoint != otherEdge.From && interPoint != otherEdge.To)
							{
								// Case two: a vertex of this edge lies inside the other edge. The
								// corner at that vertex is built as a triangle from its two
								// neighbours. If otherEdge enters the triangle the ring crosses
								// over; a mere touch passes.
								GeoPolygon triangle = new GeoPolygon();
								List<GeoPoint> trianglePoints = new List<GeoPoint>();
								if (interPoint == edge.From)
								{
									int index = (i - 1 + this.Buffer.Count) % this.Buffer.Count;
									trianglePoints.Add(new GeoPoint(this.Buffer[index]));
									trianglePoints.Add(new GeoPoint(edge.From));
									trianglePoints.Add(new GeoPoint(edge.To));
								}
								else
								{
									trianglePoints.Add(new GeoPoint(edge.From));
									trianglePoints.Add(new GeoPoint(edge.To));
									int afterNextIndex = (next + 1) % this.Buffer.Count;
									trianglePoints.Add(new GeoPoint(this.Buffer[afterNextIndex]));
								}
								triangle.SetGeoData(trianglePoints);
								if (triangle.IsIntersect(otherEdge, false))
								{
									fault = true;
								}
							}
							else if (interPoint != edge.From && interPoint != edge.To && (interPoint == otherEdge.From || interPoint == otherEdge.To))
							{
								// Case three mirrors case two with the two edges' roles swapped.
								GeoPolygon otherTriangle = new GeoPolygon();
								List<GeoPoint> otherTrianglePoints = new List<GeoPoint>();
								if (interPoint == otherEdge.From)
								{
									int otherPrevIndex = (j - 1 + this.Buffer.Count) % this.Buffer.Count;
									otherTrianglePoints.Add(new GeoPoint(this.Buffer[otherPrevIndex]));
									otherTrianglePoints.Add(new GeoPoint(otherEdge.From));
									otherTrianglePoints.Add(new GeoPoint(otherEdge.To));
								}
								else
								{
									otherTrianglePoints.Add(new GeoPoint(otherEdge.From));
									otherTrianglePoints.Add(new GeoPoint(otherEdge.To));
									int otherAfterNextIndex = (otherNext + 1) % this.Buffer.Count;
									otherTrianglePoints.Add(new GeoPoint(this.Buffer[otherAfterNextIndex]));
								}
								otherTriangle.SetGeoData(otherTrianglePoints);
								if (otherTriangle.IsIntersect(edge, false))
								{
									fault = true;
								}
							}
							else
							{
								// Case four: the edges meet at a point the ring visits twice.
								// GetTrianglePair must report exactly two corner wedges. They may
								// touch, but an AND overlap with positive area means the ring
								// folds through itself, and any other count is also a fault.
								List<GeoPoint> prePoints = new List<GeoPoint>();
								List<GeoPoint> nextPoints = new List<GeoPoint>();
								if (this.GetTrianglePair(interPoint, prePoints, nextPoints) == 2)
								{
									GeoPolygon firstWedge = new GeoPolygon();
									GeoPolygon secondWedge = new GeoPolygon();
									List<GeoPoint> firstWedgePoints = new List<GeoPoint>();
									firstWedgePoints.Add(new GeoPoint(prePoints[0]));
									firstWedgePoints.Add(new GeoPoint(interPoint));
									firstWedgePoints.Add(new GeoPoint(nextPoints[0]));
									firstWedge.SetGeoData(firstWedgePoints);
									List<GeoPoint> secondWedgePoints = new List<GeoPoint>();
									secondWedgePoints.Add(new GeoPoint(prePoints[1]));
									secondWedgePoints.Add(new GeoPoint(interPoint));
									secondWedgePoints.Add(new GeoPoint(nextPoints[1]));
									secondWedge.SetGeoData(secondWedgePoints);
									GeoPolygonSet overlap;
									if (firstWedge.CombinPolygon(secondWedge, out overlap, GEO_CB_TYPE.AND) && overlap.GetArea() > 0.0)
									{
										fault = true;
									}
								}
								else
								{
									fault = true;
								}
							}
							if (fault)
							{
								// Only the first fault found is reported.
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
		/// Parametric clip of s against this polygon. tEnter is the latest entering parameter and tLeave
		/// the earliest leaving one, both starting at [0,1]. The segment survives only while tEnter
		/// &lt;= tLeave. When result is null, only the test is performed.
		/// </summary>
		public bool ClipLine(GeoLine s, GeoLine result)
		{
			double tEnter = 0.0;
			double tLeave = 1.0;
			double t = 0.0;
			GeoPoint direction = s.To - s.From;
			GeoLine edge = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				edge.From.CopyFrom(this.Buffer[i]);
				edge.To.CopyFrom(this.Buffer[(i + 1) % this.Buffer.Count]);
				GEO_STATUS status = s.Intersect(edge, ref t);
				GEO_STATUS statusCopy = status;
				// The edge is parallel to s, so no parameter is produced. If s.From lies LEFT of
				// the edge, the whole segment is on the rejected side.
				if (statusCopy != GEO_STATUS.SKEW_NO_CROSS && statusCopy != GEO_STATUS.SKEW_CROSS)
				{
					if (edge.Classify(s.From) == GEO_STATUS.LEFT)
					{
						return false;
					}
				}
				else
				{
					// The rotated edge serves as its normal. The sign of its dot product with s's
					// direction decides whether crossing this edge enters (raising tEnter) or
					// leaves (lowering tLeave).
					GeoLine normal = new GeoLine(edge);
					normal.Rot();
					if (Utility.DotProduct(normal.To - normal.From, direction) > 0.0)
					{
						if (t > tEnter)
						{
							tEnter = t;
						}
					}
					else if (t < tLeave)
					{
						tLeave = t;
					}
				}
			}
			// Example: tEnter 0.2 and tLeave 0.7 keep s between GetPoint(0.2) and GetPoint(0.7),
			// while tEnter 0.8 against tLeave 0.3 means no overlap.
			if (tEnter <= tLeave)
			{
				if (result != null)
				{
					result.From.CopyFrom(s.GetPoint(tEnter));
					result.To.CopyFrom(s.GetPoint(tLeave));
				}
				return true;
			}
			return false;
		}

		/// <summary>
		/// Clips s against the line of each of this polygon's edges in turn, feeding each pass's
		/// output into the next pass. If this polygon has no vertices, a copy of s is returned.
		/// </summary>
		public bool ClipPolygon(GeoPolygon s, GeoPolygon result)
		{
			GeoPolygon clipped = new GeoPolygon(s);
			GeoPolygon passResult = new GeoPolygon();
			bool allPassed = true;
			GeoLine e = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				e.From.CopyFrom(this.Buffer[i]);
				e.To.CopyFrom(this.Buffer[(i + 1) % this.Buffer.Count]);
				// After the first pass passResult is both input and output. This works because
				// ClipPolygonToLine builds its new list before it replaces the result's vertices.
				if (this.ClipPolygonToLine(clipped, e, passResult))
				{
					clipped = passResult;
				}
				else
				{
					// A pass that leaves fewer than three points ends clipping, and result is not
					// written.
					allPassed = false;
					break;
				}
			}
			if (allPassed)
			{
				if (result != null)
				{
					result.CopyFrom(clipped);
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

		/// <summary>
		/// Edge crossing is checked against the closed outline. A polyline lying wholly inside
		/// crosses nothing, so its first point is tested as well.
		/// </summary>
		public bool IsIntersect(GeoPolyline polyline, bool slice)
		{
			GeoPolyline outline = this.ConvertToPolyline();
			bool onBound = false;
			if (outline.IsIntersect(polyline, true) || this.PtInPolygon(polyline[0], ref onBound))
			{
				return true;
			}
			return false;
		}

		public bool IsIntersect(GeoPolygon p, bool slice)
		{
			GeoBoundary boundary = this.Boundary;
			// Inflating both boxes by 0.0001 lets boxes that only touch, or that differ by
			// rounding, pass the quick reject.
			boundary.Inflate(0.0001, 0.0001);
			GeoBoundary otherBoundary = p.Boundary;
			otherBoundary.Inflate(0.0001, 0.0001);
			if (!boundary.IntersectRect(otherBoundary))
			{
				return false;
			}
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				GeoLine edge = new GeoLine(this.Buffer[i], this.Buffer[(i + 1) % this.Buffer.Count]);
				for (int j = 0; j < p.Buffer.Count; j++)
				{
					GeoLine otherEdge = new GeoLine(p.Buffer[j], p.Buffer[(j + 1) % p.Buffer.Count]);
					GeoPoint crossPoint = new GeoPoint();
					GEO_STATUS status = GEO_STATUS.PARALLEL;
					if (edge.Intersect(otherEdge, crossPoint, ref status, true, false))
					{
						// With slice, any contact counts as intersecting, including shared edges
						// or vertices.
						if (slice)
						{
							return true;
						}
						// Without slice, collinear overlap is ignored and touching is told apart
						// from crossing. An interior crossing counts outright. A contact at an
						// edge end counts only if that edge's midpoint lies strictly inside the
						// other polygon.
						if (status != GEO_STATUS.COLLINEAR)
						{
							bool atEdgeEnd = crossPoint == edge.From || crossPoint == edge.To;
							bool atOtherEdgeEnd = crossPoint == otherEdge.From || crossPoint == otherEdge.To;
							if (!atEdgeEnd && !atOtherEdgeEnd)
							{
								return true;
							}
							if (atEdgeEnd)
							{
								bool onBound = false;
								if (p.PtInPolygon(edge.Center, ref onBound) && !onBound)
								{
									return true;
								}
							}
							if (atOtherEdgeEnd)
							{
								bool onBound = false;
								if (this.PtInPolygon(otherEdge.Center, ref onBound) && !onBound)
								{
									return true;
								}
							}
						}
					}
				}
			}
			// Vertex containment catches one polygon inside the other with no edge crossing.
			// allOnBound stays true only if every vertex of both lies on the other's boundary, as
			// with two identical squares, and that case is reported as intersecting.
			bool allOnBound = true;
			for (int k = 0; k < p.Count; k++)
			{
				bool onBound = false;
				if (this.PtInPolygon(p.Buffer[k], ref onBound) && (slice || !onBound))
				{
					return true;
				}
				allOnBound &= onBound;
			}
			for (int l = 0; l < this.Count; l++)
			{
				bool onBound = false;
				if (p.PtInPolygon(this.Buffer[l], ref onBound) && (slice || !onBound))
				{
					return true;
				}
				allOnBound &= onBound;
			}
			return allOnBound;
		}

		public bool IsIntersect(GeoPolygonSet polygonSet, bool slice)
		{
			GeoPolygonSet thisSet = new GeoPolygonSet();
			thisSet.Bounds.Add(new GeoPolygon(this));
			// Wraps a copy of this polygon in a one-member set and defers to the set's test.
			return thisSet.IsIntersect(polygonSet, slice);
		}

		public bool CombinPolygon(GeoPolygon polygon, out GeoPolygonSet polygonSet, GEO_CB_TYPE combinType)
		{
			// AND is the default, so GEO_CB_TYPE.AND and any unmapped value both combine as AND.
			// The engine receives 0.0 as its first argument.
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

		/// <summary>
		/// Linear search that returns the first edge whose From equals p, or -1.
		/// </summary>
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
		/// Acts when the polyline's first point lies strictly inside. It finds where the line first
		/// reaches the boundary (interP) and how many leading points precede that segment
		/// (removeCount). It then computes retP, a point past the boundary behind the head, for
		/// extending the line out. Returns false if the head is outside or on the boundary, or if
		/// no extension point is found. Needs at least two points.
		/// </summary>
		protected bool CorrectHead(GeoPolyline polyline, GeoPoint retP, ref bool headHaveInter, ref GeoPoint interP, ref long removeCount)
		{
			headHaveInter = false;
			removeCount = 0L;
			bool onBound = false;
			if (!this.PtInPolygon(polyline[0], ref onBound) || onBound)
			{
				return false;
			}
			GeoLine segment = new GeoLine();
			GeoLine edge = new GeoLine();
			GeoPoint crossPoint = new GeoPoint();
			List<GeoPoint> crossPoints = new List<GeoPoint>();
			int i;
			// Scans segments from the head outward. The first segment touching any edge gives the
			// exit point, taking the contact nearest the head when there are several.
			for (i = 0; i < polyline.Count - 1; i++)
			{
				segment.From.CopyFrom(polyline[i]);
				segment.To.CopyFrom(polyline[i + 1]);
				crossPoints.Clear();
				for (int j = 0; j < this.Buffer.Count; j++)
				{
					int next = (j + 1) % this.Buffer.Count;
					edge.From.CopyFrom(this.Buffer[j]);
					edge.To.CopyFrom(this.Buffer[next]);
					if (segment.IsIntersect(edge, true, crossPoint, false))
					{
						crossPoints.Add(new GeoPoint(crossPoint));
					}
				}
				if (crossPoints.Count != 0)
				{
					int segIndex = i;
					if (crossPoints.Count > 1)
					{
						// This reuses i, so the segment index is saved beforehand for removeCount.
						for (i = 0; i < crossPoints.Count - 1; i++)
						{
							for (int j = i + 1; j < crossPoints.Count; j++)
							{
								if (polyline[0].Distance(crossPoints[i]) > polyline[0].Distance(crossPoints[j]))
								{
									GeoPoint value = crossPoints[i];
									crossPoints[i] = crossPoints[j];
									crossPoints[j] = value;
								}
							}
						}
					}
					crossPoint.CopyFrom(crossPoints[0]);
					interP.CopyFrom(crossPoints[0]);
					// Segments before segIndex lie inside, so dropping segIndex leading points
					// makes the hit segment's start the new head. Example: a hit on segment 2
					// (points 2 to 3) gives removeCount 2.
					removeCount = (long)segIndex;
					headHaveInter = true;
					break;
				}
			}
			if (!headHaveInter)
			{
				// No exit was found, so the extension direction is taken from the second point
				// instead.
				crossPoint.CopyFrom(polyline[1]);
				interP.CopyFrom(polyline[1]);
			}
			// Builds a ray from the exit point back through the head. Hits on the edges' lines are
			// kept only when PtInsideLine accepts them.
			segment.From.CopyFrom(crossPoint);
			segment.To.CopyFrom(polyline[0]);
			crossPoints.Clear();
			for (int k = 0; k < this.Buffer.Count; k++)
			{
				int next = (k + 1) % this.Buffer.Count;
				edge.From.CopyFrom(this.Buffer[k]);
				edge.To.CopyFrom(this.Buffer[next]);
				GEO_STATUS status = segment.Intersect(edge, crossPoint, false);
				GEO_STATUS statusCopy = status;
				if (statusCopy != GEO_STATUS.COLLINEAR && statusCopy != GEO_STATUS.PARALLEL)
				{
					if (edge.PtInsideLine(crossPoint))
					{
						crossPoints.Add(new GeoPoint(crossPoint));
					}
				}
			}
			if (crossPoints.Count != 0)
			{
				// Keeps hits within 10 degrees of the ray's direction, dropping those behind it or
				// off to the side. Example: ray at 90° and hit at 95° gives −5, which stays; a hit
				// at 270° gives −180, which goes.
				double polarAngle = (segment.To - segment.From).PolarAngle;
				for (i = crossPoints.Count - 1; i >= 0; i--)
				{
					double hitAngle = (crossPoints[i] - segment.From).PolarAngle;
					double angleDiff;
					for (angleDiff = polarAngle - hitAngle; angleDiff < -180.0; angleDiff += 360.0)
					{
					}
					while (angleDiff > 180.0)
					{
						angleDiff -= 360.0;
					}
					if (Math.Abs(angleDiff) > 10.0)
					{
						crossPoints.RemoveAt(i);
					}
				}
				// Sorted nearest-first from the head.
				if (crossPoints.Count > 1)
				{
					for (i = 0; i < crossPoints.Count - 1; i++)
					{
						for (int j = i + 1; j < crossPoints.Count; j++)
						{
							if (segment.To.Distance(crossPoints[i]) > segment.To.Distance(crossPoints[j]))
							{
								GeoPoint value = crossPoints[i];
								crossPoints[i] = crossPoints[j];
								crossPoints[j] = value;
							}
						}
					}
				}
			}
			if (crossPoints.Count != 0)
			{
				retP.CopyFrom(crossPoints[0]);
				// retP is pushed further along the head-to-hit direction, halfway to the next hit
				// or 10 units if there is only one, so the extension point lies past the first
				// boundary hit.
				double pushDistance = 10.0;
				if (crossPoints.Count > 1)
				{
					pushDistance = crossPoints[0].Distance(crossPoints[1]) / 2.0;
				}
				double pushAngle = (retP - polyline[0]).PolarAngle;
				retP.x += pushDistance * Math.Cos(Utility.DEG_to_RAD(pushAngle));
				retP.y += pushDistance * Math.Sin(Utility.DEG_to_RAD(pushAngle));
				return true;
			}
			return false;
		}

		/// <summary>
		/// Mirror of CorrectHead for the last point. It scans segments from the tail backward, and
		/// removeCount counts the trailing points to drop.
		/// </summary>
		protected bool CorrectEnd(GeoPolyline polyline, GeoPoint retP, ref bool endHaveInter, ref GeoPoint interP, ref long removeCount)
		{
			endHaveInter = false;
			removeCount = 0L;
			bool onBound = false;
			if (!this.PtInPolygon(polyline[polyline.Count - 1], ref onBound) || onBound)
			{
				return false;
			}
			GeoLine segment = new GeoLine();
			GeoLine edge = new GeoLine();
			GeoPoint crossPoint = new GeoPoint();
			List<GeoPoint> crossPoints = new List<GeoPoint>();
			int i;
			for (i = polyline.Count - 1; i >= 1; i--)
			{
				segment.From.CopyFrom(polyline[i]);
				segment.To.CopyFrom(polyline[i - 1]);
				crossPoints.Clear();
				for (int j = 0; j < this.Buffer.Count; j++)
				{
					int next = (j + 1) % this.Buffer.Count;
					edge.From.CopyFrom(this.Buffer[j]);
					edge.To.CopyFrom(this.Buffer[next]);
					if (segment.IsIntersect(edge, true, crossPoint, false))
					{
						crossPoints.Add(new GeoPoint(crossPoint));
					}
				}
				if (crossPoints.Count != 0)
				{
					int segIndex = i;
					if (crossPoints.Count > 1)
					{
						for (i = 0; i < crossPoints.Count - 1; i++)
						{
							for (int j = i + 1; j < crossPoints.Count; j++)
							{
								if (polyline[polyline.Count - 1].Distance(crossPoints[i]) > polyline[polyline.Count - 1].Distance(crossPoints[j]))
								{
									GeoPoint value = crossPoints[i];
									crossPoints[i] = crossPoints[j];
									crossPoints[j] = value;
								}
							}
						}
					}
					crossPoint.CopyFrom(crossPoints[0]);
					interP.CopyFrom(crossPoints[0]);
					// Example: with 5 points, a hit on segment 4→3 gives 0, so only the last point
					// moves; a hit on segment 3→2 gives 1.
					removeCount = (long)(polyline.Count - 1 - segIndex);
					endHaveInter = true;
					break;
				}
			}
			if (!endHaveInter)
			{
				// No exit was found, so the second-to-last point sets the extension direction.
				crossPoint.CopyFrom(polyline[polyline.Count - 2]);
				interP.CopyFrom(polyline[polyline.Count - 2]);
			}
			segment.From.CopyFrom(crossPoint);
			segment.To.CopyFrom(polyline[polyline.Count - 1]);
			crossPoints.Clear();
			for (int k = 0; k < this.Buffer.Count; k++)
			{
				int next = (k + 1) % this.Buffer.Count;
				edge.From.CopyFrom(this.Buffer[k]);
				edge.To.CopyFrom(this.Buffer[next]);
				GEO_STATUS status = segment.Intersect(edge, crossPoint, false);
				GEO_STATUS statusCopy = status;
				if (statusCopy != GEO_STATUS.COLLINEAR && statusCopy != GEO_STATUS.PARALLEL)
				{
					if (edge.PtInsideLine(crossPoint))
					{
						crossPoints.Add(new GeoPoint(crossPoint));
					}
				}
			}
			if (crossPoints.Count != 0)
			{
				double polarAngle = (segment.To - segment.From).PolarAngle;
				for (i = crossPoints.Count - 1; i >= 0; i--)
				{
					double hitAngle = (crossPoints[i] - segment.From).PolarAngle;
					double angleDiff;
					for (angleDiff = polarAngle - hitAngle; angleDiff < -180.0; angleDiff += 360.0)
					{
					}
					while (angleDiff > 180.0)
					{
						angleDiff -= 360.0;
					}
					if (Math.Abs(angleDiff) > 10.0)
					{
						crossPoints.RemoveAt(i);
					}
				}
				if (crossPoints.Count > 1)
				{
					for (i = 0; i < crossPoints.Count - 1; i++)
					{
						for (int j = i + 1; j < crossPoints.Count; j++)
						{
							if (segment.To.Distance(crossPoints[i]) > segment.To.Distance(crossPoints[j]))
							{
								GeoPoint value = crossPoints[i];
								crossPoints[i] = crossPoints[j];
								crossPoints[j] = value;
							}
						}
					}
				}
			}
			if (crossPoints.Count != 0)
			{
				retP.CopyFrom(crossPoints[0]);
				double pushDistance = 10.0;
				if (crossPoints.Count > 1)
				{
					pushDistance = crossPoints[0].Distance(crossPoints[1]) / 2.0;
				}
				double pushAngle = (retP - polyline[polyline.Count - 1]).PolarAngle;
				retP.x += pushDistance * Math.Cos(Utility.DEG_to_RAD(pushAngle));
				retP.y += pushDistance * Math.Sin(Utility.DEG_to_RAD(pushAngle));
				return true;
			}
			return false;
		}

		/// <summary>
		/// Cuts along a polyline in three stages. First every contact point is inserted into both
		/// the outline and the cut line. Then only cut segments whose midpoint is strictly inside
		/// are kept. Finally closed rings are traced over outline and cut edges. False comes back
		/// on a broken trace or a ring of fewer than three points, and the answer lists may already
		/// hold pieces.
		/// </summary>
		public bool SplitBy(GeoPolyline line, List<GeoPolygon> rightAnser, List<GeoPolygon> leftAnser)
		{
			rightAnser.Clear();
			leftAnser.Clear();
			List<GeoPoint> outline = new List<GeoPoint>();
			List<GeoPoint> linePoints = new List<GeoPoint>();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				outline.Add(this.Buffer[i]);
			}
			for (int j = 0; j < line.Buffer.Count; j++)
			{
				linePoints.Add(line.Buffer[j]);
			}
			GeoLine edge = new GeoLine();
			GeoLine segment = new GeoLine();
			List<GeoPoint> points = new List<GeoPoint>();
			List<GeoPoint> ps = new List<GeoPoint>();
			for (int k = 0; k < outline.Count; k++)
			{
				ps.Clear();
				int next = (k + 1) % outline.Count;
				edge.From.CopyFrom(outline[k]);
				edge.To.CopyFrom(outline[next]);
				for (int l = 0; l < linePoints.Count - 1; l++)
				{
					int lineNext = l + 1;
					segment.From.CopyFrom(linePoints[l]);
					segment.To.CopyFrom(linePoints[lineNext]);
					// CollectPoint fills points with the contacts between this edge and this cut
					// segment.
					if (Utility.CollectPoint(edge, segment, points) != 0)
					{
						for (int m = 0; m < points.Count; m++)
						{
							// Contacts at the edge's own endpoints are already outline vertices.
							// The rest are gathered once each in ps.
							if (!(points[m] == edge.From) && !(points[m] == edge.To))
							{
								bool duplicate = false;
								if (ps.Count != 0)
								{
									for (int n = 0; n < ps.Count; n++)
									{
										if (ps[n] == points[m])
										{
											duplicate = true;
											break;
										}
									}
								}
								if (!duplicate)
								{
									ps.Add(new GeoPoint(points[m]));
								}
							}
						}
						List<GeoPoint> newLinePoints = new List<GeoPoint>();
						for (int i = 0; i < points.Count; i++)
						{
							// Likewise, contacts that are not already a segment end are spliced
							// into the cut line.
							if (!(points[i] == segment.From) && !(points[i] == segment.To))
							{
								newLinePoints.Add(new GeoPoint(points[i]));
							}
						}
						if (newLinePoints.Count != 0)
						{
							if (newLinePoints.Count >= 2)
							{
								for (int i = 0; i < newLinePoints.Count - 1; i++)
								{
									for (int j = i + 1; j < newLinePoints.Count; j++)
									{
										// Sorted farthest-first because each point is inserted at
										// the same index lineNext, which reverses them into
										// nearest-first order. Example: contacts at distances 3
										// and 1 end up as 1, then 3, after segment.From.
										if (segment.From.Distance(newLinePoints[i]) < segment.From.Distance(newLinePoints[j]))
										{
											GeoPoint value = newLinePoints[i];
											newLinePoints[i] = newLinePoints[j];
											newLinePoints[j] = value;
										}
									}
								}
							}
							for (int i = 0; i < newLinePoints.Count; i++)
							{
								linePoints.Insert(lineNext, new GeoPoint(newLinePoints[i]));
							}
							// Skips the new sub-segments so they are not tested against this edge
							// again; later edges still see them.
							l += newLinePoints.Count;
						}
					}
				}
				if (ps.Count != 0)
				{
					if (ps.Count >= 2)
					{
						for (int i = 0; i < ps.Count - 1; i++)
						{
							for (int j = i + 1; j < ps.Count; j++)
							{
								// Same farthest-first sort, so repeated insertion at next leaves
								// the outline in nearest-first order along the edge.
								if (edge.From.Distance(ps[i]) < edge.From.Distance(ps[j]))
								{
									GeoPoint value = ps[i];
									ps[i] = ps[j];
									ps[j] = value;
								}
							}
						}
					}
					for (int i = 0; i < ps.Count; i++)
					{
						// When next wraps to 0, inserting at the front of the list is, in a ring,
						// the same as inserting after the last vertex.
						outline.Insert(next, new GeoPoint(ps[i]));
					}
					k += ps.Count;
				}
			}
			bool onBound = false;
			List<GeoLine> outlineEdges = new List<GeoLine>();
			List<GeoLine> forwardCuts = new List<GeoLine>();
			List<GeoLine> reversedCuts = new List<GeoLine>();
			for (int i = 0; i < outline.Count; i++)
			{
				int index = (i + 1) % outline.Count;
				outlineEdges.Add(new GeoLine(outline[i], outline[index]));
			}
			for (int i = 0; i < linePoints.Count - 1; i++)
			{
				// Each kept cut segment is added in both directions, so it can border a piece on
				// either side. Parts of the line outside the polygon or along its boundary are
				// dropped.
				if (this.PtInPolygon((linePoints[i] + linePoints[i + 1]) * 0.5, ref onBound) && !onBound)
				{
					forwardCuts.Add(new GeoLine(linePoints[i], linePoints[i + 1]));
					reversedCuts.Add(new GeoLine(linePoints[i + 1], linePoints[i]));
				}
			}
			GeoPoint ringStart = new GeoPoint();
			GeoPoint ringEnd = new GeoPoint();
			// Each ring starts from the last unused outline edge and follows ringEnd until it
			// returns to ringStart. b records the mode: 0 for no cut yet, 1 for following reversed
			// cuts, 2 for following forward cuts. Every edge is removed once used, so each is
			// traced once.
			while (outlineEdges.Count != 0)
			{
				points.Clear();
				byte b = 0;
				ringStart.CopyFrom(outlineEdges[outlineEdges.Count - 1].From);
				ringEnd.CopyFrom(outlineEdges[outlineEdges.Count - 1].To);
				outlineEdges.RemoveAt(outlineEdges.Count - 1);
				points.Add(ringStart);
				do
				{
					// Cuts take precedence over outline edges, and reversed cuts over forward ones
					// while no direction has been chosen. Once chosen, the other direction is not
					// considered for this ring.
					if (b == 0 || b == 1)
					{
						int cutIndex = this.SearchEdgeWithFirstPointHaveConstValue(reversedCuts, ringEnd);
						if (cutIndex != -1)
						{
							points.Add(new GeoPoint(reversedCuts[cutIndex].From));
							ringEnd.CopyFrom(reversedCuts[cutIndex].To);
							reversedCuts.RemoveAt(cutIndex);
							b = 1;
							continue;
						}
					}
					if (b == 0 || b == 2)
					{
						int cutIndex = this.SearchEdgeWithFirstPointHaveConstValue(forwardCuts, ringEnd);
						if (cutIndex != -1)
						{
							points.Add(new GeoPoint(forwardCuts[cutIndex].From));
							ringEnd.CopyFrom(forwardCuts[cutIndex].To);
							forwardCuts.RemoveAt(cutIndex);
							b = 2;
							continue;
						}
					}
					int edgeIndex = this.SearchEdgeWithFirstPointHaveConstValue(outlineEdges, ringEnd);
					// No edge continues the ring, so the split cannot be traced.
					if (edgeIndex == -1)
					{
						return false;
					}
					points.Add(new GeoPoint(outlineEdges[edgeIndex].From));
					ringEnd.CopyFrom(outlineEdges[edgeIndex].To);
					outlineEdges.RemoveAt(edgeIndex);
				}
				while (!(ringEnd == ringStart));
				if (points.Count < 3)
				{
					return false;
				}
				// Rings that used reversed cuts are left pieces. Forward-cut rings and rings of
				// only outline edges are right pieces, so an uncut polygon comes back whole in
				// rightAnser.
				if (b == 1)
				{
					leftAnser.Add(new GeoPolygon(points));
				}
				else if (b == 0 || b == 2)
				{
					rightAnser.Add(new GeoPolygon(points));
				}
			}
			return rightAnser.Count != 0 || leftAnser.Count != 0;
		}

		public bool SplitBy(GeoPolygon polygon, out GeoPolygonSet inside, out GeoPolygonSet outside)
		{
			inside = new GeoPolygonSet();
			outside = new GeoPolygonSet();
			bool result;
			GeoPolygonSet combined;
			// inside is this polygon AND the other one. outside then combines this polygon with
			// inside by SUBDST, and is computed even when the first step failed, in which case
			// inside is empty.
			bool insideOk = CGeoCombineEngine.CombinePolygonSet(new GeoPolygonSet(this), new GeoPolygonSet(polygon), out combined, GEO_CB_TYPE.AND);
			if (insideOk)
			{
				inside.CopyFrom(combined);
			}
			if (result = CGeoCombineEngine.CombinePolygonSet(new GeoPolygonSet(this), inside, out combined, GEO_CB_TYPE.SUBDST))
			{
				outside = combined;
			}
			return insideOk && result;
		}

		/// <summary>
		/// Splits by a polyline whose ends may stop inside the polygon. Each dangling end is either
		/// extended past the boundary or trimmed back to it, as percent decides, and the result
		/// goes to SplitBy.
		/// </summary>
		public bool SplitPolygonByPercent(GeoPolyline polyline, double percent, List<GeoPolygon> rightAnser, List<GeoPolygon> leftAnser)
		{
			// percent is clamped to the range 0 to 0.99.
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
			GeoPolyline adjusted = new GeoPolyline(polyline);
			GeoPoint headExtended = new GeoPoint();
			GeoPoint endExtended = new GeoPoint();
			GeoPoint headInter = new GeoPoint();
			GeoPoint endInter = new GeoPoint();
			bool headCorrected = false;
			bool endCorrected = false;
			bool headHaveInter = false;
			bool endHaveInter = false;
			long headRemoveCount = 0L;
			long endRemoveCount = 0L;
			headCorrected = this.CorrectHead(adjusted, headExtended, ref headHaveInter, ref headInter, ref headRemoveCount);
			endCorrected = this.CorrectEnd(adjusted, endExtended, ref endHaveInter, ref endInter, ref endRemoveCount);
			// An end with no boundary hit of its own borrows the other end's extension point as
			// its reference, as happens when the line lies wholly inside.
			if (!headHaveInter && endCorrected)
			{
				headInter.CopyFrom(endExtended);
			}
			if (!endHaveInter && headCorrected)
			{
				endInter.CopyFrom(headExtended);
			}
			if (headCorrected)
			{
				// Compares the head-to-boundary distance with the extension-to-boundary distance.
				// Example: with percent 0.5, a head 6 from headInter and headExtended 10 from it
				// give 0.6 ≥ 0.5, so the head moves out to headExtended; at a distance of 3 the
				// ratio is 0.3 and the head is trimmed instead. percent 0 always extends.
				if (adjusted[0].Distance(headInter) / headExtended.Distance(headInter) >= percent)
				{
					adjusted[0].CopyFrom(headExtended);
				}
				else if (headHaveInter)
				{
					// Drops the points inside the polygon before the exit segment, then moves the
					// new head onto the boundary.
					for (long i = 0L; i < headRemoveCount; i += 1L)
					{
						adjusted.Buffer.RemoveAt(0);
					}
					adjusted[0].CopyFrom(headInter);
				}
			}
			// Both corrections were computed on the untrimmed copy. Tail removals count from the
			// end, so they stay valid after head removals have shifted the indices.
			if (endCorrected)
			{
				if (adjusted[adjusted.Count - 1].Distance(endInter) / endExtended.Distance(endInter) >= percent)
				{
					adjusted[adjusted.Count - 1].CopyFrom(endExtended);
				}
				else if (endHaveInter)
				{
					for (long i = 0L; i < endRemoveCount; i += 1L)
					{
						adjusted.Buffer.RemoveAt(adjusted.Count - 1);
					}
					adjusted[adjusted.Count - 1].CopyFrom(endInter);
				}
			}
			return this.SplitBy(adjusted, rightAnser, leftAnser);
		}

		public bool Include(GeoPoint p)
		{
			// The box test is a cheap reject; points on the boundary count as included.
			if (!this.Boundary.PtInRect(p))
			{
				return false;
			}
			bool onBound = false;
			return this.PtInPolygon(p, ref onBound);
		}

		/// <summary>
		/// A line is included when both endpoints are in (the boundary allowed), it crosses no edge
		/// at an interior point, and every stretch between boundary touches is inside.
		/// </summary>
		public bool Include(GeoLine line)
		{
			if (!this.Boundary.Include(line.Boundary))
			{
				return false;
			}
			bool onBound = false;
			if (!this.PtInPolygon(line.From, ref onBound))
			{
				return false;
			}
			if (!this.PtInPolygon(line.To, ref onBound))
			{
				return false;
			}
			List<double> crossDistances = new List<double>();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				GeoLine edge = new GeoLine(this.Buffer[i], this.Buffer[(i + 1) % this.Buffer.Count]);
				GeoPoint crossPoint = new GeoPoint();
				GEO_STATUS status = GEO_STATUS.PARALLEL;
				// Collinear overlap with an edge is allowed; any other contact must be at a line
				// end or an edge vertex.
				if (line.Intersect(edge, crossPoint, ref status, true, false) && status != GEO_STATUS.COLLINEAR)
				{
					bool atLineEnd = crossPoint == line.From || crossPoint == line.To;
					bool atVertex = crossPoint == edge.From || crossPoint == edge.To;
					if (!atLineEnd && !atVertex)
					{
						return false;
					}
					crossDistances.Add(line.From.Distance(crossPoint));
				}
			}
			// A line touching through vertices can still leave the polygon, so the midpoint
			// between each consecutive pair of touch distances is tested. Example: touches at 2
			// and 6 from line.From check the point 4 along the line.
			if (crossDistances.Count > 1)
			{
				crossDistances.Sort();
				GeoPoint direction = line.To - line.From;
				direction.Normalize();
				for (int j = 0; j + 1 < crossDistances.Count; j++)
				{
					GeoPoint p = line.From + direction * (crossDistances[j + 1] + crossDistances[j]) * 0.5;
					if (!this.PtInPolygon(p, ref onBound))
					{
						return false;
					}
				}
			}
			return true;
		}

		public bool Include(GeoPolyline polyline)
		{
			// Every segment must be included; a polyline with fewer than two points is included.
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
		/// bound decides whether the inner polygon may touch the boundary. When false, any vertex
		/// on the boundary and any edge contact at all is rejected.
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
				bool onBound = false;
				if (!this.PtInPolygon(polygon.Buffer[i], ref onBound) || (!bound && onBound))
				{
					return false;
				}
			}
			for (int j = 0; j < this.Buffer.Count; j++)
			{
				GeoLine edge = new GeoLine(this.Buffer[j], this.Buffer[(j + 1) % this.Buffer.Count]);
				for (int k = 0; k < polygon.Buffer.Count; k++)
				{
					GeoLine otherEdge = new GeoLine(polygon.Buffer[k], polygon.Buffer[(k + 1) % polygon.Buffer.Count]);
					GeoPoint crossPoint = new GeoPoint();
					GEO_STATUS status = GEO_STATUS.PARALLEL;
					if (edge.Intersect(otherEdge, crossPoint, ref status, true, false))
					{
						if (!bound)
						{
							return false;
						}
						// With bound, collinear overlap is accepted and a proper crossing fails.
						// At an edge end the midpoints decide: the inner edge's midpoint must lie
						// in this polygon, and this polygon's edge midpoint must not lie strictly
						// inside the inner one.
						if (status != GEO_STATUS.COLLINEAR)
						{
							bool atEdgeEnd = crossPoint == edge.From || crossPoint == edge.To;
							bool atOtherEdgeEnd = crossPoint == otherEdge.From || crossPoint == otherEdge.To;
							if (!atEdgeEnd && !atOtherEdgeEnd)
							{
								return false;
							}
							if (atOtherEdgeEnd)
							{
								bool onBound = false;
								if (!this.PtInPolygon(otherEdge.Center, ref onBound))
								{
									return false;
								}
							}
							if (atEdgeEnd)
							{
								bool onBound = false;
								if (polygon.PtInPolygon(edge.Center, ref onBound) && !onBound)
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
			// An empty set counts as included once its box passes.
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
		/// Zero inside or on the boundary; otherwise the least edge distance, stopping early at an
		/// exact 0. With no vertices it returns -1.
		/// </summary>
		public double Distance(GeoPoint p)
		{
			bool onBound = false;
			if (this.PtInPolygon(p, ref onBound))
			{
				return 0.0;
			}
			double nearest = -1.0;
			GeoLine edge = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				edge.From.CopyFrom(this.Buffer[i]);
				edge.To.CopyFrom(this.Buffer[(i + 1) % this.Buffer.Count]);
				double distance = edge.Distance(p);
				if (nearest == -1.0 || distance < nearest)
				{
					nearest = distance;
				}
				if (nearest == 0.0)
				{
					break;
				}
			}
			return nearest;
		}

		public double Distance(GeoLine l)
		{
			bool onBound = false;
			// Zero if either endpoint is in or on the polygon. A line passing through with both
			// ends outside is left to the per-edge distances.
			if (this.PtInPolygon(l.From, ref onBound) || this.PtInPolygon(l.To, ref onBound))
			{
				return 0.0;
			}
			double nearest = -1.0;
			GeoLine edge = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				edge.From.CopyFrom(this.Buffer[i]);
				edge.To.CopyFrom(this.Buffer[(i + 1) % this.Buffer.Count]);
				double distance = edge.Distance(l);
				if (nearest == -1.0 || distance < nearest)
				{
					nearest = distance;
				}
				if (nearest == 0.0)
				{
					break;
				}
			}
			return nearest;
		}

		public double Distance(GeoPolyline polyline)
		{
			return polyline.Distance(this);
		}

		public double Distance(GeoPolygon polygon)
		{
			// Any contact or containment that IsIntersect finds with slice gives 0; otherwise the
			// least edge-to-edge distance.
			if (this.IsIntersect(polygon, true))
			{
				return 0.0;
			}
			double nearest = -1.0;
			GeoLine edge = new GeoLine();
			GeoLine otherEdge = new GeoLine();
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				edge.From.CopyFrom(this.Buffer[i]);
				edge.To.CopyFrom(this.Buffer[(i + 1) % this.Buffer.Count]);
				for (int j = 0; j < polygon.Buffer.Count; j++)
				{
					otherEdge.From.CopyFrom(polygon.Buffer[j]);
					otherEdge.To.CopyFrom(polygon.Buffer[(j + 1) % polygon.Buffer.Count]);
					double distance = edge.Distance(otherEdge);
					if (nearest == -1.0 || distance < nearest)
					{
						nearest = distance;
					}
					if (nearest == 0.0)
					{
						return 0.0;
					}
				}
			}
			return nearest;
		}

		public double Distance(GeoPolygonSet polygonSet)
		{
			return polygonSet.Distance(this);
		}

		/// <summary>
		/// Distance to the outline whether p is inside or not; -1 with no vertices.
		/// </summary>
		public double DistanceInBound(GeoPoint p)
		{
			double nearest = -1.0;
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				GeoLine edge = new GeoLine(this.Buffer[i], this.Buffer[(i + 1) % this.Buffer.Count]);
				double distance = edge.Distance(p);
				if (nearest == -1.0 || distance < nearest)
				{
					nearest = distance;
				}
				if (nearest == 0.0)
				{
					break;
				}
			}
			return nearest;
		}

		/// <summary>
		/// Moves the stored GeoPoint objects in place, so anything holding the same objects sees
		/// the shift.
		/// </summary>
		public void Offset(GeoPoint p)
		{
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				this.Buffer[i].x += p.x;
				this.Buffer[i].y += p.y;
			}
		}

		public bool MakeBuffer(double distance, out GeoPolygonSet polygonSet)
		{
			bool result = false;
			// Buffering runs on a copy centred on its box centre, and the result is shifted back.
			// This keeps the engine's coordinates small without changing the shape.
			GeoPolygon centred = new GeoPolygon(this);
			GeoPoint center = centred.Boundary.Center;
			centred.Offset(center * -1.0);
			if (CGeoCombineEngine.MakeBuffer(centred, distance, out polygonSet))
			{
				polygonSet.Offset(center);
				result = true;
			}
			return result;
		}

		public int Simplify(double maxErr)
		{
			// Passes a null list and a count of 0 to the engine, then returns the remaining vertex
			// count.
			CSimplifyEngine.Simplify(this, maxErr, (List<GeoPolygon>)null, 0L);
			return this.Buffer.Count;
		}

		/// <summary>
		/// Simplifies the outline as a closed polyline whose first point is repeated. Fewer than 4
		/// points left means less than a triangle plus its closing point, so a fresh outline is
		/// simplified again with tolerance 4.0. Only a result of at least 4 points replaces the
		/// vertices, after its closing point is dropped.
		/// </summary>
		public int Simplify(double maxErr, List<GeoPolyline> polylines)
		{
			if (this.Buffer.Count >= 3)
			{
				GeoPolyline closedLine = this.ConvertToPolyline();
				if (closedLine.Simplify(maxErr, polylines) < 4)
				{
					closedLine = this.ConvertToPolyline();
					closedLine.Simplify(4.0, polylines);
				}
				if (closedLine.Count >= 4)
				{
					closedLine.Buffer.RemoveAt(closedLine.Count - 1);
					Utility.Copy(this.Buffer, closedLine.Buffer);
				}
			}
			return this.Buffer.Count;
		}

		public int Simplify(int count)
		{
			CSimplifyEngine.Simplify(this, 0.0, (List<GeoPolygon>)null, (long)count);
			return this.Buffer.Count;
		}

		public GeoPolyline ConvertToPolyline()
		{
			List<GeoPoint> points = new List<GeoPoint>();
			Utility.Copy(points, this.Buffer);
			if (points.Count > 0)
			{
				// The closing point is a new object equal to the first vertex, so the polyline's
				// ends do not share storage.
				points.Add(new GeoPoint(points[0]));
			}
			return new GeoPolyline(points);
		}

		/// <summary>
		/// Only the first parsed polygon is taken, through CopyFrom, so its orientation is not
		/// normalized. A GeoException gives false; input with no polygons returns true and leaves
		/// this polygon unchanged.
		/// </summary>
		public bool FromGeoJson(string json)
		{
			bool result = true;
			try
			{
				GeoPolygonSet parsed = new GeoPolygonSet();
				Utility.ToPolygonSet(json, parsed);
				if (parsed.Bounds.Count > 0)
				{
					this.CopyFrom(parsed.Bounds[0].Buffer);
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
			GeoPolygonSet polygonSet = new GeoPolygonSet();
			// Adds this polygon itself, not a copy, to a one-member set.
			polygonSet.Bounds.Add(this);
			return Utility.ToGeoJson(polygonSet, includeZ);
		}

		public bool FromFile(string filePath)
		{
			// Success means FromBlob consumed some bytes. Any exception gives false, including the
			// one Convert.ToInt32 throws for a file longer than Int32 allows.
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
				// OpenOrCreate keeps an existing file, so it is truncated here; otherwise a
				// shorter blob would leave old bytes at its end.
				fileStream.SetLength(0L);
				fileStream.Seek(0L, SeekOrigin.Begin);
				BinaryWriter binaryWriter = new BinaryWriter(fileStream);
				byte[] blob = this.ToBlob();
				binaryWriter.Write(blob);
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
			// Layout: a 4-byte vertex count from BitConverter, in machine byte order, followed by
			// each vertex's own blob.
			List<byte> bytes = new List<byte>();
			bytes.AddRange(BitConverter.GetBytes(this.Buffer.Count));
			for (int i = 0; i < this.Buffer.Count; i++)
			{
				bytes.AddRange(this.Buffer[i].ToBlob());
			}
			return bytes.ToArray();
		}

		/// <summary>
		/// Returns the number of bytes consumed, so callers can read several polygons from one blob
		/// by advancing startindex, or 0 if the blob is too short.
		/// </summary>
		public int FromBlob(byte[] blob, int startindex = 0)
		{
			// result first holds the start offset, so the difference at the end is the number of
			// bytes consumed: 4 for the count plus each point's size.
			int result = startindex;
			try
			{
				int count = BitConverter.ToInt32(blob, startindex);
				startindex += 4;
				// Buffer is cleared before reading. A failure part way through returns 0 and keeps
				// the points read so far.
				this.Buffer.Clear();
				for (int i = 0; i < count; i++)
				{
					GeoPoint point = new GeoPoint();
					int size = point.FromBlob(blob, startindex);
					if (size == 0)
					{
						return 0;
					}
					startindex += size;
					this.Buffer.Add(point);
				}
				result = startindex - result;
			}
			catch (Exception)
			{
				result = 0;
			}
			return result;
		}
	}
}
