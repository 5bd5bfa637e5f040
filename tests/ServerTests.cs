/*
 * Integration tests start the test server, list the commands its plug-ins register and send
 * commands over HTTP. One checks a successful login, the other the answer to an unknown command.
 */
using System.Linq;
using System.Net;
using WelvaLin.Serialize;
using Xunit;

namespace WelvaLin.Tests
{
    public class ServerTests
    {
        [Fact]
        public void ServerStartsWithBothPluginsAndAnswersACommandOverHttp()
        {
            OTWidgetTests.RemoveDb();
            using TestServer server = new TestServer();
            Assert.True(server.Server.IsStart());
            string[] commands = server.Server.GetSupportCmds();
            Assert.Contains("WidgetOTLogin", commands);
            Assert.Contains("CreateWidgetSmartToiletProject", commands);
            // Distinct() keeps a command listed twice from inflating the count of 21.
            Assert.Equal(21, commands.Distinct().Count());

            VarStruct login = new VarStruct();
            login["username"].Set("admin");
            login["password"].Set("admin");
            var (status, answer) = server.Do("WidgetOTLogin", login);
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.True(answer["success"].GetBool());
            Assert.False(string.IsNullOrEmpty(answer["token"].GetString()));
        }

        [Fact]
        public void CommandThatNoPluginSupportsIsNotOk()
        {
            using TestServer server = new TestServer();
            var (status, answer) = server.Do("NoSuchCommand", new VarStruct());
            // An unknown command gives status 500 and no answer struct at all.
            Assert.Equal(HttpStatusCode.InternalServerError, status);
            Assert.Null(answer);
        }
    }
}
