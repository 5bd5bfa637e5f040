using System;
using System.Collections.Generic;
using WelvaLin.Geometry3D;
using Xunit;

namespace WelvaLin.Tests
{
    public class Geometry3DRulesTests
    {
        static Geo3DPoint P(double x, double y, double z) { return new Geo3DPoint(x, y, z); }

        static void Near(Geo3DPoint expected, Geo3DPoint actual, double tol = 1e-9)
        {
            Assert.True(expected.Distance(actual) < tol, $"expected ({expected.x}, {expected.y}, {expected.z}), got ({actual.x}, {actual.y}, {actual.z})");
        }

        static bool IsInfinite(Geo3DPoint p) { return double.IsPositiveInfinity(p.x) && double.IsPositiveInfinity(p.y) && double.IsPositiveInfinity(p.z); }

        [Fact]
        public void RayAndSegmentMeetASphereWhereTheyCrossIt()
        {
            var sphere = new Geo3DSphere(P(5, 0, 0), 1);
            Geo3DPoint p1 = P(9, 9, 9), p2 = P(9, 9, 9);
            // Both crossings, the farther first; the direction need not be unit length.
            Assert.True(new Geo3DRay(P(0, 0, 0), P(2, 0, 0)).Intersect(sphere, ref p1, ref p2));
            Near(P(6, 0, 0), p1);
            Near(P(4, 0, 0), p2);
            // Grazing gives one point; a miss leaves the points alone.
            Assert.True(new Geo3DRay(P(0, 1, 0), P(1, 0, 0)).Intersect(sphere, ref p1, ref p2));
            Near(P(5, 1, 0), p1);
            Assert.True(IsInfinite(p2));
            p1 = P(9, 9, 9);
            Assert.False(new Geo3DRay(P(0, 3, 0), P(1, 0, 0)).Intersect(sphere, ref p1, ref p2));
            Near(P(9, 9, 9), p1);

            // A segment must reach the sphere; one that stops short gets no points.
            Assert.True(new Geo3DLineSeg(P(0, 0, 0), P(4.5, 0, 0)).Intersect(sphere, ref p1, ref p2));
            Near(P(4, 0, 0), p2);
            Assert.False(new Geo3DLineSeg(P(0, 0, 0), P(3, 0, 0)).Intersect(sphere, ref p1, ref p2));
            Assert.True(IsInfinite(p1) && IsInfinite(p2));
        }

        [Fact]
        public void TrianglesMeetWhenAnEdgePiercesTheOther()
        {
            var flat = new Geo3DTriangle(P(0, 0, 0), P(2, 0, 0), P(0, 2, 0));
            // The spike's edge pierces the flat one: found from either side.
            var spike = new Geo3DTriangle(P(0.5, 0.5, -1), P(0.5, 0.5, 1), P(1.5, 0.5, 1));
            Assert.True(flat.Intersect(spike));
            Assert.True(spike.Intersect(flat));
            var apart = new Geo3DTriangle(P(5.5, 0.5, -1), P(5.5, 0.5, 1), P(6.5, 0.5, 1));
            Assert.False(flat.Intersect(apart));
            Assert.False(apart.Intersect(flat));

            // A line is met on either side of its origin.
            Geo3DPoint hit = new Geo3DPoint();
            Assert.True(flat.Intersect(new Geo3DLine(P(0.5, 0.5, 3), P(0, 0, 4)), ref hit));
            Near(P(0.5, 0.5, 0), hit);
            Assert.False(flat.Intersect(new Geo3DLine(P(3, 3, 3), P(0, 0, 1)), ref hit));

            // A point beside the triangle is measured to its nearest edge, one above it is not on it.
            Assert.Equal(3, flat.Distance(P(5, 0, 0)), 9);
            Assert.Equal(2, flat.Distance(P(0.5, 0.5, 2)), 9);
            Assert.False(flat.IsOn(P(0.5, 0.5, 2)));
            Assert.True(flat.IsOn(P(0.5, 0.5, 0)));
        }

