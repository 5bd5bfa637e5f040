/*
 * Loads a set of test plug-ins into a real CServer and checks how its HTTP endpoints hand requests
 * to them and report their results. The plug-in classes here implement the command, draw, account,
 * snap and feature-info base classes with small, predictable behaviour. Each one also has an input
 * that makes it throw, so the tests can see a plug-in fault come back as HTTP 500. Each
 * ServerCommandTests instance copies the test assembly into a fresh temporary folder and starts a
 * TestServer on that folder, and Dispose removes both, so every test gets its own server.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using WelvaLin.Geometry;
using WelvaLin.Serialize;
using WelvaLin.TMPEngine;
using Xunit;

namespace WelvaLin.Tests
{
    /// <summary>Plug-ins of the kinds that other programs write, loaded by CServer from a folder.</summary>
    public class EchoDoCmdPlugin : DoCmdBaseClass
    {
        public override bool Init() { return true; }
        public override void DeInit() { }
        public override string[] GetSupportCmds()
        {
            // Count starts the background work; the three Async_ names are polls on a running
            // Count, answered through DoCmdAsync_GetData.
            return new[] { "Echo", "Throw", "Count", "Async_GetProgress", "Async_GetData", "Async_Abort" };
        }

        public override bool DoCmd(CGeoDatabase db, string cmd, string sessionID, VarStruct inputParm, out VarStruct retParm)
        {
            // The thrown exception lets a test see the server turn a plug-in fault into HTTP 500.
            if (cmd == "Throw")
                throw new InvalidOperationException("plug-in fault");
            // Echoes the text and the session id, so a test can check that both reach the plug-in.
            retParm = new VarStruct();
            retParm["text"].Set(inputParm["text"].GetString());
            retParm["sessionID"].Set(sessionID);
            return true;
        }

        /// <summary>"Count" counts to its input "to", one step each 20 ms, until it is aborted.</summary>
        public override bool DoCmdAsync(CGeoDatabase db, string cmd, string sessionID, VarStruct inputParam, int commandID, CommandStatus status)
        {
            int to = inputParam["to"].GetInt32();
            // The count runs on its own thread, so DoCmdAsync returns at once; the thread writes
            // only through status, which the polls read.
            new Thread(() =>
            {
                // The abort flag is checked before each step, so after SetAbort at most the step
                // in progress finishes; for to = 5 the progress runs 20, 40, 60, 80, 100.
                for (int i = 1; i <= to && !status.IsAbort(); i++)
                {
                    Thread.Sleep(20);
                    VarStruct data = new VarStruct();
                    data["count"].Set(i);
                    status.SetData(data);
                    // Data is set before progress, so a poll that sees 100 also finds the final
                    // count.
                    status.SetProgress(100.0 * i / to);
                }
            }).Start();
            return cmd == "Count";
        }

        public override bool DoCmdAsync_GetData(CGeoDatabase db, string cmd, string sessionID, int commandID, string message, CommandStatus status, out VarStruct retParm)
        {
            retParm = new VarStruct();
            // Async_GetData replaces the new struct with the command's stored data, so progress
            // and message are added beside the count.
            if (cmd == "Async_GetData")
                status.GetData(out retParm);
            else if (cmd == "Async_Abort")
                status.SetAbort();
            // Every poll answer carries the progress and the caller's message, which is how the
            // tests read both.
            retParm["progress"].Set(status.GetProgress_lf());
            retParm["message"].Set(message);
            return true;
        }
    }

    public class SquareDrawPlugin : DrawBaseClass
    {
        public override bool Init() { return true; }
        public override void DeInit() { }
        public override string[] GetSupportDrawCmds() { return new[] { "Square" }; }

        /// <summary>Fills a red 10-pixel square around the map point of drawData "at".</summary>
        public override bool Draw(CGeoDatabase db, string drawCmd, string sessionID, string layerName, Graphics g, RealTransferEngine rte, int epsgNum, VarStruct drawData)
        {
            if (layerName == "broken")
                throw new InvalidOperationException("plug-in fault");
            // Converts the map point to pixel coordinates with the request's transfer engine: with
            // a 100 by 100 image over map 0 to 100, the point (75, 75) lands at pixel (75, 25)
            // because the y axis is flipped.
            GeoPoint p = new GeoPoint(drawData["at"].GetPoint());
            rte.WindowToViewport(ref p);
            g.FillRectangle(Brushes.Red, (float)p.x - 5, (float)p.y - 5, 10, 10);
            return true;
        }

        public override bool GetLayerSetting(CGeoDatabase db, string drawCmd, string layerName, out VarStruct retParm)
        {
            if (layerName == "broken")
                throw new InvalidOperationException("plug-in fault");
            retParm = new VarStruct();
            retParm["layer"].Set(layerName);
            return true;
        }

        public override bool GetLayerBoundary(CGeoDatabase db, string drawCmd, string layerName, out GeoBoundary retParm, out int boundaryEPSG)
        {
            // The boundary 1, 2, 3, 4 in EPSG 3826 is always filled in, but only the roads layer
            // reports success.
            retParm = new GeoBoundary(1, 2, 3, 4);
            boundaryEPSG = 3826;
            return layerName == "roads";
        }
    }

    public class TableAccountPlugin : AccountBaseClass
    {
        public override bool Init() { return true; }
        public override void DeInit() { }

        public override bool Login(LoginInputParameter inputData, out LoginOutputParameter outputData)
        {
            if (inputData.Username == "broken")
                throw new InvalidOperationException("plug-in fault");
            outputData = new LoginOutputParameter();
            outputData.CanLogin = inputData.Username == "ann" && inputData.Password == "secret";
            // Reports whether any groups were passed, so a test can see what the server supplied.
            outputData.GroupName = inputData.Groups.Count == 0 ? "no groups" : "groups";
            // Echoes the ip, layer and service type, so a test can check that the server fills
            // them from the request.
            outputData.Memo = inputData.Ip + " " + inputData.LayerName + " " + inputData.ServiceType;
            return true;
        }
    }

    public class OffsetSnapPlugin : SnapBaseClass
    {
        public override bool Init() { return true; }
        public override void DeInit() { }

        public override bool GetSnapGeometry(CGeoDatabase db, string layerName, GeoPoint point, double distance, int epsgCode, out List<Geo> geos)
        {
            if (layerName == "broken")
                throw new InvalidOperationException("plug-in fault");
            // Moves the query point east by the snap distance, so (10, 20) with distance 1.5
            // becomes (11.5, 20); layers other than roads get null, which the server answers with
            // 500.
            geos = layerName == "roads" ? new List<Geo> { new GeoPoint(point.x + distance, point.y, epsgCode) } : null;
            return true;
        }
    }

    public class EchoFeatureInfoPlugin : FeatureInfoBaseClass
    {
        public override bool Init() { return true; }
        public override void DeInit() { }

        public override bool GetFeatureInfo(CGeoDatabase db, string sessionID, string layerName, int epsg, GeoPoint point, double distance, out VarStruct ret)
        {
            if (layerName == "broken")
                throw new InvalidOperationException("plug-in fault");
            ret = new VarStruct();
            // Joins every argument with slashes, so one string shows what the server parsed from
            // the query, including the URL-decoded session id.
            ret["where"].Set(sessionID + "/" + layerName + "/" + epsg + "/" + point.x + "," + point.y + "/" + distance);
            return true;
        }
    }

    public class ServerCommandTests : IDisposable
    {
        /// <summary>
        /// A unique folder per instance keeps runs from sharing plug-in files.
        /// </summary>
        readonly string m_PluginFolder = Path.Combine(Path.GetTempPath(), "welvalin-test-plugins-" + Guid.NewGuid().ToString("N"));
        readonly TestServer m_Server;

        public ServerCommandTests()
        {
            Directory.CreateDirectory(m_PluginFolder);
            // The copied test assembly is the only file in the folder, so the plug-in classes
            // above are what the server finds there.
            File.Copy(typeof(ServerCommandTests).Assembly.Location, Path.Combine(m_PluginFolder, "TestPlugins.dll"));
            m_Server = new TestServer(m_PluginFolder);
        }

        public void Dispose()
        {
            // Disposes the server before removing the folder that holds the copied plug-in.
            m_Server.Dispose();
            Directory.Delete(m_PluginFolder, true);
        }

        /// <summary>
        /// Builds a one-field request body, used for Count's to and for the Id of a poll.
        /// </summary>
        static VarStruct With(string key, int value)
        {
            VarStruct vs = new VarStruct();
            vs[key].Set(value);
            return vs;
        }

        /// <summary>The status of a GET, which must come within 20 s.</summary>
        HttpStatusCode Within20s(string pathAndQuery)
        {
            // The 20-second cancellation turns a hung request into an exception from Result, and
            // so a test failure, instead of a wait on the server's own timeout.
            using (CancellationTokenSource cts = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
                return m_Server.Http.GetAsync("http://127.0.0.1:" + m_Server.Port + pathAndQuery, cts.Token).Result.StatusCode;
        }

        [Fact]
        public void DoCmdAnswersThePluginsOutputAndFailsWhenItThrowsOrNoPluginHasIt()
        {
            VarStruct input = new VarStruct();
            input["text"].Set("hello");
            // The third argument is the session id, which the plug-in echoes back.
            var (status, answer) = m_Server.Do("Echo", input, "session 7");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal("hello", answer["text"].GetString());
            Assert.Equal("session 7", answer["sessionID"].GetString());

            Assert.Equal(HttpStatusCode.InternalServerError, m_Server.Do("Throw", input).Status);
            // No plug-in loaded here supports WidgetOTLogin, so an unsupported command also
            // answers 500.
            Assert.Equal(HttpStatusCode.InternalServerError, m_Server.Do("WidgetOTLogin", input).Status);
        }

        (HttpStatusCode Status, int Id) StartCount(int to)
        {
            // Posts the input as a VarStruct blob; the server returns the new command's id in the
            // X-Command-Id header, and every later poll sends it back as Id.
            HttpResponseMessage response = m_Server.Http.PostAsync("http://127.0.0.1:" + m_Server.Port + "/DoCmdAsync?cmd=Count&sessionID=s",
                                                                   new ByteArrayContent(With("to", to).ToBlob())).Result;
            return (response.StatusCode, int.Parse(response.Headers.GetValues("X-Command-Id").Single()));
        }

        [Fact]
        public void AsyncCommandIsPolledByItsIdUntilItsDataIsComplete()
        {
            var (status, id) = StartCount(5);
            Assert.Equal(HttpStatusCode.OK, status);
            // Id selects the running command; Message is handed to the plug-in and echoed back.
            VarStruct poll = With("Id", id);
            poll["Message"].Set("how far");
            VarStruct progress = m_Server.Do("Async_GetProgress", poll).Answer;
            Assert.Equal("how far", progress["message"].GetString());

            // Polls until progress reaches 100 or a 10-second deadline passes, since the count
            // advances on its own thread.
            DateTime deadline = DateTime.Now.AddSeconds(10);
            while (m_Server.Do("Async_GetProgress", poll).Answer["progress"].GetDouble() < 100 && DateTime.Now < deadline)
                Thread.Sleep(20);
            var (dataStatus, data) = m_Server.Do("Async_GetData", poll);
            Assert.Equal(HttpStatusCode.OK, dataStatus);
            Assert.Equal(5, data["count"].GetInt32());
            // The final step sets progress to 100.0 * 5 / 5, exactly 100.
            Assert.Equal(100, data["progress"].GetDouble());
            // A finished command is forgotten once its data was taken; an unknown id is not ok.
            Assert.Equal(HttpStatusCode.InternalServerError, m_Server.Do("Async_GetData", poll).Status);
            Assert.Equal(HttpStatusCode.InternalServerError, m_Server.Do("Async_GetProgress", With("Id", 9999)).Status);
        }

        [Fact]
        public void AbortStopsAnAsyncCommand()
        {
            // A count to 1000 at 20 ms a step needs about 20 s, so it is far from finished when
            // the abort arrives.
            var (_, id) = StartCount(1000);
            Assert.Equal(HttpStatusCode.OK, m_Server.Do("Async_Abort", With("Id", id)).Status);
            // Gives the counting thread time to see the abort flag.
            Thread.Sleep(200);
            VarStruct data = m_Server.Do("Async_GetData", With("Id", id)).Answer;
            Assert.True(data["progress"].GetDouble() < 100);
            Thread.Sleep(200);
            // An unchanged count after a further 200 ms, about ten steps' worth, shows the thread
            // has stopped; unlike a finished command, an aborted one still answers a second
            // GetData.
            Assert.Equal(data["count"].GetInt32(), m_Server.Do("Async_GetData", With("Id", id)).Answer["count"].GetInt32());
        }

        [Fact]
        public void AccountLoginHandsOnTheUserAndTheProjectsGroups()
        {
            // The query's layer, username, password and serviceType become the plug-in's login
            // input, and the caller's address becomes its Ip.
            var (status, answer) = m_Server.Send(HttpMethod.Get, "/Account?layer=roads&username=ann&password=secret&sessionID=s&serviceType=1");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True(answer["CanLogin"].GetBool());
            Assert.Equal("no groups", answer["GroupName"].GetString());
            // The expected memo is built the same way the plug-in builds it, with the SERVICE_TYPE
            // value 1 formatted as text.
            Assert.Equal("127.0.0.1 roads " + (SERVICE_TYPE)1, answer["Memo"].GetString());
            Assert.False(m_Server.Send(HttpMethod.Get, "/Account?layer=roads&username=ann&password=wrong").Answer["CanLogin"].GetBool());
            Assert.Equal(HttpStatusCode.InternalServerError, Within20s("/Account?layer=roads&username=broken&password=x"));
        }

        [Fact]
        public void SnapAndFeatureInfoHandOnTheQueryPoint()
        {
            // The query gives the point, the snap distance and the EPSG code; the plug-in answers
            // with the point moved 1.5 east.
            var (status, snap) = m_Server.Send(HttpMethod.Get, "/Snap?layer=roads&x=10&y=20&z=0&distance=1.5&epsg=3826");
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True(snap["Success"].GetBool());
            GeoPoint p = snap["Geos"].GetArray()[0].GetPoint();
            Assert.Equal(11.5, p.x);
            Assert.Equal(20, p.y);
            Assert.Equal(HttpStatusCode.InternalServerError, m_Server.Send(HttpMethod.Get, "/Snap?layer=rivers&x=1&y=2").Status);
            // Exceptions thrown by a snap or feature-info plug-in come back as 500 within the
            // 20-second limit.
            Assert.Equal(HttpStatusCode.InternalServerError, Within20s("/Snap?layer=broken&x=1&y=2"));
            Assert.Equal(HttpStatusCode.InternalServerError, Within20s("/FeatureInfo?layer=broken&x=1&y=2"));

            // The %20 in the session id is decoded to a space before it reaches the plug-in.
            var (infoStatus, info) = m_Server.Send(HttpMethod.Get, "/FeatureInfo?sessionID=s%201&layer=roads&epsg=4326&x=121.5&y=25&z=0&distance=3");
            Assert.Equal(HttpStatusCode.OK, infoStatus);
            Assert.Equal("s 1/roads/4326/121.5,25/3", info["where"].GetString());
        }

        [Fact]
        public void DrawPaintsIntoThePngAtTheMapPointAndLayerCallsAnswer()
        {
            VarStruct drawData = new VarStruct();
            drawData["at"].Set(new GeoPoint(75, 75));
            // The window, west 0 to east 100 and south 0 to north 100, maps onto a 100 by 100
            // image, one map unit per pixel.
            HttpResponseMessage response = m_Server.Http.PostAsync("http://127.0.0.1:" + m_Server.Port +
                "/Draw?drawCmd=Square&sessionID=s&layer=roads&width=100&height=100&west=0&south=0&east=100&north=100&epsg=3826",
                new ByteArrayContent(drawData.ToBlob())).Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            using (Bitmap png = new Bitmap(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result)))
            {
                Assert.Equal(100, png.Width);
                // Map y 75 is pixel row 25 because image rows count down from the top; the
                // mirrored pixel (25, 75) stays unpainted.
                Assert.Equal(Color.Red.ToArgb(), png.GetPixel(75, 25).ToArgb());
                Assert.NotEqual(Color.Red.ToArgb(), png.GetPixel(25, 75).ToArgb());
            }

            Assert.Equal("roads", m_Server.Send(HttpMethod.Get, "/GetLayerSetting?drawCmd=Square&layer=roads").Answer["layer"].GetString());
            // A plug-in that throws is answered at once as not ok, not left to the engine's timeout.
            Assert.Equal(HttpStatusCode.InternalServerError, Within20s("/Draw?drawCmd=Square&layer=broken&width=10&height=10&west=0&south=0&east=10&north=10"));
            Assert.Equal(HttpStatusCode.InternalServerError, Within20s("/GetLayerSetting?drawCmd=Square&layer=broken"));
            var (status, boundary) = m_Server.Send(HttpMethod.Get, "/GetLayerBoundary?drawCmd=Square&layer=roads");
            Assert.Equal(HttpStatusCode.OK, status);
            // The boundary answer carries its four edges and its EPSG code under upper-case keys.
            Assert.Equal(new[] { "1", "2", "3", "4", "3826" },
                         new[] { "WEST", "SOUTH", "EAST", "NORTH", "BOUNDARYEPSG" }.Select(k => boundary[k].GetString()));
            // A draw command that no plug-in supports gets 500.
            Assert.Equal(HttpStatusCode.InternalServerError, m_Server.Send(HttpMethod.Get, "/GetLayerBoundary?drawCmd=Circle&layer=roads").Status);
        }

        [Fact]
        public void SettingsAreKeptAndReloadKeepsThePort()
        {
            CServer server = m_Server.Server;
            // The setters only store values here: each one reads back unchanged, and no error is
            // recorded.
            server.Url = "http://maps.example/";
            server.UseHttps = true;
            server.CertificateFilePath = "/etc/cert.pem";
            server.PrivateKeyFilePath = "/etc/key.pem";
            server.LogMode = true;
            Assert.Equal("http://maps.example/", server.Url);
            Assert.True(server.UseHttps);
            Assert.Equal("/etc/cert.pem", server.CertificateFilePath);
            Assert.Equal("/etc/key.pem", server.PrivateKeyFilePath);
            Assert.True(server.LogMode);
            Assert.Equal("", server.GetLastError());
            Assert.True(CServer.MajorVersion >= 1);
            Assert.False(string.IsNullOrEmpty(CServer.FullVersion));

            // One Echo request registers this client, so GetUserInfo returns a count of 1 and
            // fills one IP and one time.
            m_Server.Do("Echo", new VarStruct());
            string[] ips = null, times = null;
            Assert.Equal(1, server.GetUserInfo(ref ips, ref times));
            Assert.Equal("127.0.0.1", ips[0]);
            Assert.Single(times);

            // The licence stand-in refuses everything.
            Assert.False(server.IsActive());
            Assert.False(server.IsTrial());
            Assert.Equal(0, server.GetTier());
            Assert.Equal("", server.GetDeadline());
            Assert.NotEqual(0, CServer.CloudLogin("user", "password"));

            // ReloadDB switches to another database file and keeps the listening port, after which
            // Start serves requests again.
            int port = m_Server.Port;
            Assert.True(server.ReloadDB(Path.Combine(AppContext.BaseDirectory, "Other.db")));
            Assert.Equal(port, server.Port);
            Assert.True(server.Start());
            Assert.Equal(HttpStatusCode.OK, m_Server.Do("Echo", new VarStruct()).Status);
        }

        [Fact]
        public void InitRefusesARelativePathAndGetLastErrorTellsWhy()
        {
            CServer server = new CServer();
            Assert.Equal("", server.GetLastError());
            // A path with a .. segment is refused with ArgumentException even though it starts at
            // the root; the server stays uninitialised, and GetLastError gives the reason.
            Assert.Throws<ArgumentException>(() => server.Init(TestServer.FreePort(), "/data/../Project.db", m_PluginFolder));
            Assert.False(server.IsInit());
            Assert.NotEqual("", server.GetLastError());
        }
    }
}
