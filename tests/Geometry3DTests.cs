/*
 * Unit tests for the 3D geometry types: ray hits on an axis-aligned box and a triangle, a
 * perspective frustum sorting points, boxes and spheres, sphere containment, and segment crossing
 * and distance. Shapes are built with a short point helper. Computed hits are compared with a
 * near-equality helper, so floating-point results need not match exactly.
 */
using System;
using WelvaLin.Geometry3D;
using Xunit;

namespace WelvaLin.Tests
{
    public class Geometry3DTests
    {
        static Geo3DPoint P(double x, double y, double z) { return new Geo3DPoint(x, y, z); }

        /// <summary>
        /// Compares by the distance between the two points, so one 1e-9 tolerance covers all three
        /// axes. The message prints both points so a failure shows which coordinate drifted.
        /// </summary>
        static void AssertNear(Geo3DPoint expected, Geo3DPoint actual)
        {
            Assert.True(expected.Distance(actual) < 1e-9, $"expected ({expected.x}, {expected.y}, {expected.z}), got ({actual.x}, {actual.y}, {actual.z})");
        }

        [Fact]
        public void RayEntersAndLeavesABoxAndHitsATriangle()
        {
            Geo3DAABox box = new Geo3DAABox(P(0, 0, 0), P(1, 1, 1));
            Geo3DPoint p1 = new Geo3DPoint(), p2 = new Geo3DPoint();
            // Along x the ray is parallel to four faces; those must not spoil the two hits.
            Assert.True(new Geo3DRay(P(-5, 0.5, 0.5), P(1, 0, 0)).Intersect(box, ref p1, ref p2));
            AssertNear(P(0, 0.5, 0.5), p1);
            AssertNear(P(1, 0.5, 0.5), p2);
            // The diagonal ray enters at corner (0,0,0) and leaves at (1,1,1), where three faces
            // meet at each hit.
            Assert.True(new Geo3DRay(P(-1, -1, -1), P(1, 1, 1)).Intersect(box, ref p1, ref p2));
            AssertNear(P(0, 0, 0), p1);
            AssertNear(P(1, 1, 1), p2);
            // At y = 3 the ray runs above the unit cube and misses it.
            Assert.False(new Geo3DRay(P(-5, 3, 0.5), P(1, 0, 0)).Intersect(box, ref p1, ref p2));
            // Starting at x = 5 and heading +x, the box lies wholly behind the origin, so a ray is
            // not treated as a full line.
            Assert.False(new Geo3DRay(P(5, 0.5, 0.5), P(1, 0, 0)).Intersect(box, ref p1, ref p2));

            Geo3DTriangle triangle = new Geo3DTriangle(P(0, 0, 0), P(1, 0, 0), P(0, 1, 0));
            Geo3DPoint hit = new Geo3DPoint();
            Assert.True(new Geo3DRay(P(0.2, 0.2, 5), P(0, 0, -1)).Intersect(triangle, ref hit));
            AssertNear(P(0.2, 0.2, 0), hit);
            // For (0.8, 0.8), x + y = 1.6 exceeds 1, so the point lies past the hypotenuse.
            Assert.False(new Geo3DRay(P(0.8, 0.8, 5), P(0, 0, -1)).Intersect(triangle, ref hit));
            // Pointing +z, the ray heads away from the triangle below it.
            Assert.False(new Geo3DRay(P(0.2, 0.2, 5), P(0, 0, 1)).Intersect(triangle, ref hit));
        }

