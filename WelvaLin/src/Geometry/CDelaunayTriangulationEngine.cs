/*
 * Builds Delaunay triangulations of 2D points and returns them as flat lists of index triples into
 * the caller's point list. DelaunayTriangulation_IncrementalAlgorithm scales the points into the
 * unit square and adds four corner points that form two starting triangles. It inserts points one
 * at a time: it picks a seed triangle through a Hilbert-keyed sorted dictionary, walks to the
 * containing triangle, splits it in three, and flips edges that fail the in-circle test.
 * CDelaunayTriangulationEngine centres the points instead and grows triangles outward from one
 * start edge, keeping a sorted frontier of open edges.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelvaLin.Geometry
{
	internal class DelaunayTriangulation_IncrementalAlgorithm
	{
		/// <summary>
		/// Marks an adjacency slot with no neighbour, i.e. an outer side of the corner square;
		/// every write through a neighbour's slot checks for it first.
		/// </summary>
		static int BD = Int32.MaxValue; //invalid id

		/// <summary>
		/// Sign of the cross product (a−c)×(b−c): 1 for a counterclockwise turn, −1 for clockwise,
		/// 0 for collinear. Example: a=(1,0), b=(0,1), c=(0,0) gives 1·1−0·0 = 1.
		/// </summary>
		static int Ori(GeoPoint a, GeoPoint b, GeoPoint c)
		{
			GeoPoint ba = a - c, bb = b - c;
			return Math.Sign(ba.x * bb.y - ba.y * bb.x);
		}

		//看落在abc內部的哪一個邊上, 0=bc, 1=ca, 2=ab, 3=無
		static int Triside(GeoPoint a, GeoPoint b, GeoPoint c, GeoPoint p)
		{
			// Edges are tested in the order bc, ca, ab, and the first one with p strictly on its
			// clockwise side is returned. A point lying on an edge (Ori 0) counts as inside.
			if (Ori(b, c, p) < 0)
				return 0;
			if (Ori(c, a, p) < 0)
				return 1;
			if (Ori(a, b, p) < 0)
				return 2;
			return 3;
		}

		//d是否在a,b,c之外接圓內
		//in-circle算法: https://lucidar.me/en/mathematics/check-if-a-point-belongs-to-the-circumcircle-of-three-points/
		//在假設(x0,y0),(x1,y1),(x2,y2)是逆時鐘時，會回傳>0的數值代表(x3,y3)在圓內或圓上，<0不在圓內
		//但這邊結果的符號正好都相反, 相反的在把坐標(xj, yj)順逆時鐘順序反過來後，就會起到以下作用: 會回傳>0的數值代表(x3,y3)在圓內或圓上，<0不在圓內
		static int Incirc(GeoPoint a, GeoPoint b, GeoPoint c, GeoPoint d)
		{
			// Coordinates are taken relative to d, together with their squared lengths, and the
			// 3×3 in-circle determinant is expanded term by term.
			GeoPoint ad = a - d, bd = b - d, cd = c - d;
			double ald = ad.x * ad.x + ad.y * ad.y, bld = bd.x * bd.x + bd.y * bd.y, cld = cd.x * cd.x + cd.y * cd.y;
			// Only the sign is kept. The caller flips only on exactly 1, so a point on the circle
			// (0) leaves the edge alone.
			return Math.Sign(0.0
							+ ad.x * bd.y * cld
							+ ad.y * bld * cd.x
							+ ald * bd.x * cd.y
							- cd.x * bd.y * ald
							- cd.y * bld * ad.x
							- cld * bd.x * ad.y);
		}

		/// <summary>
		/// Maps the point onto a 256×256 grid and returns its position along a Hilbert-style curve
		/// (0..65535). Nearby points tend to get nearby keys.
		/// </summary>
		static int HilbertDist(GeoPoint a)
		{
			int x = (int)(a.x * 256);
			int y = (int)(a.y * 256);
			// Clamping pins the corner points to grid corners: (−0.5,−0.5) becomes cell (0,0) and
			// (1.5,1.5) becomes (255,255).
			x = Math.Max(0, Math.Min(x, 255));
			y = Math.Max(0, Math.Min(y, 255));
			var p = (x, y);
			int d = 0;
			// Each pass takes one bit from the top. The quadrant adds 0 to 3 times n², then shifts
			// or reflects the remainder. Example: cell (255,0) at i=7 has x≥128 and y<128, so it
			// adds 3·16384 = 49152.
			for (int i = 7; i >= 0; i--)
			{
				int n = 1 << i;
				int n_sq= n * n;
				if (p.x < n && p.y < n)
				{
					p = (p.y, p.x); //swap
				}
				else if(p.x < n && p.y >= n)
				{
					d += n_sq * 1;
					p = (p.x, p.y - n);
				}
				else if(p.x >= n && p.y >= n)
				{
					d += n_sq * 2;
					p = (p.x - n, p.y - n);
				}else if(p.x >= n && p.y < n)
				{
					d += n_sq * 3;
					// flip
					p = (n - 1 - p.y, n - 1 - (p.x - n));
				}
			}
			return d;
		}

		public static List<Int32> DelaunayTriangulation(List<GeoPoint> Points)
		{
			int np = Points.Count;
			if(np < 3)
				return new List<Int32>();
			// Indices np..np+3 hold the four corner points; input points keep their own indices.
			var points = new GeoPoint[np + 4]; //4個初始點為退化處理
			//正規化成(0,0)~(1,1)範圍
			var xMin = Points.Select(p => p.x).Min();
			var xMax = Points.Select(p => p.x).Max();
			var yMin = Points.Select(p => p.y).Min();
			var yMax = Points.Select(p => p.y).Max();
			// Dividing both axes by the larger extent keeps the aspect ratio, and the 1e-5 floor
			// avoids dividing by zero when all points coincide. Example: x in 10..30 and y in
			// 5..10 give s=20, so (30,10) becomes (1, 0.25).
			var s = Math.Max(Math.Max(xMax - xMin, yMax - yMin), 1e-5);
			for (int i = 0; i < Points.Count; i++)
				points[i] = new GeoPoint((Points[i].x - xMin) / s, (Points[i].y - yMin) / s);
			//加入外圍四個點
			points[np + 0] = new GeoPoint(-0.5, -0.5); //位標 0
			points[np + 1] = new GeoPoint(1.5, -0.5);  //位標 1
			points[np + 2] = new GeoPoint(1.5, 1.5);  //位標 2
			points[np + 3] = new GeoPoint(-0.5, 1.5);  //位標 3
			//用Hilbert排序
			var hilbertIds = points.Select(p => HilbertDist(p)).ToArray();

			//開始增量法建立delaunay
			//1. 構建初始三角區間
			//建構三角形a, b, c; adj.x是鄰邊, 編號是 3ti+vi, 其中(3ti)對應a後面的邊, (3ti+1)對應b後面的邊, (3ti+2)對應c後面的邊
			var TRI = new List<Triangle>();
			TRI.Capacity = np * 2;
			//sorted tetrahedrons
			SortedDictionary<int, int> tets = new SortedDictionary<int, int>();
			// The two starting triangles share the diagonal from corner 0 to corner 2. Slot 1 of
			// each points at slot 1 of the other; the other slots are BD.
			TRI.Add(new Triangle((np, np + 1, np + 2), (BD, 4, BD)));
			TRI.Add(new Triangle((np + 2, np + 3, np), (BD, 1, BD)));
			// tets maps a point's Hilbert key to a triangle known to have that point as a vertex.
			tets[hilbertIds[np]] = 0; //左下
			tets[hilbertIds[np + 1]] = 0; //右
			tets[hilbertIds[np + 2]] = 1; //右上
			tets[hilbertIds[np + 3]] = 1; //左上, 上

			for (var vi = 0; vi < np; vi++)
			{
				var sampleCode = hilbertIds[vi];
				//2. 定位
				//挑出大於sampleCode的最小hilbert值那個三角形
				int t = 0;
				{
					//找到該hilbert值後的index, 或該hilbert值的index
					int findIndex = (new List<int>(tets.Keys)).BinarySearch(sampleCode);
					// The search returns either an exact key match or the next larger key. If
					// sampleCode exceeds every key, t stays 0.
					if (findIndex >= 0)
					{
						var kvp = tets.ElementAt(findIndex);
						t = kvp.Value;
					}
					else if (~findIndex < tets.Count)
					{
						var kvp = tets.ElementAt(~findIndex); //按位補足得到後值位置
						t = kvp.Value;
					}
				}

				//直接從上面挑出來的三角形，且往一個方向向前走，走到落在那個三角形裡面為止
				var guessImprovementCount = np * 2; //results in inf-loop for some inputs, safety measure
				// Each step crosses the edge that the new point lies outside of, moving to the
				// neighbour recorded in that slot. The loop stops as soon as Triside reports the
				// point inside.
				for (int k = 0; k < guessImprovementCount; k++)
				{
					var vertices = TRI[t].Vertices;
					var v0 = vertices.Item1; var v1 = vertices.Item2; var v2 = vertices.Item3;
					//看落在abc內部的哪一個邊上, 0=bc, 1=ca, 2=ab, 3=無
					var ts = Triside(points[v0], points[v1], points[v2], points[vi]);
					if (ts == 3) //found triside, end walking
					{
						break;
					}
					//否則就往三角下一個去
					t = TRI[t].Adj(ts) / 3;
				}
				//以上定位找到最接近的三角形(作為初始種子), 它會在abc內部(如果它落在abc之外, 會發生不能預期的行為)

				//區域修改
				var affectedTriangles = new List<int>(); //檢查Delaunay條件受影響的三角形
				{
					// Adjacency slots 0, 1 and 2 hold the edges opposite t_a, t_b and t_c.
					var ct = TRI[t]; var (t_a, t_b, t_c) = ct.Vertices; var (x_ca, x_ab, x_bc) = ct.Adjacency;
					//分成三個三角形
					var t_1 = t; var t_2 = TRI.Count; var t_3 = TRI.Count + 1;
					// Each new triangle replaces one old vertex with vi. It keeps the outer edge
					// opposite vi together with its old neighbour, and its other two slots point
					// at the sibling triangles.
					TRI[t_1] = new Triangle((vi, t_b, t_c), (x_ca, t_2 * 3, t_3 * 3));
					TRI.Add(new Triangle((t_a, vi, t_c), (t_1 * 3 + 1, x_ab, t_3 * 3 + 1)));
					TRI.Add(new Triangle((t_a, t_b, vi), (t_1 * 3 + 2, t_2 * 3 + 2, x_bc)));

					// The outer neighbours still point at slots of the old triangle t, so each
					// back reference is redirected to the new triangle that now owns that edge.
					if (x_ca != BD)
						TRI[x_ca / 3].Adj(x_ca % 3, t_1 * 3 + 0);
					if (x_ab != BD)
						TRI[x_ab / 3].Adj(x_ab % 3, t_2 * 3 + 1);
					if (x_bc != BD)
						TRI[x_bc / 3].Adj(x_bc % 3, t_3 * 3 + 2);

					// t_2 contains both vi and t_a, so it becomes their entry in tets.
					tets[hilbertIds[vi]] = t_2;
					tets[hilbertIds[t_a]] = t_2;

					// Pushes the slot opposite vi in each new triangle, i.e. the three outer edges
					// that may now break the Delaunay rule.
					affectedTriangles.Add(t_1 * 3);
					affectedTriangles.Add(t_2 * 3 + 1);
					affectedTriangles.Add(t_3 * 3 + 2);
				}
				//檢查受影響的三角形是否滿足Delaunay條件
				while (affectedTriangles.Count > 0)
				{
					//看上一個受影響三角形
					var closestAffectedTriangle = affectedTriangles.Last();
					affectedTriangles.RemoveAt(affectedTriangles.Count - 1);
					var u = closestAffectedTriangle / 3;
					var ui = closestAffectedTriangle % 3;
					var x_ua = TRI[u].Adj(ui);
					// A boundary edge has no triangle across it, so there is nothing to flip.
					if (x_ua == BD)
						continue;
					var b = x_ua / 3;
					var l = x_ua % 3;
					var (t_a, t_b, t_c) = TRI[b].Vertices;
					//incircle 是 u 在 x_ua 對應邊之三角形的外接圓內
					if (Incirc(points[t_a], points[t_b], points[t_c], points[vi]) == 1)
					{
						//對u三角形改善: 將區域的共有邊由 x_ua更換為 vi-x_ua 的三角形邊
						var u_a = TRI[u].Vert(ui);
						var u_b = TRI[u].Vert((ui + 1) % 3);
						var u_c = TRI[b].Vert(l);
						var u_d = TRI[b].Vert((l + 1) % 3);

						var u_ca = TRI[u].Adj((ui + 1) % 3);
						var u_ab = TRI[u].Adj((ui + 2) % 3);
						var u_bc = TRI[b].Adj((l + 1) % 3);
						var u_da = TRI[b].Adj((l + 2) % 3);

						TRI[u] = new Triangle((u_a, u_b, u_c), (u_bc, b * 3 + 1, u_ab));
						TRI[b] = new Triangle((u_c, u_d, u_a), (u_ca, u * 3 + 1, u_da));

						// Each of the four outer neighbours is redirected to whichever rebuilt
						// triangle now holds its edge.
						if (u_ab != BD)
							TRI[u_ab / 3].Adj(u_ab % 3, u * 3 + 2);
						if (u_bc != BD)
							TRI[u_bc / 3].Adj(u_bc % 3, u * 3 + 0);
						if (u_da != BD)
							TRI[u_da / 3].Adj(u_da % 3, b * 3 + 2);
						if (u_ca != BD)
							TRI[u_ca / 3].Adj(u_ca % 3, b * 3 + 0);

						// After the flip, u_a and u_b sit in u and u_c and u_d sit in b, so the
						// locator entries follow them.
						tets[hilbertIds[u_a]] = u;
						tets[hilbertIds[u_b]] = u;
						tets[hilbertIds[u_c]] = b;
						tets[hilbertIds[u_d]] = b;

						// Queues the edges opposite vi in both rebuilt triangles, so the check
						// spreads outward until every edge passes.
						affectedTriangles.Add(u * 3);
						affectedTriangles.Add(b * 3 + 2);
					}
				}
			}
			//回報結果
			//對前np個點, 保留編號小於np的三角形
			var result = new List<Int32>();
			result.Capacity = TRI.Count * 3; //一定要先定義： 不然用List.Add，每次capacity不夠都會導致size double，這會是災難
			foreach (var tri in TRI)
			{
				var (x, y, z) = tri.Vertices;
				// Any triangle that touches a corner point (index np or above) is dropped, so only
				// triangles among the input points are returned.
				if (x < np && y < np && z < np)
				{
					// Vertices are written in the reverse of their stored order.
					result.Add(z);
					result.Add(y);
					result.Add(x);
				}
			}
			return result;
		}

		/// <summary>
		/// Slot i of Vertices and slot i of Adjacency belong together: the adjacency value is
		/// 3·triangle + slot of the neighbour's matching edge. Because Triangle is a class,
		/// TRI[t].Adj(i, v) changes the stored object itself.
		/// </summary>
		class Triangle
		{
			//逆時鐘存Points
			public ValueTuple<int, int, int> Vertices;
			//存Adjacency
			//注意：作成tri id = Adj值/3, 邊id = Adj%3
			public ValueTuple<int, int, int> Adjacency;

			public Triangle(ValueTuple<int, int, int> Vertices, ValueTuple<int, int, int> Adjacency)
			{
				this.Vertices = Vertices;
				this.Adjacency = Adjacency;
			}

			public int Vert(int index)
			{
				switch (index)
				{
					case 0:
						return Vertices.Item1;
					case 1:
						return Vertices.Item2;
					case 2:
						return Vertices.Item3;
					default:
						// Any index outside 0..2 throws.
						throw new InvalidOperationException();
				}
			}

			public int Adj(int index)
			{
				switch (index)
				{
					case 0:
						return Adjacency.Item1;
					case 1:
						return Adjacency.Item2;
					case 2:
						return Adjacency.Item3;
					default:
						throw new InvalidOperationException();
				}
			}

			public void Adj(int index, int value)
			{
				switch (index)
				{
					case 0:
						Adjacency.Item1 = value;
						break;
					case 1:
						Adjacency.Item2 = value;
						break;
					case 2:
						Adjacency.Item3 = value;
						break;
					default:
						throw new InvalidOperationException();
				}
			}
		}
	}

	internal class CDelaunayTriangulationEngine
	{
		//Static Methods
		protected static GeoLine HullEdge(List<GeoPoint> aPoints)
		{
			// Copies the smallest point by GeoPoint's < into element 0, swapping coordinates
			// between the list's objects. It then keeps the candidate whenever a later point
			// classifies as LEFT or BETWEEN of the line from element 0 to the current candidate.
			GEO_STATUS status;
			var i = 0;
			var minY = 0;
			//finds the topmost vertex
			for (i = 1; i < aPoints.Count; i++)
			{
				if (aPoints[i] < aPoints[minY])
					minY = i;
			}
			//swap aPoints[minY] and aPoints[0]
			GeoPoint temp = new GeoPoint(aPoints[0]);
			aPoints[0].CopyFrom(aPoints[minY]);
			aPoints[minY].CopyFrom(temp);
			minY = 1;
			//finds the vertex that makes the biggest angle
			// angle = min cos <Pi,P0,P1> = 
			//	min<Pi   -  P0,P1  - P0>/(|Pi-P0|*|P1-P0|)
			for (i = 2; i < aPoints.Count; i++)
			{
				status = aPoints[i].Classify(aPoints[0], aPoints[minY]);
				if (status == GEO_STATUS.LEFT || status == GEO_STATUS.BETWEEN)
					minY = i;
			}
			return new GeoLine(aPoints[0], aPoints[minY]);
		}

		protected static void UpdateFrontier(
			CFrontierDictionary frontier,
			GeoPoint a, GeoPoint b)
		{
			// If the edge is already in the frontier, it is closed by removing it. Otherwise the
			// edge is inserted with its endpoints swapped.
			GeoLine line = new GeoLine(a, b);
			if (!frontier.Remove(line))
			{
				GeoPoint temp = new GeoPoint(line.From);
				line.From.CopyFrom(line.To);
				line.To.CopyFrom(temp);
				frontier.Insert(line);
			}
		}

		protected static bool Mate(
			GeoLine e,
			List<GeoPoint> points,
			GeoPoint p)
		{
			//find the point that makes the maxinum angle
			// angle = min cos <Pi,P0,P1> = 
			//	min<Pi   -  P0,P1  - P0>/(|Pi-P0|*|P1-P0|)
			double crx = 0.0;
			// Among the points classified RIGHT of e, the one giving the smallest crx is copied
			// into p. If no point is on the right, p is untouched and false is returned.
			double crxMax = 0.0;
			bool set = true;
			var rotEdge = new GeoLine(e);
			rotEdge.Rot();
			for (var i = 0; i < points.Count; i++)
			{
				if (points[i].Classify(e.From, e.To) == GEO_STATUS.RIGHT)
				{
					var edge = new GeoLine(e.To, points[i]);
					edge.Rot();
					rotEdge.LineIntersect_Deprecated(edge, ref crx);
					if (set || crx < crxMax)
					{
						p.CopyFrom(points[i]);
						crxMax = crx;
						set = false;
					}
				}
			}
			return !set;
		}

		//===================================================
		//construction, destruction
		//===================================================

		public CDelaunayTriangulationEngine()
		{
		}
		~CDelaunayTriangulationEngine()
		{
		}

		//===================================================
		//-----------------Delaunay-------------------------
		//===================================================
		public static Int32 DelaunayTriangulation(
			List<GeoPoint> aPoints,             //the points to create the mesh
			List<Int32> triangleIndexs)    //the indexs of the triangle, in format of T1(aPoints[1], aPoints[0], aPoints[2]), T2 ...
		{
			int count = 0;
			triangleIndexs.Clear();
			if (aPoints.Count >= 3)
			{
				// p is reused as Mate's output on every pass, and its Data carries the chosen
				// point's index.
				GeoPoint p = new GeoPoint();
				GeoPoint c = new GeoPoint();
				List<GeoPoint> _aPoints = new List<GeoPoint>();
				CFrontierDictionary frontier = new CFrontierDictionary();
				GeoLine newEdge;
				GeoBoundary boundary = new GeoBoundary();
				//find the biggest polygon to coverage the points.
				for (var i = 0; i < aPoints.Count; i++)
				{
					// The bounding box of the input points feeds the centring step below.
					if (i == 0)
					{
						boundary.west = boundary.east = aPoints[i].x;
						boundary.north = boundary.south = aPoints[i].y;
					}
					else
					{
						if (aPoints[i].x < boundary.west)
							boundary.west = aPoints[i].x;
						if (aPoints[i].x > boundary.east)
							boundary.east = aPoints[i].x;
						if (aPoints[i].y < boundary.south)
							boundary.south = aPoints[i].y;
						if (aPoints[i].y > boundary.north)
							boundary.north = aPoints[i].y;
					}
				}
				//put the center point of the polygon to (0,0) and transform all points
				c.CopyFrom(boundary.Center);
				for (var i = 0; i < aPoints.Count; i++)
				{
					GeoPoint _p = new GeoPoint();
					_p.CopyFrom(aPoints[i] - c);
					// Data keeps the original index, so the triples stay valid even after HullEdge
					// rearranges the coordinates in the copies.
					_p.Data = i;
					_aPoints.Add(_p);
				}

				newEdge = HullEdge(_aPoints);
				frontier.Insert(newEdge);
				// Each popped edge either yields the triangle (From, To, mate) and updates the
				// frontier with its two other edges, or is dropped when no point lies to its
				// right.
				while (!frontier.IsEmpty())
				{
					//remove the most clockwise line in the frontier
					newEdge.CopyFrom(frontier.RemoveMin());
					if (Mate(newEdge, _aPoints, p))
					{
						UpdateFrontier(frontier, p, newEdge.From);
						UpdateFrontier(frontier, newEdge.To, p);
						triangleIndexs.Add(newEdge.From.Data);
						triangleIndexs.Add(newEdge.To.Data);
						triangleIndexs.Add(p.Data);
					}
				}
			}
			return count = triangleIndexs.Count / 3;
		}

		//===================================================
		//-----------------FrontierDictionary(inner class)
		//-----------------Insert/Find/Remove-----
		//===================================================

		protected class CFrontierDictionary
		{

			/// <summary>
			/// m_Buffer is in descending order by GeoLine's &lt; and &gt; operators. A line larger
			/// than the first entry or smaller than the last cannot be present, and a middle entry
			/// smaller than the line sends the search to the left half.
			/// </summary>
			protected int FindIndex(int beinIndex, int endIndex, GeoLine line)
			{
				if (m_Buffer[beinIndex] == line)
					return beinIndex;
				if (m_Buffer[endIndex] == line)
					return endIndex;
				if (m_Buffer[beinIndex] < line) //since this Dictionary is sorted with line.from, there is no need to search anymore.
					return -1;
				if (m_Buffer[endIndex] > line)
					return -1;
				int result = -1;
				// Once two or fewer entries remain, they are scanned directly; the recursion keeps
				// the middle entry in both halves.
				if (endIndex - beinIndex <= 1)
				{
					for (var i = beinIndex; i <= endIndex; i++)
					{
						if (m_Buffer[i] == line)
						{
							result = i;
							break;
						}
					}
				}
				else
				{
					var middle = (beinIndex + endIndex) / 2;
					if (m_Buffer[middle] == line)
						return middle;
					else if (m_Buffer[middle] < line)
						return FindIndex(beinIndex, middle, line);
					else
						return FindIndex(middle, endIndex, line);
				}
				return result;
			}

			protected List<GeoLine> m_Buffer = new List<GeoLine>();

			public CFrontierDictionary()
			{
			}

			~CFrontierDictionary()
			{
				RemoveAll();
			}

			public bool Remove(GeoLine line)
			{
				bool result = false;
				if (m_Buffer.Count > 0)
				{
					var index = FindIndex(0, m_Buffer.Count - 1, line);
					if (index != -1)
					{
						m_Buffer.RemoveAt(index);
						result = true;
					}
				}
				return result;
			}

			public void Insert(GeoLine line)
			{
				// Scanning from the end, the line goes right after the last entry greater than it,
				// ahead of any equal entries, which keeps the order descending.
				int index = m_Buffer.Count; //insert on the end of the list
				if (m_Buffer.Count > 0)
				{
					for (var i = m_Buffer.Count - 1; i >= 0; i--)
					{
						if (m_Buffer[i] > line)
							break;
						else
							index = i;
					}
				}
				m_Buffer.Insert(index, new GeoLine(line));
			}

			public bool IsEmpty()
			{
				return m_Buffer.Count == 0;
			}

			public GeoLine RemoveMin() //remove the most clockwise-line in the frontier
			{
				// The last entry is the smallest in the descending order, so removing from the end
				// takes the minimum.
				GeoLine result = new GeoLine(m_Buffer[m_Buffer.Count - 1]);
				m_Buffer.RemoveAt(m_Buffer.Count - 1);
				return result;
			}

			public void RemoveAll()
			{
				m_Buffer.Clear();
			}

		}
	}
}
