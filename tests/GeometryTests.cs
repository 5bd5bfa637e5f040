/*
 * Tests for the geometry library. They cover points and segments, polylines, polygons and polygon
 * sets with holes, clipping to a box, boundary equality and scaling, the grid index over segments,
 * and the window-to-viewport transform. The helpers P, Rect, Line and Near build shapes and
 * compare points within 1e-9. Every test builds its own shapes, so no state is shared between
 * tests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelvaLin.Geometry;
using Xunit;

namespace WelvaLin.Tests
{
    /// <summary>2D primitives, line clip, grid search and the view transform.</summary>
    public class GeometryTests
    {
        internal static GeoPoint P(double x, double y) { return new GeoPoint(x, y); }

        /// <summary>
        /// The corners go (x0,y0), (x1,y0), (x1,y1), (x0,y1). For Rect(0,0,10,10) that is
        /// counter-clockwise with y up. GeoPolygon stores rings clockwise, as the polygon test
        /// shows.
        /// </summary>
        internal static GeoPolygon Rect(double x0, double y0, double x1, double y1)
        {
            return new GeoPolygon(new List<GeoPoint> { P(x0, y0), P(x1, y0), P(x1, y1), P(x0, y1) });
        }

        /// <summary>
        /// Values are read in x,y pairs. The loop needs i + 1 &lt; Length, so a trailing odd value
        /// is ignored.
        /// </summary>
        internal static GeoPolyline Line(params double[] xy)
        {
            List<GeoPoint> points = new List<GeoPoint>();
            for (int i = 0; i + 1 < xy.Length; i += 2)
                points.Add(P(xy[i], xy[i + 1]));
            return new GeoPolyline(points);
        }

        /// <summary>
        /// Compares points by Euclidean distance and prints both points on failure.
        /// </summary>
        internal static void Near(GeoPoint expected, GeoPoint actual)
        {
            Assert.True(expected.Distance(actual) < 1e-9, $"expected ({expected.x}, {expected.y}), got ({actual.x}, {actual.y})");
        }

        [Fact]
        public void PointsAndLinesMeasureClassifyAndCross()
        {
            Assert.Equal(5, P(0, 0).Distance(P(3, 4)), 9);
            // PolarAngle is in degrees from 0 to 360. Points below the x axis give 225, 315 and
            // 270, not negative angles.
            Assert.Equal(225, P(-1, -1).PolarAngle, 5);
            Assert.Equal(315, P(1, -1).PolarAngle, 5);
            Assert.Equal(270, P(0, -2).PolarAngle, 9);

            GeoLine line = new GeoLine(P(0, 0), P(10, 0));
            // Points are classed against the directed segment (0,0)->(10,0). y > 0 is LEFT and y <
            // 0 is RIGHT. On the line, a point before the start is BEHIND, one past the end is
            // BEYOND, one inside is BETWEEN, and the two ends are ORIGIN and DESTINATION.
            GEO_STATUS[] classes = new[] { P(5, 1), P(5, -1), P(-2, 0), P(12, 0), P(5, 0), P(0, 0), P(10, 0) }.Select(line.Classify).ToArray();
            Assert.Equal(new[] { GEO_STATUS.LEFT, GEO_STATUS.RIGHT, GEO_STATUS.BEHIND, GEO_STATUS.BEYOND, GEO_STATUS.BETWEEN, GEO_STATUS.ORIGIN, GEO_STATUS.DESTINATION }, classes);
            // Off the segment's span the distance is to the nearer end.
            Assert.Equal(3, line.Distance(P(5, 3)), 9);
            // (-3,4) is nearest the end (0,0): sqrt(9 + 16) = 5. (13,4) is likewise 5 from (10,0).
            Assert.Equal(5, line.Distance(P(-3, 4)), 9);
            Assert.Equal(5, line.Distance(P(13, 4)), 9);
            // The nearest approach of the two segments is the other segment's end (0,3), straight
            // above this segment's origin.
            Assert.Equal(3, line.Distance(new GeoLine(P(0, 3), P(10, 5))), 9);

            // Intersect writes the crossing point into this instance.
            GeoPoint hit = new GeoPoint();
            Assert.Equal(GEO_STATUS.SKEW_CROSS, line.Intersect(new GeoLine(P(4, -2), P(4, 2)), hit));
            Near(P(4, 0), hit);
            // The supporting lines meet at (4,0), but the second segment only spans y 1..3, so the
            // segments do not cross.
            Assert.Equal(GEO_STATUS.SKEW_NO_CROSS, line.Intersect(new GeoLine(P(4, 1), P(4, 3)), hit));
            Assert.Equal(GEO_STATUS.PARALLEL, line.Intersect(new GeoLine(P(0, 1), P(10, 1)), hit));
            // Segments about 5e-5 long, as in degrees, still cross.
            Assert.Equal(GEO_STATUS.SKEW_CROSS, new GeoLine(P(121, 25), P(121.00005, 25)).Intersect(new GeoLine(P(121.00002, 24.99998), P(121.00002, 25.00002)), hit));
            // The segments overlap on x 5..10, and hit is set to (5,0), where the overlap begins.
            Assert.Equal(GEO_STATUS.COLLINEAR, line.Intersect(new GeoLine(P(5, 0), P(15, 0)), hit));
            Near(P(5, 0), hit);
            double t = 0;
            // This overload gives the crossing as a fraction along this segment: x = 4 on 0..10
            // gives 0.4.
            line.Intersect(new GeoLine(P(4, -2), P(4, 2)), ref t);
            Assert.Equal(0.4, t, 9);
            // A crossing at an end point counts only when end points are included; z follows this line.
            GeoLine corner = new GeoLine(P(10, 0), P(10, 4));
            Assert.False(line.IsIntersect(corner, false, hit));
            Assert.True(line.IsIntersect(corner, true, hit));
            Assert.True(new GeoLine(new GeoPoint(0, 0, 0), new GeoPoint(10, 0, 10)).IsIntersect(new GeoLine(P(5, -1), P(5, 1)), true, hit, true));
            // This line's z runs from 0 to 10, and the crossing at x = 5 is halfway along, so z is
            // 5.
            Assert.Equal(5, hit.z, 9);
        }

        [Fact]
        public void PolylinesMeasureLengthNearPointsAndCrossings()
        {
            GeoPolyline bend = Line(0, 0, 10, 0, 10, 10);
            // The two legs are each 10 long, 20 in all.
            Assert.Equal(20, bend.Length, 9);
            GeoPoint near = new GeoPoint();
            // GetNearPoint returns the distance and writes the nearest point. For (12,5) that is
            // the foot (10,5) on the vertical leg.
            Assert.Equal(2, bend.GetNearPoint(P(12, 5), near), 9);
            Near(P(10, 5), near);
            // The other polyline's end (9,1) lies 1 from both legs of the bend.
            Assert.Equal(1, bend.Distance(Line(3, 2, 5, 7, 9, 1)), 9);

            List<GeoPoint> crossings = new List<GeoPoint>();
            // The count is returned and each crossing is appended: (5,0) on the first leg, then
            // (10,5) on the second.
            Assert.Equal(2, bend.Intersect(Line(5, -5, 5, 5, 15, 5), crossings));
            Near(P(5, 0), crossings[0]);
            Near(P(10, 5), crossings[1]);
            // With slice false a touch at an end point is no crossing.
            Assert.True(Line(0, 0, 4, 0).IsIntersect(Line(4, 0, 4, 4), true));
            Assert.False(Line(0, 0, 4, 0).IsIntersect(Line(4, 0, 4, 4), false));
            // The segment lies inside the bend's corner and touches neither leg.
            Assert.False(bend.IsIntersect(Line(5, 1, 8, 5)));
        }

        [Fact]
        public void PolygonsAreStoredClockwiseWithAreaAndContainment()
        {
            // Counter-clockwise with y up; the triangle's area is 4 * 3 / 2 = 6.
            List<GeoPoint> ccw = new List<GeoPoint> { P(0, 0), P(4, 0), P(4, 3) };
            Assert.False(Utility.IsClockwise(ccw));
            GeoPolygon triangle = new GeoPolygon(ccw);
            Assert.True(Utility.IsClockwise(triangle.Buffer));
            // After reordering, the corner (4,0) is still at index 1.
            Near(P(4, 0), triangle[1]);
            Assert.Equal(6, triangle.GetArea(), 9);
            // The repeated closing point is dropped.
            Assert.Equal(4, new GeoPolygon(new List<GeoPoint> { P(0, 0), P(0, 3), P(4, 3), P(4, 0), P(0, 0) }).Count);

            // A 10 x 10 square with a 6 x 6 notch cut from (4,4) to (10,10), so the area is 100 -
            // 36 = 64. The reflex corner at (4,4) makes it non-convex.
            GeoPolygon ell = new GeoPolygon(new List<GeoPoint> { P(0, 0), P(10, 0), P(10, 4), P(4, 4), P(4, 10), P(0, 10) });
            Assert.Equal(64, ell.GetArea(), 9);
            Assert.False(ell.IsConvex());
            Assert.True(Rect(0, 0, 10, 10).IsConvex());

            bool onBound = false;
            // PtInPolygon returns whether the point is in and sets onBound. (2,8) is inside. (4,7)
            // lies on the edge x = 4, so it counts as in with onBound true. (7,7) is in the notch.
            Assert.True(ell.PtInPolygon(P(2, 8), ref onBound));
            Assert.False(onBound);
            Assert.True(ell.PtInPolygon(P(4, 7), ref onBound));
            Assert.True(onBound);
            Assert.False(ell.PtInPolygon(P(7, 7), ref onBound));
            Assert.False(ell.Include(P(7, 7)));
            Assert.True(ell.Include(new GeoLine(P(1, 9), P(1, 1))));
            // The diagonal passes through the notch, for example at (5,5), so it is not included.
            Assert.False(ell.Include(new GeoLine(P(1, 9), P(9, 1))));
            // Polygons touching the outline are held only when the bound may be shared.
            GeoPolygon square = Rect(0, 0, 10, 10);
            Assert.True(square.Include(Rect(2, 2, 4, 4), false));
            Assert.False(square.Include(Rect(0, 0, 4, 4), false));
            Assert.True(square.Include(Rect(0, 0, 4, 4), true));
            // This rectangle runs past x = 10, out of the square.
            Assert.False(square.Include(Rect(2, 2, 14, 4), true));
        }

        [Fact]
        public void PolygonsMeasureDistanceAndOverlap()
        {
            GeoPolygon square = Rect(0, 0, 10, 10);
            // (13,14) is 3 and 4 away from the corner (10,10), giving 5. An interior point is at
            // distance 0.
            Assert.Equal(5, square.Distance(P(13, 14)), 9);
            Assert.Equal(0, square.Distance(P(5, 5)), 9);
            // DistanceInBound measures from inside to the outline: (2,5) is 2 from the edge x = 0.
            Assert.Equal(2, square.DistanceInBound(P(2, 5)), 9);
            // The gap from x = 10 to x = 13 is 3. The two lines after measure the segment from x =
            // 12 from both sides, giving 2 each time.
            Assert.Equal(3, square.Distance(Rect(13, 0, 15, 5)), 9);
            Assert.Equal(2, square.Distance(new GeoLine(P(12, 5), P(15, 5))), 9);
            Assert.Equal(2, Line(12, 5, 15, 5).Distance(square), 9);

            Assert.True(square.IsIntersect(Rect(5, 5, 15, 15), false));
            // Sharing an edge is an intersection only when slicing counts.
            Assert.False(square.IsIntersect(Rect(10, 0, 15, 5), false));
            Assert.True(square.IsIntersect(Rect(10, 0, 15, 5), true));
            Assert.False(square.IsIntersect(Rect(20, 0, 25, 5), true));
            Assert.True(square.IsIntersect(Line(-5, 5, 15, 5), true));
            // A line wholly inside the polygon counts as intersecting. One wholly outside does
            // not.
            Assert.True(square.IsIntersect(Line(2, 2, 3, 3), true));
            Assert.False(square.IsIntersect(Line(12, 2, 13, 3), true));
        }

        [Fact]
        public void PolygonSetHolesCountInAreaContainmentAndDistance()
        {
            // The first bound is 10 x 10 less a 4 x 4 hole; a second 10 x 10 bound is added. Area
            // 100 - 16 + 100 = 184.
            GeoPolygonSet set = new GeoPolygonSet(Rect(0, 0, 10, 10));
            set.Holes.Add(Rect(3, 3, 7, 7));
            set.Bounds.Add(Rect(20, 0, 30, 10));
            Assert.Equal(184, set.GetArea(), 9);

            // A point inside a hole is not part of the set.
            Assert.False(set.Include(P(5, 5)));
            Assert.True(set.Include(P(1, 1)));
            Assert.True(set.Include(P(25, 5)));
            bool onBound = false;
            Assert.True(set.PtInPolygonSet(P(10, 5), ref onBound));
            Assert.True(onBound);
            // A point in a hole is measured to the hole's ring, one outside to the nearest bound.
            Assert.Equal(2, set.Distance(P(5, 5)), 9);
            // (15,5) lies 5 from each bound. A point on filled area is at distance 0.
            Assert.Equal(5, set.Distance(P(15, 5)), 9);
            Assert.Equal(0, set.Distance(P(1, 1)), 9);
            Assert.Equal(2, set.Distance(new GeoPolygonSet(Rect(12, 0, 15, 3))), 9);
            // The nearest pair is the corners (12,12) and (10,10): sqrt(4 + 4).
            Assert.Equal(Math.Sqrt(8), set.Distance(Rect(12, 12, 14, 14)), 9);
            Assert.Equal(2, new GeoLine(P(12, 0), P(12, 10)).Distance(set), 9);

            // The probe lies wholly in the hole. The next probe straddles the outer edge x = 10.
            Assert.False(set.IsIntersect(new GeoPolygonSet(Rect(4, 4, 6, 6)), true));
            Assert.True(set.IsIntersect(new GeoPolygonSet(Rect(8, 4, 12, 6)), true));
            Assert.False(set.IsIntersect(Line(4, 4, 5, 5), true));
            Assert.True(set.IsIntersect(Line(-5, 5, 1, 5), true));
            // The path runs along x = 1 and y = 9, beside the hole. The diagonal below it goes
            // through the hole.
            Assert.True(set.Include(Line(1, 1, 1, 9, 9, 9)));
            Assert.False(set.Include(Line(1, 1, 9, 9)));
            // Rect(1,1,5,2) lies below the hole. Rect(4,4,5,5) lies inside it.
            Assert.True(set.Include(Rect(1, 1, 5, 2), true));
            Assert.False(set.Include(Rect(4, 4, 5, 5), true));

            // Saved to a file and loaded back; a cut-off file is refused.
            string path = System.IO.Path.GetTempFileName();
            Assert.True(set.ToFile(path));
            GeoPolygonSet back = new GeoPolygonSet();
            Assert.True(back.FromFile(path));
            Assert.Equal(184, back.GetArea(), 9);
            byte[] bytes = System.IO.File.ReadAllBytes(path);
            System.IO.File.WriteAllBytes(path, bytes.Take(bytes.Length - 10).ToArray());
            // Dropping the last 10 bytes makes FromFile return false.
            Assert.False(new GeoPolygonSet().FromFile(path));
            System.IO.File.Delete(path);
        }

        [Fact]
        public void LineClipCutsPolylinesAndPolygonsToTheBox()
        {
            GeoBoundary box = new GeoBoundary(0, 0, 10, 10);
            // The line enters at (0,5), keeps the vertex (5,5), and leaves at (5,10).
            GeoPolyline cut = LineClip.Polyline(Line(-5, 5, 5, 5, 5, 15), box);
            Assert.Equal(3, cut.Count);
            Near(P(0, 5), cut[0]);
            Near(P(5, 5), cut[1]);
            Near(P(5, 10), cut[2]);
            // A line that leaves and comes back is joined into one polyline.
            GeoPolyline twice = LineClip.Polyline(Line(-5, 2, 15, 2, 15, 8, -5, 8), box);
            // The part outside, (15,2)-(15,8), is replaced by a run along the edge x = 10.
            Assert.Equal(new[] { P(0, 2), P(10, 2), P(10, 8), P(0, 8) }, twice.Buffer);
            // A line wholly outside the box gives an empty polyline.
            Assert.Equal(0, LineClip.Polyline(Line(-5, -5, -1, -5), box).Count);

            // The hypotenuse from (14,2) to (2,8) meets x = 10 at y = 4. The result is the quad
            // (2,2), (10,2), (10,4), (2,8), with area (6 + 2) / 2 * 8 = 32.
            GeoPolygon clipped = LineClip.Polygon(new GeoPolygon(new List<GeoPoint> { P(2, 2), P(14, 2), P(2, 8) }), box);
            Assert.Equal(4, clipped.Count);
            Assert.Equal(32, clipped.GetArea(), 9);
            // Only a 5 x 5 corner lies in the box. A rectangle wholly outside clips to nothing.
            Assert.Equal(25, LineClip.Polygon(Rect(5, 5, 15, 15), box).GetArea(), 9);
            Assert.Equal(0, LineClip.Polygon(Rect(20, 20, 30, 30), box).Count);
        }

        [Fact]
        public void EqualBoundariesHashAlikeAndAFlatOneScalesInWidthOnly()
        {
            var seen = new HashSet<GeoBoundary> { new GeoBoundary(0, 0, 10, 10) };
            // A separate but equal instance is found, so equality and hashing go by value.
            Assert.Contains(new GeoBoundary(0, 0, 10, 10), seen);
            GeoBoundary flat = new GeoBoundary(0, 5, 10, 5);
            // The first and third values spread about their centre 5, from a width of 10 to 20.
            // The zero height stays zero.
            flat.Scale(2);
            Assert.Equal(new GeoBoundary(-5, 5, 15, 5), flat);
        }

        [Fact]
        public void GridSearchIndexesEdgesAndClassifiesPoints()
        {
            GeoPolygonSet set = new GeoPolygonSet(Rect(0, 0, 10, 10));
            set.Holes.Add(Rect(3, 3, 7, 7));
            CGridSearch grid = new CGridSearch();
            Assert.True(grid.Init(set));
            // Each of the two rings adds four edges.
            Assert.Equal(8, grid.GetSize());
            Assert.Equal(7, grid.GetCellSize(), 9);
            GeoPoint[] probes = { P(1, 1), P(5, 5), P(10, 5), P(15, 5), P(8, 8), P(5, 3) };
            // (5,5) is in the hole, so it is outside. (10,5) lies on the outer ring and (5,3) on
            // the hole's ring, so both count as on the line (NODE_IN). Both lookup methods must
            // agree.
            NODE_STATUS[] expected = { NODE_STATUS.NODE_INSIDE, NODE_STATUS.NODE_OUTSIDE, NODE_STATUS.NODE_IN, NODE_STATUS.NODE_OUTSIDE, NODE_STATUS.NODE_INSIDE, NODE_STATUS.NODE_IN };
            Assert.Equal(expected, probes.Select(p => grid.CheckPointStatus(p, true)).ToArray());
            Assert.Equal(expected, probes.Select(p => grid.CheckPointStatusWithArrowLine(p, true)).ToArray());

            List<CLineEntity> found = new List<CLineEntity>();
            List<int> ids = new List<int>();
            // The corner (10,10) ends two outer-ring edges. found and ids are filled with them.
            Assert.Equal(2, grid.SearchLine(P(10, 10), found, ids));
            Assert.All(found, e => Assert.True(e.Line.From == P(10, 10) || e.Line.To == P(10, 10)));
            // Removing by line matches its direction only.
            Assert.False(grid.Remove(new GeoLine(P(10, 10), P(0, 10))));
            Assert.True(grid.Remove(new GeoLine(P(0, 10), P(10, 10))));
            // One of the eight edges is gone.
            Assert.Equal(7, grid.GetSize());

            CGridSearch plain = new CGridSearch();
            plain.Init(new GeoBoundary(0, 0, 100, 100), 10);
            int id = plain.Add(new CLineEntity(new GeoLine(P(5, 5), P(95, 95))));
            Assert.Equal(1, plain.SearchLine(new GeoBoundary(40, 40, 45, 45), found, ids));
            Assert.Equal(id, ids[0]);
            // The box lies inside the segment's bounding rectangle but away from the diagonal, so
            // overlapping extents alone do not make a match.
            Assert.Equal(0, plain.SearchLine(new GeoBoundary(80, 5, 90, 15), found, ids));
            Assert.True(plain.Remove(id));
            Assert.Equal(0, plain.SearchLine(new GeoBoundary(40, 40, 45, 45), found, ids));
            // A grid past 10000 cells gets larger cells.
            plain.Init(new GeoBoundary(0, 0, 1000, 500), 5);
            // 1000 x 500 at cell size 5 would be 20000 cells. Cells of area 50 give 500000 / 50 =
            // 10000.
            Assert.Equal(Math.Sqrt(50), plain.GetCellSize(), 9);
        }

        [Fact]
        public void ViewTransformFitsTheWindowAndMapsBothWays()
        {
            RealTransferEngine view = new RealTransferEngine();
            // The window is 200 wide and 100 high, a 2:1 shape.
            view.SetWindow(new GeoBoundary(0, 100, 200, 0));
            view.SetViewportRange(new GeoBoundary(0, 0, 1000, 1000));
            view.SetViewport(new GeoBoundary(0, 0, 1000, 1000));
            // The viewport keeps the window's 2:1 shape around the range's centre.
            Assert.Equal(new GeoBoundary(-500, 0, 1500, 1000), view.GetViewport());

            GeoPoint p = P(0, 0);
            view.WindowToViewport(ref p);
            // y is flipped: window y 0 maps to the viewport's 1000.
            Near(P(-500, 1000), p);
            p = P(100, 50);
            view.WindowToViewport(ref p);
            Near(P(500, 500), p);
            p = P(250, 750);
            view.ViewportToWindow(ref p);
            // x = (250 + 500) / 10 = 75 and y = (1000 - 750) / 10 = 25.
            Near(P(75, 25), p);
            double length = 10;
            view.WindowToViewport(ref length);
            // Lengths scale by the same factor of 10.
            Assert.Equal(100, length, 9);

            view.ZoomIn();
            // Zooming in scales the 2000 x 1000 viewport to 1300 x 650, still centred on
            // (500,500).
            Assert.Equal(new GeoBoundary(-150, 175, 1150, 825), view.GetViewport());
            // A viewport wider than the range stays centred on it.
            view.Move(5000, 0);
            Assert.Equal(new GeoBoundary(-150, 175, 1150, 825), view.GetViewport());
            view.Save();
            view.ZoomAll();
            Assert.Equal(new GeoBoundary(-500, 0, 1500, 1000), view.GetViewport());
            Assert.True(view.Restore());
            Assert.Equal(new GeoBoundary(-150, 175, 1150, 825), view.GetViewport());
            // The first Restore brings back the saved viewport. The second finds nothing left and
            // returns false.
            Assert.False(view.Restore());

            // The asked area is clipped to the range and mapped to the window.
            GeoBoundary area = new GeoBoundary(-500, 200, 500, 800), window = new GeoBoundary();
            Assert.True(view.GetUpdateArea(ref area, ref window));
            Assert.Equal(new GeoBoundary(0, 200, 500, 800), area);
            // The scale is now 1300 / 200 = 6.5. x is measured from the viewport's -150: (0 + 150)
            // / 6.5 and (500 + 150) / 6.5. y is measured down from 825: 825 - 800 = 25 and 825 -
            // 200 = 625.
            Assert.Equal(150 / 6.5, window.west, 9);
            Assert.Equal(650 / 6.5, window.east, 9);
            Assert.Equal(25 / 6.5, window.north, 9);
            Assert.Equal(625 / 6.5, window.south, 9);
        }
    }
}
