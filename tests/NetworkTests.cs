using System.Collections.Generic;
using System.Linq;
using WelvaLin.Algorithm;
using WelvaLin.Geometry;
using Xunit;

namespace WelvaLin.Tests
{
    public class NetworkTests
    {
        static GeoPoint P(double x, double y) { return new GeoPoint(x, y, 0); }

        /// <summary>Adds a link from a to b through the given bends.</summary>
        static void Link(CNetwork net, CNetwork.CNode a, CNetwork.CNode b, params double[] bends)
        {
            var pts = new List<GeoPoint> { P(a.X, a.Y) };
            for (int i = 0; i < bends.Length; i += 2)
                pts.Add(P(bends[i], bends[i + 1]));
            pts.Add(P(b.X, b.Y));
            net.AddLink(a, b, new GeoPolyline(pts));
        }

        static string Route(List<GeoPolyline> paths)
        {
            return string.Join(" | ", paths.Select(pl => string.Join(" ", pl.Buffer.Select(p => $"{p.x:0.##},{p.y:0.##}"))));
        }

        /// <summary>
        /// (0,10) d ---- c (10,10)
        ///            |    |
        /// (0,0)  a ---- b (10,0) ---- e (30,0)
        /// with a long detour from a to c as well.
        /// </summary>
        static CNetwork Grid()
        {
            var net = new CNetwork();
            var a = net.AddNode(0, 0);
            var b = net.AddNode(10, 0);
            var c = net.AddNode(10, 10);
            var d = net.AddNode(0, 10);
            var e = net.AddNode(30, 0);
            Link(net, a, b);
            Link(net, c, b);            // stored from c to b: walked against its direction
            Link(net, a, d, -1, 5);
            Link(net, d, c);
            Link(net, b, e);
            Link(net, a, c, -20, -20);
            return net;
        }

        [Fact]
        public void ShortestRouteFollowsTheCheapestLinksInTravelOrder()
        {
            var paths = new List<GeoPolyline>();
            Assert.True(Grid().ShortestPath(new[] { P(0, 0), P(10, 10) }, ref paths));
            Assert.Equal("0,0 10,0 | 10,0 10,10", Route(paths));

            // Trip points off the network snap onto the nearest link, which is cut there; three
            // points give two legs, one after the other.
            Assert.True(Grid().ShortestPath(new[] { P(4, -1), P(10, 10), P(20, 2) }, ref paths));
            Assert.Equal("4,0 10,0 | 10,0 10,10 | 10,10 10,0 | 10,0 20,0", Route(paths));

            // Both points on one link give the piece between them, either way round.
            Assert.True(Grid().ShortestPath(new[] { P(22, 1), P(12, 1) }, ref paths));
            Assert.Equal("22,0 12,0", Route(paths));
        }

        [Fact]
        public void RouteIsShortestEvenWhenACheaperWayToAQueuedNodeTurnsUpLate()
        {
            // s-y-x-q-z along the x axis, one unit apart, plus dearer links s-x (10), s-q (5)
            // and x-z (2.5). The best route s-y-x-q-z (4) is only seen once x, reached first by
            // its dear link, is reached again through y.
            var net = new CNetwork();
            var s = net.AddNode(0, 0);
            var y = net.AddNode(1, 0);
            var x = net.AddNode(2, 0);
            var q = net.AddNode(3, 0);
            var z = net.AddNode(4, 0);
            Link(net, s, y);
            Link(net, s, q, 1.5, 2);
            Link(net, s, x, 0, 4, 2, 4);
            Link(net, y, x);
            Link(net, x, q);
            Link(net, q, z);
            Link(net, x, z, 3, 0.75);
            var paths = new List<GeoPolyline>();
            Assert.True(net.ShortestPath(new[] { P(0, 0), P(4, 0) }, ref paths));
            Assert.Equal("0,0 1,0 | 1,0 2,0 | 2,0 3,0 | 3,0 4,0", Route(paths));
        }

        [Fact]
        public void TripWithoutARouteGivesNoPath()
        {
            var net = Grid();
            var f = net.AddNode(100, 100);
            var g = net.AddNode(110, 100);
            Link(net, f, g);
            var paths = new List<GeoPolyline> { new GeoPolyline() };
            Assert.False(net.ShortestPath(new[] { P(0, 0), P(105, 101) }, ref paths));
            Assert.Empty(paths);
            // A later leg without a route drops the legs already found.
            Assert.False(net.ShortestPath(new[] { P(0, 0), P(10, 10), P(105, 101) }, ref paths));
            Assert.Empty(paths);
            // A single trip point or a network without links has nothing to route.
            Assert.False(net.ShortestPath(new[] { P(0, 0) }, ref paths));
            Assert.False(new CNetwork().ShortestPath(new[] { P(0, 0), P(1, 1) }, ref paths));
        }
    }
}