        [Fact]
        public void LinesPlanesRaysAndSegmentsMeetOnlyWhereBothReach()
        {
            // The plane z = 5, from three points counter-clockwise seen from above.
            var plane = new Geo3DPlane(P(0, 0, 5), P(1, 0, 5), P(0, 1, 5));
            Assert.Equal(2.0, plane.CaleEquation(P(7, -3, 7)), 12);
            Assert.Equal(-1.0, plane.CaleEquation(P(0, 0, 4)), 12);
            Near(P(7, -3, 5), plane.ClosestPt(P(7, -3, 7)));
            Assert.True(plane.IsOn(P(100, 100, 5)));

            Geo3DPoint pt = new Geo3DPoint();
            Assert.True(new Geo3DRay(P(0, 0, 0), P(0, 0, 2)).Intersect(plane, ref pt));
            Near(P(0, 0, 5), pt);
            Assert.False(new Geo3DRay(P(0, 0, 0), P(0, 0, -2)).Intersect(plane, ref pt));
            Assert.False(new Geo3DRay(P(0, 0, 0), P(1, 0, 0)).Intersect(plane, ref pt));
            Assert.True(IsInfinite(pt));
            Assert.True(new Geo3DLineSeg(P(1, 1, 0), P(1, 1, 6)).Intersect(plane, ref pt));
            Near(P(1, 1, 5), pt);
            Assert.False(new Geo3DLineSeg(P(1, 1, 0), P(1, 1, 4)).Intersect(plane, ref pt));

            // Lines: crossing, passing apart, parallel; a line also meets a plane behind its origin.
            var xAxis = new Geo3DLine(P(-3, 0, 0), P(5, 0, 0));
            Assert.True(xAxis.Intersect(new Geo3DLine(P(2, -4, 0), P(0, 1, 0)), ref pt));
            Near(P(2, 0, 0), pt);
            Assert.False(xAxis.Intersect(new Geo3DLine(P(2, -4, 1), P(0, 1, 0)), ref pt));
            Assert.False(xAxis.Intersect(new Geo3DLine(P(0, 1, 0), P(-1, 0, 0)), ref pt));
            Assert.True(IsInfinite(pt));
            Assert.True(new Geo3DLine(P(0, 0, 9), P(0, 0, 1)).Intersect(plane, ref pt));
            Near(P(0, 0, 5), pt);
            Assert.True(xAxis.IsOn(new Geo3DLineSeg(P(7, 0, 0), P(-7, 0, 0))));
            Assert.False(xAxis.IsOn(P(7, 0.001, 0)));

            // A ray stops at its origin, a segment at both ends.
            var ray = new Geo3DRay(P(0, 0, 0), P(1, 1, 0));
            Assert.True(ray.Intersect(new Geo3DLineSeg(P(2, 0, 0), P(2, 4, 0)), ref pt));
            Near(P(2, 2, 0), pt);
            Assert.False(ray.Intersect(new Geo3DLineSeg(P(-2, 0, 0), P(-2, -4, 0)), ref pt));
            Assert.False(ray.Intersect(new Geo3DLineSeg(P(2, 3, 0), P(2, 4, 0)), ref pt));
            Assert.True(ray.Intersect(new Geo3DRay(P(2, 5, 0), P(0, -1, 0)), ref pt));
            Near(P(2, 2, 0), pt);
            Assert.False(ray.Intersect(new Geo3DRay(P(2, 1, 0), P(0, -1, 0)), ref pt));
            Assert.True(IsInfinite(pt));
            // Two segments must both reach the crossing, whichever asks.
            var seg = new Geo3DLineSeg(P(0, 0, 0), P(4, 4, 0));
            Assert.True(seg.Intersect(new Geo3DLineSeg(P(2, 0, 0), P(2, 4, 0)), ref pt));
            Near(P(2, 2, 0), pt);
            Assert.False(seg.Intersect(new Geo3DLineSeg(P(2, 3, 0), P(2, 4, 0)), ref pt));
            Assert.False(new Geo3DLineSeg(P(2, 3, 0), P(2, 4, 0)).Intersect(seg, ref pt));
            Assert.False(seg.Intersect(new Geo3DRay(P(2, 1, 0), P(0, -1, 0)), ref pt));
            // A piece of a segment lies inside it, not the other way round.
            Assert.True(new Geo3DLineSeg(P(1, 1, 0), P(2, 2, 0)).IsInside(seg));
            Assert.False(seg.IsInside(new Geo3DLineSeg(P(1, 1, 0), P(2, 2, 0))));
            Assert.True(ray.Intersect(new Geo3DLine(P(0, 3, 0), P(1, 0, 0)), ref pt));
            Near(P(3, 3, 0), pt);
            Assert.Equal(Math.Sqrt(2), ray.Distance(P(-1, -1, 0)), 12);
            Assert.Equal(Math.Sqrt(2), ray.Distance(P(2, 0, 0)), 12);

            // The slab test finds boxes ahead of the ray, or around its origin, only.
            var box = new Geo3DAABox(P(2, 2, -1), P(3, 4, 1));
            Assert.True(new Geo3DRay(P(0, 0, 0), P(1, 1.5, 0)).IsIntersect(box));
            Assert.False(new Geo3DRay(P(0, 0, 0), P(-1, -1.5, 0)).IsIntersect(box));
            Assert.False(new Geo3DRay(P(0, 0, 0), P(1, 0, 0)).IsIntersect(box));
            Assert.True(new Geo3DRay(P(2.5, 3, 0), P(1, 0, 0)).IsIntersect(box));
        }

