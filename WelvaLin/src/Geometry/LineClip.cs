/*
 * Clips geometry to a rectangle: Polyline trims each segment using outcodes, and Polygon makes one
 * pass over the ring per box side. BitCode gives a point one bit for each side it lies beyond, and
 * Intersect moves a point onto one side along its segment. Both clippers keep calling these until
 * the codes settle, and a point exactly on a side counts as inside.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WelvaLin.Geometry
{
    /// <summary>
    /// Bit flags of the box edges that a point lies outside of, West to North in doubling order.
    /// </summary>
    [Flags]
    enum CLIPPED
    {
        West = 1,
        East = 2,
        South = 4,
        North = 8
    }

    class LineClip
    {
        /// <summary>
        /// Each segment is trimmed by moving whichever end lies outside onto the side named by its
        /// code, repeating until both codes are zero. A segment is dropped once both ends lie
        /// beyond the same side. Kept points are collected run by run into one list, so the
        /// returned polyline holds every kept piece in order.
        /// </summary>
        public static GeoPolyline Polyline(GeoPolyline polyline, GeoBoundary bbox)
        {
            int npoints = polyline.Count;

            List<GeoPoint> AllNew = new List<GeoPoint>();
            List<GeoPoint> New = new List<GeoPoint>();

            if (npoints > 1)
            {
                GeoPoint p1, p2;
                p1 = new GeoPoint(polyline[0]);

                int outcode1 = BitCode(p1, bbox);

                for (int i = 1; i < npoints; i++)
                {
                    GeoPoint lastpt = new GeoPoint(polyline[i - 1]);
                    p2 = new GeoPoint(polyline[i]);

                    int endcode;
                    int outcode2 = endcode = BitCode(p2, bbox);

                    for (; ; )
                    {
                        // A segment's start is always added; its end is added only when the
                        // segment was cut short, which closes the run, or on the last segment.
                        // With a 0..10 box, the segment (5,5) to (15,5) yields (5,5) and (10,5).
                        if ((outcode1 | outcode2) == 0)
                        {
                            New.Add(lastpt);
                            if (outcode2 != endcode)
                            {
                                New.Add(p2);
                                if (i >= npoints - 1)
                                    break;
                                AllNew.AddRange(New);
                                New.Clear();
                            }
                            else if (i == npoints - 1)
                                New.Add(p2);
                            break;
                        }
                        else if ((outcode1 & outcode2) != 0)
                            break;
                        else if (outcode1 != 0)
                        {
                            lastpt = Intersect(lastpt, p2, outcode1, bbox);
                            outcode1 = BitCode(lastpt, bbox);
                        }
                        else
                        {
                            p2 = Intersect(lastpt, p2, outcode2, bbox);
                            outcode2 = BitCode(p2, bbox);
                        }
                    }
                    // Resets to the uncut end's code, because the next segment starts from
                    // polyline[i] itself, not from its clipped copy.
                    outcode1 = endcode;
                }
            }
            if (New.Count > 0)
                AllNew.AddRange(New);
            return new GeoPolyline(AllNew);
        }

        /// <summary>
        /// Clips against the West, East, South and North sides in turn, feeding each pass's output
        /// into the next; the doubling edge values step through the four flags. toOut and fromOut
        /// are true when a point lies on the inner side of the current edge. Each step adds the
        /// crossing point when the side changes and the current point when it is inside. Starting
        /// from the last point includes the closing edge, and an empty ring ends the passes with an
        /// empty polygon.
        /// </summary>
        public static GeoPolygon Polygon(GeoPolygon polygon, GeoBoundary bbox)
        {
            GeoPoint[] pts = polygon.Buffer.ToArray();
            List<GeoPoint> newptlist = new List<GeoPoint>();

            for (int edge = (int)CLIPPED.West; edge <= (int)CLIPPED.North; edge *= 2)
            {
                newptlist.Clear();

                if (pts.Length == 0)
                    break;

                GeoPoint intersect;
                GeoPoint pt0 = new GeoPoint(pts[pts.Length - 1]);
                bool fromOut = (BitCode(pt0, bbox) & edge) == 0;
                for (int i = 0; i < pts.Length; i++)
                {
                    GeoPoint pt1 = new GeoPoint(pts[i]);
                    bool toOut = (BitCode(pt1, bbox) & edge) == 0;

                    if (toOut != fromOut)
                    {
                        intersect = Intersect(pt0, pt1, edge, bbox);
                        newptlist.Add(intersect);
                    }

                    if (toOut)
                    {
                        newptlist.Add(pt1);
                    }

                    pt0 = pt1;
                    fromOut = toOut;
                }
                pts = newptlist.ToArray();
            }

            return new GeoPolygon(newptlist);
        }


        /// <summary>
        /// Slides a onto the side of the first set bit, checked in the order North, South, East,
        /// West, along the line through a and b. A corner code is resolved one side per call, with
        /// the caller recomputing the code after each.
        /// </summary>
        protected static GeoPoint Intersect(GeoPoint a, GeoPoint b, int edge, GeoBoundary bbox)
            {
                GeoPoint result = null;
                if ((edge & (int)CLIPPED.North) != 0)
                    result = new GeoPoint(a.x + (b.x - a.x) * (bbox.north - a.y) / (b.y - a.y),
                                          bbox.north);
                else if ((edge & (int)CLIPPED.South) != 0)
                    result = new GeoPoint(a.x + (b.x - a.x) * (bbox.south - a.y) / (b.y - a.y),
                                          bbox.south);
                else if ((edge & (int)CLIPPED.East) != 0)
                    result = new GeoPoint(bbox.east,
                                          a.y + (b.y - a.y) * (bbox.east - a.x) / (b.x - a.x));
                else if ((edge & (int)CLIPPED.West) != 0)
                    result = new GeoPoint(bbox.west,
                                          a.y + (b.y - a.y) * (bbox.west - a.x) / (b.x - a.x));
                else
                    result = null;
                return result;
            }


        /// <summary>
        /// West and East exclude each other, as do South and North. For a 0..10 box, (-1,12) gives
        /// West|North, which is 9.
        /// </summary>
        protected static int BitCode(GeoPoint p, GeoBoundary bbox)
        {
            int odability = 0;  //default

            if (p.x < bbox.west)
                odability |= (int)CLIPPED.West;
            else if (p.x > bbox.east)
                odability |= (int)CLIPPED.East;

            if (p.y < bbox.south)
                odability |= (int)CLIPPED.South;
            else if (p.y > bbox.north)
                odability |= (int)CLIPPED.North;

            return odability;
        }
    }
}
