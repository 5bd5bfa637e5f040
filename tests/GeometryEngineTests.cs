/*
 * Checks polygon-set combining, the grid combine engine, buffers, simplification, Delaunay
 * triangulation, label placement and cadastral edge matching, each against areas and counts worked
 * out by hand. Rect, P and Line come from GeometryTests through the static using. Set and Combine
 * build the inputs and fail early if a combine reports failure. TriangleArea and AssertDelaunay
 * check a triangulation's coverage and its empty-circumcircle property from nothing but the
 * returned index triples.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelvaLin.Geometry;
using Xunit;
using static WelvaLin.Tests.GeometryTests;

namespace WelvaLin.Tests
{
    /// <summary>Polygon-set combining, buffers, simplification, Delaunay, label points and cadastral edges.</summary>
    public class GeometryEngineTests
    {
        /// <summary>
        /// Puts the given polygons into Bounds in order and adds no holes; tests that need holes
        /// add them to Holes afterwards.
        /// </summary>
        static GeoPolygonSet Set(params GeoPolygon[] bounds)
        {
            GeoPolygonSet set = new GeoPolygonSet();
            set.Bounds.AddRange(bounds);
            return set;
        }

        static GeoPolygonSet Combine(GeoPolygonSet a, GeoPolygonSet b, GEO_CB_TYPE op)
        {
            // A combine that returns false fails here, so later asserts never run against a result
            // the call did not fill.
            Assert.True(a.CombinPolygonSet(b, out GeoPolygonSet result, op));
            return result;
        }

        [Fact]
        public void OverlappingSetsCombineIntoIntersectionUnionAndDifferences()
        {
            // Two 10 by 10 squares overlap in the 5 by 5 square from (5, 5) to (10, 10): AND is
            // 25, OR is 100 + 100 - 25 = 175, and each difference is 100 - 25 = 75.
            GeoPolygonSet a = Set(Rect(0, 0, 10, 10)), b = Set(Rect(5, 5, 15, 15));
            GeoPolygonSet and = Combine(a, b, GEO_CB_TYPE.AND);
            Assert.Equal(25, and.GetArea(), 6);
            Assert.Single(and.Bounds);
            Assert.Equal(Rect(5, 5, 10, 10).Boundary, and.Boundary);
            GeoPolygonSet or = Combine(a, b, GEO_CB_TYPE.OR);
            Assert.Equal(175, or.GetArea(), 6);
            // The union outline is (0,0), (10,0), (10,5), (15,5), (15,15), (5,15), (5,10), (0,10),
            // which gives eight vertices, and it must come back clockwise.
            Assert.Equal(8, or.Bounds.Single().Count);
            Assert.True(Utility.IsClockwise(or.Bounds[0].Buffer));
            // SUBDST keeps the first set less the second, SUBSRC the second less the first.
            GeoPolygonSet aLessB = Combine(a, b, GEO_CB_TYPE.SUBDST);
            Assert.Equal(75, aLessB.GetArea(), 6);
            // (2, 2) lies only in the first square and (7, 7) in the overlap, so only (2, 2)
            // survives the first difference.
            Assert.True(aLessB.Include(P(2, 2)) && !aLessB.Include(P(7, 7)));
            GeoPolygonSet bLessA = Combine(a, b, GEO_CB_TYPE.SUBSRC);
            Assert.Equal(75, bLessA.GetArea(), 6);
            Assert.True(bLessA.Include(P(12, 12)) && !bLessA.Include(P(7, 7)));
        }

        /// <summary>
        /// Each row gives the second rectangle, then the expected areas, the hole count of the
        /// first difference and the bound count of the union. A shared edge at x = 10 merges into
        /// one bound. The disjoint squares stay as two bounds. The 4 by 4 inner square leaves 100 -
        /// 16 = 84 with one hole.
        /// </summary>
        [Theory]
        // touching along an edge
        [InlineData(10, 0, 20, 10, 0, 200, 100, 100, 0, 1)]
        // disjoint
        [InlineData(20, 20, 30, 30, 0, 200, 100, 100, 0, 2)]
        // the second inside the first: the difference has a hole
        [InlineData(3, 3, 7, 7, 16, 100, 84, 0, 1, 1)]
        public void TouchingDisjointAndContainedSetsCombine(double x0, double y0, double x1, double y1,
            double and, double or, double aLessB, double bLessA, int holesOfALessB, int boundsOfOr)
        {
            GeoPolygonSet a = Set(Rect(0, 0, 10, 10)), b = Set(Rect(x0, y0, x1, y1));
            Assert.Equal(and, Combine(a, b, GEO_CB_TYPE.AND).GetArea(), 6);
            GeoPolygonSet union = Combine(a, b, GEO_CB_TYPE.OR);
            Assert.Equal(or, union.GetArea(), 6);
            Assert.Equal(boundsOfOr, union.Bounds.Count);
            GeoPolygonSet difference = Combine(a, b, GEO_CB_TYPE.SUBDST);
            Assert.Equal(aLessB, difference.GetArea(), 6);
            Assert.Equal(holesOfALessB, difference.Holes.Count);
            Assert.Equal(bLessA, Combine(a, b, GEO_CB_TYPE.SUBSRC).GetArea(), 6);
        }

        [Fact]
        public void HoledAndManyBoundSetsCombine()
        {
            // The holed square covers 100 - 16 = 84, and the 10 by 20 rectangle covers 200. The
            // part of the holed square with x from 5 to 10 is 50, less the 2 by 4 half of the
            // hole, giving 42. So the union is 84 + 200 - 42 = 242, the first difference 84 - 42 =
            // 42 and the second 200 - 42 = 158.
            GeoPolygonSet holed = Set(Rect(0, 0, 10, 10));
            holed.Holes.Add(Rect(3, 3, 7, 7));
            GeoPolygonSet right = Set(Rect(5, -5, 15, 15));
            Assert.Equal(42, Combine(holed, right, GEO_CB_TYPE.AND).GetArea(), 6);
            // The half of the hole outside the other set stays a hole of the union.
            GeoPolygonSet union = Combine(holed, right, GEO_CB_TYPE.OR);
            Assert.Equal(242, union.GetArea(), 6);
            Assert.Equal(8, union.Holes.Single().GetArea(), 6);
            Assert.Equal(42, Combine(holed, right, GEO_CB_TYPE.SUBDST).GetArea(), 6);
            Assert.Equal(158, Combine(holed, right, GEO_CB_TYPE.SUBSRC).GetArea(), 6);

            // The 10 by 2 bar overlaps each 4 by 4 square in a 2 by 2 piece, giving two bounds and
            // 8 in all. The bar also bridges the squares, so the union is one bound of 16 + 16 +
            // 20 - 8 = 44.
            GeoPolygonSet two = Set(Rect(0, 0, 4, 4), Rect(10, 0, 14, 4)), bar = Set(Rect(2, 1, 12, 3));
            Assert.Equal(2, Combine(two, bar, GEO_CB_TYPE.AND).Bounds.Count);
            Assert.Equal(8, Combine(two, bar, GEO_CB_TYPE.AND).GetArea(), 6);
            GeoPolygonSet joined = Combine(two, bar, GEO_CB_TYPE.OR);
            Assert.Equal(44, joined.GetArea(), 6);
            Assert.Single(joined.Bounds);
            Assert.Equal(24, Combine(two, bar, GEO_CB_TYPE.SUBDST).GetArea(), 6);
            Assert.Equal(12, Combine(two, bar, GEO_CB_TYPE.SUBSRC).GetArea(), 6);

            // Two polygons combine the same way; a set without bounds leaves the other side.
            Assert.True(Rect(0, 0, 4, 4).CombinPolygon(new GeoPolygon(new List<GeoPoint> { P(2, -2), P(6, 2), P(2, 6) }), out GeoPolygonSet tri, GEO_CB_TYPE.OR));
            // The triangle's area is 16. It overlaps the square only where x runs from 2 to 4,
            // which is 8, so the union is 16 + 16 - 8 = 24.
            Assert.Equal(24, tri.GetArea(), 6);
            Assert.Equal(16, Combine(Set(Rect(0, 0, 4, 4)), new GeoPolygonSet(), GEO_CB_TYPE.OR).GetArea(), 6);
            Assert.Empty(Combine(Set(Rect(0, 0, 4, 4)), new GeoPolygonSet(), GEO_CB_TYPE.AND).Bounds);
        }

        [Fact]
        public void GridCombineEngineSplitsAndBuffers()
        {
            // SplitBy gives the same pieces as AND and the first difference: 25 inside and 75
            // outside.
            Assert.True(Rect(0, 0, 10, 10).SplitBy(Rect(5, 5, 15, 15), out GeoPolygonSet inside, out GeoPolygonSet outside));
            Assert.Equal(25, inside.GetArea(), 6);
            Assert.Equal(75, outside.GetArea(), 6);
            GeoPolygonSet holed = Set(Rect(0, 0, 10, 10));
            holed.Holes.Add(Rect(3, 3, 7, 7));
            Assert.True(CGeoCombineEngine.CombinePolygonSet(holed, Set(Rect(5, -5, 15, 15)), out GeoPolygonSet union, GEO_CB_TYPE.OR));
            Assert.Equal(242, union.GetArea(), 6);
            Assert.Single(union.Holes);
            // Called directly, the engine returns false when one set has no bounds, whereas
            // CombinPolygonSet above still succeeds for OR.
            Assert.False(CGeoCombineEngine.CombinePolygonSet(holed, new GeoPolygonSet(), out _, GEO_CB_TYPE.OR));

            // Buffers are 16-gon rounded: a square of side 10 gains its edges' bands and corner arcs.
            double disc = 8 * Math.Sin(Math.PI / 8);
            Assert.True(P(1, 1).MakeBuffer(1, out GeoPolygonSet dot));
            Assert.Equal(disc, dot.GetArea(), 6);
            Assert.True(new GeoLine(P(0, 0), P(10, 0)).MakeBuffer(1, out GeoPolygonSet band));
            Assert.Equal(20 + disc, band.GetArea(), 6);
            Assert.True(Set(Rect(0, 0, 10, 10)).MakeBuffer(1, out GeoPolygonSet grown));
            Assert.Equal(140 + disc, grown.GetArea(), 6);
            Assert.True(grown.Include(P(-0.5, 5)) && !grown.Include(P(-1.5, 5)));
        }

        [Fact]
        public void SimplifyDropsVerticesWithinTheTolerance()
        {
            // Simplify returns the number of vertices left. At tolerance 0.5 the limit is 0.125,
            // and (7, 0.05) spans 0.5 · 2 · 0.05 = 0.05 with (6, 0) and (8, 0), so it goes. At
            // tolerance 5 the limit is 12.5, so even the spike at (5, 3), with area 3, is dropped.
            GeoPolyline zigzag = Line(0, 0, 1, 0.1, 2, -0.1, 3, 0.1, 4, 0, 5, 3, 6, 0, 7, 0.05, 8, 0);
            // A vertex goes while the triangle it makes with its neighbours is under tolerance² / 2.
            GeoPolyline fine = new GeoPolyline(zigzag);
            Assert.Equal(8, fine.Simplify(0.5));
            Assert.DoesNotContain(P(7, 0.05), fine.Buffer);
            GeoPolyline coarse = new GeoPolyline(zigzag);
            Assert.Equal(2, coarse.Simplify(5.0));
            Assert.Equal(new[] { P(0, 0), P(8, 0) }, coarse.Buffer);
            GeoPolyline counted = new GeoPolyline(zigzag);
            // The long overload is checked by its result only: here four vertices remain, and the
            // spike is among those dropped.
            Assert.Equal(4, counted.Simplify(4L));
            Assert.Equal(new[] { P(0, 0), P(4, 0), P(6, 0), P(8, 0) }, counted.Buffer);
            // A vertex in line with its neighbours goes, though rounding takes its area below zero.
            GeoPolyline straight = Line(0, 0, 1, 1, 4, 4, 4, 8);
            Assert.Equal(3, straight.Simplify(1.0));
            Assert.DoesNotContain(P(1, 1), straight.Buffer);

            GeoPolygon wavy = new GeoPolygon(new List<GeoPoint> { P(0, 0), P(5, 0.1), P(10, 0), P(10, 10), P(5, 9.9), P(0, 10) });
            GeoPolygon square = new GeoPolygon(wavy);
            // Dropping the two near-midpoints leaves the plain 10 by 10 square. In the set, the
            // hole also loses (5, 3.05), leaving 4 + 4 vertices and 100 - 16 = 84.
            Assert.Equal(4, square.Simplify(1.0));
            Assert.Equal(100, square.GetArea(), 9);
            Assert.Equal(4, new GeoPolygon(wavy).Simplify(4));
            GeoPolygonSet set = new GeoPolygonSet(wavy);
            set.Holes.Add(new GeoPolygon(new List<GeoPoint> { P(3, 3), P(5, 3.05), P(7, 3), P(7, 7), P(3, 7) }));
            Assert.Equal(8, set.Simplify(1.0));
            Assert.Equal(84, set.GetArea(), 9);
        }

        [Fact]
        public void SimplifyKeepsVerticesWhoseRemovalWouldCross()
        {
            // Dropping (4, 0.2) would cut the polyline's own last segment.
            GeoPolyline hook = Line(0, 0, 4, 0.2, 8, 0, 8, 3, 4, -1);
            // Without a list, (4, 0.2) is dropped and four vertices remain. The overload taking a
            // list, even an empty one, keeps all five.
            Assert.Equal(4, new GeoPolyline(hook).Simplify(2.0));
            Assert.Equal(5, new GeoPolyline(hook).Simplify(2.0, new List<GeoPolyline>()));
            GeoPolyline notch = new GeoPolyline(Line(0, 0, 3, 5, 6, 0, 7, 0.05, 8, 0, 11, 5, 14, 0));
            // Here (7, 0.05) can go without any crossing, so the seven vertices drop to six.
            Assert.Equal(6, notch.Simplify(1.0, new List<GeoPolyline>()));
            Assert.DoesNotContain(P(7, 0.05), notch.Buffer);
            // A protected polyline may not be cut, one farther away does not matter.
            GeoPolyline arch = Line(0, 0, 5, 1, 10, 0);
            // (5, 1) spans an area of 5, under the limit of 4² / 2 = 8. The chord from (0, 0) to
            // (10, 0) would cross the protected segment at (5, 0), so the vertex stays.
            Assert.Equal(3, new GeoPolyline(arch).Simplify(4.0, new List<GeoPolyline> { Line(5, -1, 5, 0.5) }));
            Assert.Equal(2, new GeoPolyline(arch).Simplify(4.0, new List<GeoPolyline> { Line(50, -1, 50, 0.5) }));
        }

        static double TriangleArea(List<GeoPoint> points, List<int> triangles)
        {
            double area = 0;
            // The guard i + 2 < Count skips any trailing indices that do not form a full triple.
            for (int i = 0; i + 2 < triangles.Count; i += 3)
                area += new GeoPolygon(new List<GeoPoint> { points[triangles[i]], points[triangles[i + 1]], points[triangles[i + 2]] }).GetArea();
            return area;
        }

        /// <summary>Each triangle is clockwise and its circumcircle holds no other point.</summary>
        static void AssertDelaunay(List<GeoPoint> points, List<int> triangles)
        {
            Assert.Equal(0, triangles.Count % 3);
            for (int i = 0; i < triangles.Count; i += 3)
            {
                GeoPoint a = points[triangles[i]], b = points[triangles[i + 1]], c = points[triangles[i + 2]];
                // d equals twice the shoelace sum, so its sign gives orientation, with negative
                // meaning clockwise. It is also the denominator of the circumcentre formula on the
                // next lines.
                double d = 2 * (a.x * (b.y - c.y) + b.x * (c.y - a.y) + c.x * (a.y - b.y));
                Assert.True(d < 0, "triangle " + i / 3 + " is not clockwise");
                double a2 = a.x * a.x + a.y * a.y, b2 = b.x * b.x + b.y * b.y, c2 = c.x * c.x + c.y * c.y;
                GeoPoint centre = P((a2 * (b.y - c.y) + b2 * (c.y - a.y) + c2 * (a.y - b.y)) / d, (a2 * (c.x - b.x) + b2 * (a.x - c.x) + c2 * (b.x - a.x)) / d);
                double r = centre.Distance(a);
                // The 1e-9 slack lets the triangle's own three vertices, which lie exactly at
                // distance r, pass.
                Assert.All(points, p => Assert.True(centre.Distance(p) > r - 1e-9, "point inside the circle of triangle " + i / 3));
            }
        }

        [Fact]
        public void DelaunayTriangulatesPoints()
        {
            List<GeoPoint> square = new List<GeoPoint> { P(0, 0), P(10, 0), P(10, 10), P(0, 10), P(5, 5) };
            List<int> star = Utility.DelaunayTriangulation(square);
            // A square with its centre splits into four triangles, and every triple holds index 4.
            Assert.Equal(12, star.Count);
            Assert.All(Enumerable.Range(0, 4), t => Assert.Contains(4, star.Skip(t * 3).Take(3)));
            List<GeoPoint> points = new List<GeoPoint> { P(0, 0), P(10, 0), P(10, 10), P(0, 10), P(3, 4), P(7, 2), P(6, 7), P(2, 8), P(5, 5.5) };
            List<int> triangles = Utility.DelaunayTriangulation(points);
            // For n points with h on the hull, a triangulation has 2n - h - 2 triangles. Here that
            // is 18 - 4 - 2 = 12, which is 36 indices covering the 100-unit square.
            Assert.Equal(12 * 3, triangles.Count);
            AssertDelaunay(points, triangles);
            Assert.Equal(100, TriangleArea(points, triangles), 9);

            // The engine no public call reaches walks a frontier of edges instead.
            List<GeoPoint> quad = new List<GeoPoint> { P(0, 0), P(10, 1), P(9, 9), P(1, 10), P(4, 3), P(6, 6), P(2, 6) };
            List<int> mesh = new List<int>();
            // The engine returns the triangle count, 2·7 - 4 - 2 = 8. The shoelace area of the
            // quadrilateral is (0 + 81 + 81 + 0) / 2 = 81.
            Assert.Equal(8, CDelaunayTriangulationEngine.DelaunayTriangulation(quad, mesh));
            AssertDelaunay(quad, mesh);
            Assert.Equal(81, TriangleArea(quad, mesh), 9);
        }

        [Fact]
        public void DelaunaySkipsCollinearAndRepeatedPoints()
        {
            List<GeoPoint> row = new List<GeoPoint> { P(0, 0), P(1, 0), P(2, 0), P(3, 0) };
            List<int> triangles = new List<int>();
            // Collinear points and a pair of points span no area, so neither path yields a
            // triangle.
            Assert.Empty(Utility.DelaunayTriangulation(row));
            Assert.Equal(0, CDelaunayTriangulationEngine.DelaunayTriangulation(row, triangles));
            Assert.Empty(Utility.DelaunayTriangulation(new List<GeoPoint> { P(0, 0), P(1, 1) }));
            // A repeated point adds no area: the square is covered once.
            List<GeoPoint> twice = new List<GeoPoint> { P(0, 0), P(10, 0), P(0, 10), P(0, 0), P(10, 10) };
            Assert.Equal(100, TriangleArea(twice, Utility.DelaunayTriangulation(twice)), 9);
            Assert.Equal(2, CDelaunayTriangulationEngine.DelaunayTriangulation(twice, triangles));
            Assert.Equal(100, TriangleArea(twice, triangles), 9);
        }

        [Fact]
        public void LabelPointsSitOnTheLongestStretchInside()
        {
            // Labels come back in bound order. The 10 by 4 rectangle is labelled at its centre (5,
            // 2).
            GeoPolygonSet set = Set(Rect(0, 0, 10, 4),
                new GeoPolygon(new List<GeoPoint> { P(20, 0), P(30, 0), P(30, 10), P(28, 10), P(28, 2), P(20, 2) }), Rect(40, 0, 50, 10));
            set.Holes.Add(Rect(42, 2, 48, 8));
            GeoPoint[] labels = Utility.CreatePolygonSetTagLocates(set);
            Assert.Equal(3, labels.Length);
            Near(P(5, 2), labels[0]);
            // The L's box centre (25, 5) is outside it; the rays from there find the arm.
            Assert.True(set.Bounds[1].Include(labels[1]));
            // The hole splits both rays into equal stretches; the first of the horizontal ones wins.
            Near(P(41, 5), labels[2]);
        }

        [Fact]
        public void CadastralParcelsSharingAnEdgeWithUseZoningAreFound()
        {
            // The first zone shares x = 10 with parcel 0 and x = 20 with parcel 1. The second zone
            // overlaps parcel 2 but shares no edge line with it.
            List<GeoPolygonSet> parcels = new List<GeoPolygonSet> { Set(Rect(0, 0, 10, 10)), Set(Rect(20, 0, 30, 10)), Set(Rect(40, 0, 50, 10)) };
            List<GeoPolygonSet> zones = new List<GeoPolygonSet> { Set(Rect(10, 0, 20, 10)), Set(Rect(45, 5, 60, 20)) };
            List<int> found = new List<int>();
            Assert.Equal(2, Utility.CheckCadastralAdjacentEdgeToUseZoning(parcels, zones, 0.01, found));
            Assert.Equal(new[] { 0, 1 }, found);
            // An edge off by 0.005 counts within the tolerance only.
            List<GeoPolygonSet> shifted = new List<GeoPolygonSet> { Set(Rect(10.005, 0, 20, 10)) };
            Assert.Equal(2, Utility.CheckCadastralAdjacentEdgeToUseZoning(parcels, shifted, 0.01, found));
            // At tolerance 0.01 the 0.005 gap still counts, but at 0.001 only the exact edge at x
            // = 20 does. Found then holds only this call's index.
            Assert.Equal(1, Utility.CheckCadastralAdjacentEdgeToUseZoning(parcels, shifted, 0.001, found));
            Assert.Equal(new[] { 1 }, found);
            // With no zones, nothing matches and the count is zero.
            Assert.Equal(0, Utility.CheckCadastralAdjacentEdgeToUseZoning(parcels, new List<GeoPolygonSet>(), 0.01, found));
        }
    }
}