        [Fact]
        public void FrustumSortsPointSetsAndSpheresAndRestoresASavedPose()
        {
            var frustum = new Geo3DFrustum();
            frustum.InitPerspective(Math.PI / 2, 1, 1, 100);
            Assert.Equal(IntersectStatus.G3D_UNKNOW, frustum.Intersect(P(0, 0, -10)));
            frustum.ResetFrustum(P(0, 0, 0), P(0, 0, -1), P(0, 1, 0));

            // A set is out only when every point is behind one plane.
            Assert.Equal(IntersectStatus.G3D_INTERSECT, frustum.Intersect(new List<Geo3DPoint> { P(0, 0, -10), P(50, 0, -10) }));
            Assert.Equal(IntersectStatus.G3D_OUTSIDE, frustum.Intersect(new List<Geo3DPoint> { P(0, 0, -200), P(1, 1, -300) }));
            Assert.Equal(IntersectStatus.G3D_INTERSECT, frustum.Intersect(new List<Geo3DPoint> { P(0, 0, -200), P(1, 1, -300) }, false));
            Assert.Equal(IntersectStatus.G3D_INSIDE, frustum.Intersect(new Geo3DSphere(P(0, 0, -50), 5)));
            Assert.Equal(IntersectStatus.G3D_OUTSIDE, frustum.Intersect(new Geo3DSphere(P(0, 0, 20), 5)));

            // Turning to look along +x, then back to the saved pose.
            Assert.True(frustum.Save());
            frustum.ResetFrustum(P(0, 0, 0), P(1, 0, 0), P(0, 1, 0));
            Assert.Equal(IntersectStatus.G3D_INSIDE, frustum.Intersect(P(10, 0, 0)));
            Assert.Equal(IntersectStatus.G3D_OUTSIDE, frustum.Intersect(P(0, 0, -10)));
            Assert.True(frustum.Restore());
            Assert.Equal(IntersectStatus.G3D_INSIDE, frustum.Intersect(P(0, 0, -10)));
            Assert.False(frustum.Restore());
        }

