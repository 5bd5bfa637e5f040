/*
 * End-to-end tests for the smart public toilet widget. A local HTTP listener stands in for the
 * polled APIs, and a test server runs the plug-in. The tests create, list, read, poll and delete
 * projects through server commands. Most tests delete the plug-in's database file before starting
 * a server, so no projects carry over; the restart test reopens the same file on purpose. Polling
 * runs in the background, so history reads retry for up to 20 s.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WelvaLin.Serialize;
using Xunit;

namespace WelvaLin.Tests
{
    public class SmartPublicToiletTests
    {
        /// <summary>
        /// FreshServer deletes this file, so it has to be the file the plug-in keeps its projects
        /// in.
        /// </summary>
        static readonly string DbFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                                                     "WelvaLin", "SmartPublicToiletWidget", "project.DB");

        /// <summary>A server whose toilet plug-in starts on an empty database.</summary>
        static TestServer FreshServer()
        {
            // Deleted before the server starts so the plug-in opens an empty store.
            if (File.Exists(DbFile))
                File.Delete(DbFile);
            return new TestServer();
        }

        /// <summary>The polled APIs on 127.0.0.1: /seat answers JSON, /echo wraps the POSTed body, others answer no JSON.</summary>
        sealed class Api : IDisposable
        {
            readonly HttpListener m_listener = new HttpListener();
            /// <summary>
            /// Takes a free port from the test server helper so the listener does not clash with a
            /// port in use.
            /// </summary>
            public string Url { get; } = "http://127.0.0.1:" + TestServer.FreePort() + "/";
            public ConcurrentQueue<string> Served { get; } = new ConcurrentQueue<string>();

            public Api()
            {
                m_listener.Prefixes.Add(Url);
                m_listener.Start();
                // Serves one request at a time. GetContext throws once Dispose closes the
                // listener, which ends the loop.
                Task.Run(() =>
                {
                    while (true)
                    {
                        HttpListenerContext c;
                        try { c = m_listener.GetContext(); } catch (Exception) { return; }
                        string body = new StreamReader(c.Request.InputStream).ReadToEnd();
                        string path = c.Request.Url.AbsolutePath;
                        // /seat answers fixed JSON and /echo wraps the request body in a "got"
                        // object. Any other path answers plain text.
                        string answer = path == "/seat" ? "{\"free\":3}" : path == "/echo" ? "{\"got\":" + body + "}" : "no json";
                        c.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
                        c.Response.Close();
                        // Recorded only after the reply is closed, as method, path, content type
                        // and body joined by single spaces. A GET with neither content type nor
                        // body therefore ends in two spaces.
                        Served.Enqueue(c.Request.HttpMethod + " " + path + " " + c.Request.ContentType + " " + body);
                    }
                });
            }

            public void Dispose() => m_listener.Close();
        }

        /// <summary>
        /// Builds the create-project input with an update frequency of 1.5 and one name, url and
        /// body struct per API.
        /// </summary>
        static VarStruct Project(string name, string location, params (string Name, string Url, string Body)[] apis)
        {
            VarStruct input = new VarStruct();
            input["projectName"].Set(name);
            input["updateFrequency"].Set(1.5);
            VarArray apiVa = input["api"].CreateArray(apis.Length);
            for (int i = 0; i < apis.Length; i++)
            {
                VarStruct api = apiVa[i].CreateStruct();
                api["name"].Set(apis[i].Name);
                api["url"].Set(apis[i].Url);
                api["body"].Set(apis[i].Body);
            }
            input["location"].Set(location);
            return input;
        }

        /// <summary>
        /// Sends string fields and asserts HTTP 200. The answer's own success flag is left to the
        /// caller.
        /// </summary>
        static VarStruct Do(TestServer server, string cmd, params (string Key, string Value)[] fields)
        {
            VarStruct input = new VarStruct();
            foreach (var (key, value) in fields)
                input[key].Set(value);
            var (status, answer) = server.Do(cmd, input);
            Assert.Equal(HttpStatusCode.OK, status);
            return answer;
        }

        static string[] Names(TestServer server)
        {
            VarArray names = Do(server, "GetWidgetAllSmartToiletProjectName")["ret"].GetArray();
            return Enumerable.Range(0, names.GetSize()).Select(i => names[i].GetString()).ToArray();
        }

        /// <summary>The values in an API's history once it holds at least `count` of them, or after 20 s.</summary>
        static string[] History(TestServer server, string project, string api, int count = 1)
        {
            // After the deadline, whatever values exist are returned even if fewer than count, so
            // the caller's assertion reports the failure. With count 0 the first read returns at
            // once.
            DateTime end = DateTime.Now.AddSeconds(20);
            while (true)
            {
                VarStruct answer = Do(server, "GetWidgetSmartPublicToiletHistory", ("projectName", project), ("apiName", api));
                Assert.True(answer["success"].GetBool());
                VarArray data = answer["data"].GetArray();
                if (data.GetSize() >= count || DateTime.Now > end)
                    return Enumerable.Range(0, data.GetSize()).Select(i => data[i].GetStruct()["value"].GetString()).ToArray();
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void ProjectIsCreatedListedReadPolledAndDeleted()
        {
            using Api api = new Api();
            using TestServer server = FreshServer();
            // Two APIs: seat with an empty body and echo with a JSON body.
            VarStruct created = server.Do("CreateWidgetSmartToiletProject", Project("p1", "Taipei",
                ("seat", api.Url + "seat", ""), ("echo", api.Url + "echo", "{\"id\":7}"))).Answer;
            Assert.True(created["success"].GetBool());

            Assert.Equal(new[] { "p1" }, Names(server));
            VarStruct project = Do(server, "GetWidgetSmartToiletProject", ("name", "p1"));
            Assert.True(project["success"].GetBool());
            Assert.Equal(1.5, project["updateFrequency"].GetDouble());
            Assert.Equal("Taipei", project["location"].GetString());
            // The API list comes back as one string, so the URL is checked by containment.
            Assert.Contains(api.Url + "echo", project["api"].GetString());

            Assert.Contains("{\"free\":3}", History(server, "p1", "seat"));
            Assert.Contains("{\"got\":{\"id\":7}}", History(server, "p1", "echo"));
            // Empty body gives a GET with no content type; a body gives a POST sent as
            // application/json.
            Assert.Contains("GET /seat  ", api.Served);
            Assert.Contains(api.Served, s => s.StartsWith("POST /echo application/json") && s.EndsWith(" {\"id\":7}"));

            Assert.True(Do(server, "DeleteWidgetSmartToiletProject", ("name", "p1"))["success"].GetBool());
            Assert.Empty(Names(server));
            Assert.Empty(History(server, "p1", "seat", 0));
            // Its polling is stopped, so its names can be used again; the new poll is awaited before the next test removes the DB.
            Assert.True(server.Do("CreateWidgetSmartToiletProject", Project("p1", "Taipei", ("seat", api.Url + "seat", ""))).Answer["success"].GetBool());
            Assert.NotEmpty(History(server, "p1", "seat"));
        }

        [Fact]
        public void CreateRefusesEmptyNameDuplicateNameAndEmptyLocation()
        {
            using TestServer server = FreshServer();
            Assert.True(server.Do("CreateWidgetSmartToiletProject", Project("p1", "Taipei")).Answer["success"].GetBool());
            // Empty name, duplicate name and empty location must each be refused with a message.
            foreach (VarStruct input in new[] { Project("", "Taipei"), Project("p1", "Tainan"), Project("p2", "") })
            {
                VarStruct answer = server.Do("CreateWidgetSmartToiletProject", input).Answer;
                Assert.False(answer["success"].GetBool());
                Assert.False(string.IsNullOrEmpty(answer["errMessage"].GetString()));
            }
            Assert.Equal(new[] { "p1" }, Names(server));
            // The refused duplicate did not overwrite the first project's location.
            Assert.Equal("Taipei", Do(server, "GetWidgetSmartToiletProject", ("name", "p1"))["location"].GetString());

            // An API entry that is no struct fails the whole project, which can then be made again.
            VarStruct broken = Project("p2", "Taipei", ("seat", "http://127.0.0.1:1/seat", ""));
            VarArray apis = broken["api"].GetArray();
            // Grows the list to two entries and puts a plain string where a struct is expected.
            apis.SetSize(2);
            apis[1].Set("seat");
            Assert.False(server.Do("CreateWidgetSmartToiletProject", broken).Answer["success"].GetBool());
            Assert.Equal(new[] { "p1" }, Names(server));
            // The failed project left no record, so its name is free again.
            Assert.True(server.Do("CreateWidgetSmartToiletProject", Project("p2", "Taipei")).Answer["success"].GetBool());
        }

        [Fact]
        public void AnswerThatIsNotJsonIsNotStored()
        {
            using Api api = new Api();
            using TestServer server = FreshServer();
            server.Do("CreateWidgetSmartToiletProject", Project("p1", "Taipei", ("text", api.Url + "text", "")));
            // Waits up to 20 s until the listener has answered the text request at least once.
            Assert.True(SpinWait.SpinUntil(() => !api.Served.IsEmpty, 20000));
            // The answer has been handled once a later project's answer is in its history.
            server.Do("CreateWidgetSmartToiletProject", Project("p2", "Taipei", ("seat", api.Url + "seat", "")));
            Assert.NotEmpty(History(server, "p2", "seat"));
            // Count 0 reads once; the plain-text answer must not have been stored.
            Assert.Empty(History(server, "p1", "text", 0));
        }

        [Fact]
        public void ProjectPollsAgainAfterServerRestart()
        {
            using Api api = new Api();
            using (TestServer server = FreshServer())
            {
                server.Do("CreateWidgetSmartToiletProject", Project("p1", "Taipei", ("seat", api.Url + "seat", "")));
                Assert.NotEmpty(History(server, "p1", "seat"));
            }
            // A plain TestServer rather than FreshServer, so the database from the first server is
            // reopened.
            using (TestServer server = new TestServer())
            {
                Assert.Equal(new[] { "p1" }, Names(server));
                // Waits for a second value, which the restarted server's polling can supply; the
                // history from before the restart is kept.
                Assert.True(History(server, "p1", "seat", 2).Length >= 2);
            }
        }
    }
}
