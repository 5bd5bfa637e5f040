using System.Collections.Generic;
using System.Linq;
using WelvaLin.Algorithm;
using WelvaLin.Geometry;
using WelvaLin.TMPEngine;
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

            // The pieces of a cut link are as long as they are: 0-10 cut at 4, then at 7.
            var cut = new CNetwork();
            var nodes = new List<CNetwork.CNode>();
            var links = new List<CNetwork.CLink>();
            cut.AddLink(links, cut.AddNode(nodes, 0, 0), cut.AddNode(nodes, 10, 0), new GeoPolyline(new List<GeoPoint> { P(0, 0), P(10, 0) }));
            CNetwork.CNode start = null, end = null;
            Assert.True(cut.BeginShortestPath(P(4, -1), P(7, 1), nodes, links, ref start, ref end));
            Assert.Equal(new[] { 10.0, 4, 6, 3, 3 }, links.Select(l => l.Distance));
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

        [Fact]
        public void SpeedModeOptionWeighsRoadsBySpeedAndLeavesOutRoadsForbiddenToTheMode()
        {
            NetworkSearchOption walk = CNetworkManager.CreateSpeedModeNetworkSearchOption(CNetworkManager.NetworkSource.Osm, CNetworkManager.TransportMode.Walking);
            Assert.Equal(("oneway = \"F\"", "oneway = \"T\""), (walk.SingleLaneCondition, walk.OppositeSingleLaneCondition));
            Assert.Equal(1.0 / 30000, walk.DefaultWeight, 15);
            Assert.Equal(1.0 / 5000, walk.MinWeightLimit, 15);
            Assert.Equal(10, walk.CastWeight_Conditions.Count);
            Assert.Equal("code = 5111", walk.CastWeight_Conditions[0].Condition);
            Assert.Equal(1.0 / 110000, walk.CastWeight_Conditions[0].Weight, 15);
            Assert.Equal(1.0 / 30000, walk.CastWeight_Conditions[9].Weight, 15);
            Assert.Equal("code <> 5111 AND code <> 5131", walk.FilterCondition);

            // Cars may use every road; a plain speed limit forbids none either.
            NetworkSearchOption car = CNetworkManager.CreateSpeedModeNetworkSearchOption(CNetworkManager.NetworkSource.Nlsc, CNetworkManager.TransportMode.Car);
            Assert.Equal(("", "DIR = \"1\"", ""), (car.FilterCondition, car.SingleLaneCondition, car.OppositeSingleLaneCondition));
            Assert.Equal(1.0 / 120000, car.MinWeightLimit, 15);
            Assert.Equal(18, car.CastWeight_Conditions.Count);
            NetworkSearchOption limited = CNetworkManager.CreateSpeedModeNetworkSearchOption(CNetworkManager.NetworkSource.Nlsc, 50.0);
            Assert.Equal(("", 1.0 / 50000), (limited.FilterCondition, limited.MinWeightLimit));

            // The option travels as a VarStruct.
            var back = new NetworkSearchOption();
            Assert.True(back.FromVarStruct(walk.ToVarStruct()));
            Assert.Equal((walk.FilterCondition, walk.DefaultWeight, walk.MinWeightLimit), (back.FilterCondition, back.DefaultWeight, back.MinWeightLimit));
            Assert.Equal(walk.CastWeight_Conditions.Select(c => (c.Condition, c.Weight)), back.CastWeight_Conditions.Select(c => (c.Condition, c.Weight)));
        }

        [Fact]
        public void RoadsAreIgnoredByCodeAndModesAddUp()
        {
            var gen = new SpeedModeOptionGenerator(new SpeedModeOptionGenerator.NLSCSource());
            Assert.True(gen.SetIgnoreRoad("AL", true));
            Assert.False(gen.SetIgnoreRoad("國道", true));
            gen.SetTransportMode(CNetworkManager.TransportMode.Car);
            Assert.Equal("ROADCLASS1 <> \"AL\"", gen.CreateOption().FilterCondition);
            // A second mode adds its ignores to the first.
            gen.SetTransportMode(CNetworkManager.TransportMode.Motorcycle);
            Assert.Equal("ROADCLASS1 <> \"HW\" AND ROADCLASS1 <> \"HU\" AND ROADCLASS1 <> \"OE\" AND ROADCLASS1 <> \"RE\" AND ROADCLASS1 <> \"1E\" AND ROADCLASS1 <> \"AL\"",
                gen.CreateOption().FilterCondition);

            // Keeping to the listed roads only.
            var osm = new SpeedModeOptionGenerator(new SpeedModeOptionGenerator.OSMSource());
            osm.IgnoreOtherRoad();
            string only = osm.CreateOption().FilterCondition;
            Assert.StartsWith("(code = 5111 OR code = 5131 OR ", only);
            Assert.EndsWith(" OR code = 5135)", only);
        }
    }
}