        [Fact]
        public void AnglesAndRotationsBetweenVectors()
        {
            Assert.Equal(90.0, C3DUtility.GetIncludedAngle(P(1, 0, 0), P(0, 3, 0)), 9);
            Assert.Equal(45.0, C3DUtility.GetIncludedAngle(P(1, 0, 0), P(1, 1, 0)), 9);
            Assert.Equal(0.0, C3DUtility.GetIncludedAngle(P(2, 2, 2), P(2, 2, 2)));
            Assert.Equal(180.0, C3DUtility.GetIncludedAngle(P(0, 1, 0), P(0, -1, 0)));
            // Same direction, other length: still no angle.
            Assert.Equal(0.0, C3DUtility.GetIncludedAngle(P(1, 0, 5), P(2, 0, 10)), 6);
            Assert.Equal(180.0, C3DUtility.GetIncludedAngle(P(1, 0, 5), P(-2, 0, -10)), 6);

            Assert.True(C3DUtility.CanRotate(P(0, 0, 1), P(1, 0, 0)));
            Assert.False(C3DUtility.CanRotate(P(0, 0, 2), P(0, 0, -5)));

            // The axis is chosen so that turning v1 by the angle lands on v2.
            object[] r = C3DUtility.GetRotateArgAndAxis(P(0, 1, 0), P(1, 0, 0), null);
            Assert.Equal(Math.PI / 2, (double)r[0], 9);
            Near(P(0, 0, -1), (Geo3DPoint)r[1]);
            var v = P(0, 1, 0);
            v.RotateBy((Geo3DPoint)r[1], (double)r[0]);
            Near(P(1, 0, 0), v);
            // Opposite unit vectors turn half round about the given axis; equal ones not at all.
            r = C3DUtility.GetRotateArgAndAxis(P(1, 0, 0), P(-1, 0, 0), P(0, 1, 0));
            Assert.Equal(Math.PI, (double)r[0], 12);
            Near(P(0, 1, 0), (Geo3DPoint)r[1]);
            Assert.Null(C3DUtility.GetRotateArgAndAxis(P(1, 0, 0), P(1, 0, 0), null));

            // Heading is the turn in the xy plane; with the same up and no climb, nothing else.
            object[] hpr = C3DUtility.Get3VRotateParm(P(1, 0, 0), P(0, 0, 1), P(0, 1, 0), P(0, 0, 1));
            Assert.Equal(Math.PI / 2, (double)hpr[0], 9);
            Near(P(0, 0, 1), (Geo3DPoint)hpr[1]);
            Assert.Equal((0.0, 0.0), ((double)hpr[2], (double)hpr[4]));
            hpr = C3DUtility.Get3VRotateParm(P(1, 0, 0), P(0, 0, 1), P(1, 0, 1), P(-1, 0, 1));
            Assert.Equal(0.0, (double)hpr[0]);
            Assert.Equal(Math.PI / 4, (double)hpr[2], 9);
            // Straight up to straight down, not of unit length: a half turn of pitch about z,
            // which also turns the up vector, so no roll is left.
            hpr = C3DUtility.Get3VRotateParm(P(0, 0, 2), P(1, 0, 0), P(0, 0, -2), P(-1, 0, 0));
            Assert.Equal((0.0, Math.PI, 0.0), ((double)hpr[0], (double)hpr[2], (double)hpr[4]));
            hpr = C3DUtility.Get3VRotateParm(P(0, 0, 1), P(1, 0, 0), P(0, 0, -2), P(-1, 0, 0));
            Assert.Equal((0.0, Math.PI, 0.0), ((double)hpr[0], (double)hpr[2], (double)hpr[4]));
            // From a view and up: roll in x, pitch in y, heading in z, against a view along x
            // with z up.
            Geo3DPoint rot = P(0, 0, 0);
            C3DUtility.Get_Rot_From_V_Up(P(0, 1, 0), P(0, 0, 1), ref rot);
            Near(P(0, 0, Math.PI / 2), rot);
            C3DUtility.Get_Rot_From_V_Up(P(1, 0, 1), P(-1, 0, 1), ref rot);
            Near(P(0, -Math.PI / 4, 0), rot);

            // Turning about an axis through a point.
            Geo3DPoint centre = P(1, 1, 0);
            var p = P(2, 1, 5);
            p.RotateBy(P(0, 0, 1), Math.PI / 2, ref centre);
            Near(P(1, 2, 5), p);
            Near(P(1, 1, 0), centre);
            var tri = new Geo3DTriangle(P(2, 1, 0), P(3, 1, 0), P(2, 1, 1)).RotateBy(P(0, 0, 3), Math.PI, ref centre);
            Near(P(0, 1, 0), tri.m_Vertex[0]);
            Near(P(-1, 1, 0), tri.m_Vertex[1]);
            Near(P(0, 1, 1), tri.m_Vertex[2]);
        }

        [Fact]
        public void NVectorMeasuresAndMovesAlongGreatCircles()
        {
            const double R = 6378137;
            Near(P(1, 0, 0), CNVector.ToNVector(P(0, 0, 123)));
            Near(P(0, 0, 1), CNVector.ToNVector(P(45, 90, 0)));
            // Angles past a full turn wrap round.
            Near(CNVector.ToNVector(P(90, 30, 0)), CNVector.ToNVector(P(450, 30, 0)));
            Near(P(-120, 30, 0), CNVector.FromNVector(CNVector.ToNVector(P(-120, 30, 0))), 1e-9);

            Assert.Equal(Math.PI / 2 * R, CNVector.CalcGreatCircleDistance(P(0, 0, 0), P(90, 0, 0)), 1e-6);
            Assert.Equal(Math.PI / 3 * 1000, CNVector.CalcGreatCircleDistance(P(10, 0, 0), P(10, 60, 0), 1000), 9);
            // A height difference adds at right angles to the surface distance.
            Assert.Equal(5000.0, CNVector.CalcGreatCircleDistance(P(0, 0, 0), P(0, 3000.0 / R * 180 / Math.PI, 4000)), 1e-6);
            // The straight line through the sphere is shorter than the way round.
            Assert.Equal(2 * R, CNVector.CalcEuclideanDistance(P(0, 0, 0), P(180, 0, 0)), 1e-6);

            // Azimuth 90 heads east, azimuth 0 north.
            Near(P(90, 0, 0), CNVector.MoveByGreatCircleDistance(P(0, 0, 0), 90, Math.PI / 2 * R), 1e-9);
            Near(P(30, 45, 0), CNVector.MoveByGreatCircleDistance(P(30, 0, 0), 0, Math.PI / 4 * R), 1e-9);
            Geo3DPoint moved = CNVector.MoveByGreatCircleDistance(P(121, 23, 0), 37, 15000);
            Assert.Equal(15000.0, CNVector.CalcGreatCircleDistance(P(121, 23, 0), moved), 1e-6);
        }
    }
}