        [Fact]
        public void FrustumSortsPointsAndBoxes()
        {
            Geo3DFrustum frustum = new Geo3DFrustum();
            // 90° view, aspect 1, near plane 1, far plane 100; the next line places the eye at the
            // origin looking down -z with +y up.
            frustum.InitPerspective(Math.PI / 2, 1, 1, 100);
            frustum.ResetFrustum(P(0, 0, 0), P(0, 0, -1), P(0, 1, 0));

            Assert.Equal(IntersectStatus.G3D_INSIDE, frustum.Intersect(P(0, 0, -10)));
            // With a 90° view the half-width at depth d is d, so at depth 10 the sides sit at ±10:
            // (9, -9) is in and x = 11 is out.
            Assert.Equal(IntersectStatus.G3D_INSIDE, frustum.Intersect(P(9, -9, -10)));
            Assert.Equal(IntersectStatus.G3D_OUTSIDE, frustum.Intersect(P(11, 0, -10)));
            Assert.Equal(IntersectStatus.G3D_OUTSIDE, frustum.Intersect(P(0, 0, 10)));
            // Depth 0.5 is nearer than the near plane at 1; depth 101 on the next line is past the
            // far plane at 100.
            Assert.Equal(IntersectStatus.G3D_OUTSIDE, frustum.Intersect(P(0, 0, -0.5)));
            Assert.Equal(IntersectStatus.G3D_OUTSIDE, frustum.Intersect(P(0, 0, -101)));
            // Without distance the near and far planes are not tested.
            Assert.Equal(IntersectStatus.G3D_INSIDE, frustum.Intersect(P(0, 0, -101), false));

            Assert.Equal(IntersectStatus.G3D_INSIDE, frustum.Intersect(new Geo3DAABox(P(-1, -1, -11), P(1, 1, -9))));
            // Spanning x 5..15 at depth 10, the box crosses the side plane at x = 10.
            Assert.Equal(IntersectStatus.G3D_INTERSECT, frustum.Intersect(new Geo3DAABox(P(5, -1, -11), P(15, 1, -9))));
            Assert.Equal(IntersectStatus.G3D_OUTSIDE, frustum.Intersect(new Geo3DAABox(P(20, -1, -11), P(30, 1, -9))));
            // Centred on the side plane at x = 10, the sphere straddles it.
            Assert.Equal(IntersectStatus.G3D_INTERSECT, frustum.Intersect(new Geo3DSphere(P(10, 0, -10), 2)));
        }

        [Fact]
        public void SphereHoldsABoxOnlyWhenItsCornersAreWithinTheRadius()
        {
            Geo3DAABox box = new Geo3DAABox(P(-1, -1, -1), P(1, 1, 1));
            // The corners lie √3 ≈ 1.73 from the centre, within radius 2 but beyond radius 1 on
            // the next line.
            Assert.True(new Geo3DSphere(P(0, 0, 0), 2).IsOn(box));
            Assert.False(new Geo3DSphere(P(0, 0, 0), 1).IsOn(box));
            Assert.False(new Geo3DSphere(P(5, 0, 0), 2).IsOn(box));
            // Both ends of the diagonal within the radius, another corner beyond it.
            Assert.False(new Geo3DSphere(P(0.5, 1.5, 0), 1.6).IsOn(new Geo3DAABox(P(0, 0, 0), P(2, 2, 0))));
            // A sphere near the surface sticks out; a big sphere centred in the box does too.
            Assert.False(new Geo3DSphere(P(0, 0, 0), 2).IsOn(new Geo3DSphere(P(1.9, 0, 0), 0.5)));
            // The inner sphere reaches x = 1.5, short of radius 2.
            Assert.True(new Geo3DSphere(P(0, 0, 0), 2).IsOn(new Geo3DSphere(P(1, 0, 0), 0.5)));
            Assert.False(new Geo3DSphere(P(0, 0, 0), 5).IsInside(box));
            Assert.True(new Geo3DSphere(P(0, 0, 0), 0.5).IsInside(box));
        }

        [Fact]
        public void SegmentsCrossOnlyWithinBothAndMeasureDistance()
        {
            Geo3DLineSeg a = new Geo3DLineSeg(P(0, 0, 0), P(2, 0, 0));
            Geo3DPoint pt = new Geo3DPoint();
            Assert.True(a.Intersect(new Geo3DLineSeg(P(1, -1, 0), P(1, 1, 0)), ref pt));
            AssertNear(P(1, 0, 0), pt);
            // The lines meet at x = 3, past segment a's end at x = 2.
            Assert.False(a.Intersect(new Geo3DLineSeg(P(3, -1, 0), P(3, 1, 0)), ref pt));
            // Raised to z = 1, the second segment passes over a without touching it.
            Assert.False(a.Intersect(new Geo3DLineSeg(P(1, -1, 1), P(1, 1, 1)), ref pt));

            Assert.Equal(1.0, a.Distance(P(1, 1, 0)), 9);
            // (5,4,0) lies past end (2,0,0), so the distance is to that end: √(3² + 4²) = 5.
            Assert.Equal(5.0, a.Distance(P(5, 4, 0)), 9);
            Assert.Equal(2.0, P(1, 2, 0).Distance(a), 9);
        }
    }
}
