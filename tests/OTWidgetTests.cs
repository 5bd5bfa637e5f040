/*
 * Drives the land-lease widget's commands end to end through a TestServer, each test starting from
 * a freshly created database and checking both the command answers and the operation log they
 * leave. Requests are built by In from alternating name/value arguments and sent by Call, which
 * requires HTTP 200. Ok or Error then judge the answer's success flag, so a refused command still
 * arrives as 200, with success false and an errMessage. Login hands out the token that every other
 * command takes, and most tests first log in as the default admin/admin. Dispose deletes the
 * database file again, so later tests see the default admin.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using WelvaLin.Serialize;
using Xunit;

namespace WelvaLin.Tests
{
    /// <summary>The land-lease widget's commands, sent over the server's HTTP front as its users do.</summary>
    public class OTWidgetTests : IDisposable
    {
        // Where the plug-in's DBManager keeps its database.
        static readonly string DbFile = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"WelvaLin\OTWidget\"), "project.DB");
        /// <summary>
        /// Message that every permission check here compares against; the login and permission
        /// tests show that a retired or unknown token gets the same message.
        /// </summary>
        const string Denied = "權限不足";

        /// <summary>A server on a fresh OT database: the plug-in creates it with admin/admin at Init.</summary>
        static TestServer Start()
        {
            // Deleting the file before the server is built makes the plug-in's Init create a new
            // database with the default admin, so a password changed or a user added by an earlier
            // test cannot carry over.
            RemoveDb();
            return new TestServer();
        }

        /// <summary>Leaves no changed admin behind for other tests that log in as admin/admin.</summary>
        public void Dispose() => RemoveDb();

        /// <summary>
        /// Removes the database file if it exists; with no file nothing happens.
        /// </summary>
        internal static void RemoveDb()
        {
            if (File.Exists(DbFile))
                File.Delete(DbFile);
        }

        /// <summary>
        /// Builds a request from alternating name/value arguments: In("id", 2, "area", 12.5) sets
        /// id as an int and area as a double. Any other value is cast to string, so a value of
        /// another type throws InvalidCastException, and an odd number of arguments makes pairs[i +
        /// 1] throw IndexOutOfRangeException.
        /// </summary>
        static VarStruct In(params object[] pairs)
        {
            VarStruct input = new VarStruct();
            for (int i = 0; i < pairs.Length; i += 2)
            {
                VarValue v = input[(string)pairs[i]];
                switch (pairs[i + 1])
                {
                    case int n: v.Set(n); break;
                    case double d: v.Set(d); break;
                    default: v.Set((string)pairs[i + 1]); break;
                }
            }
            return input;
        }

        /// <summary>
        /// Every widget command, refused or not, must answer HTTP 200; the outcome travels inside
        /// the answer, which Ok and Error then inspect.
        /// </summary>
        static VarStruct Call(TestServer s, string cmd, VarStruct input)
        {
            var (status, answer) = s.Do(cmd, input);
            Assert.Equal(HttpStatusCode.OK, status);
            return answer;
        }

        /// <summary>
        /// When success is false, the assertion message carries the command name and the server's
        /// errMessage, so a failing setup step shows why it failed.
        /// </summary>
        static VarStruct Ok(TestServer s, string cmd, params object[] pairs)
        {
            VarStruct answer = Call(s, cmd, In(pairs));
            Assert.True(answer["success"].GetBool(), cmd + ": " + answer["errMessage"].GetString());
            return answer;
        }

        /// <summary>
        /// Returns the errMessage of a command that must fail, so a test can compare the exact
        /// refusal text.
        /// </summary>
        static string Error(TestServer s, string cmd, VarStruct input)
        {
            VarStruct answer = Call(s, cmd, input);
            Assert.False(answer["success"].GetBool(), cmd);
            return answer["errMessage"].GetString();
        }

        /// <summary>
        /// Returns only the token; a refused login fails the test inside Ok.
        /// </summary>
        static string Login(TestServer s, string username = "admin", string password = "admin") =>
            Ok(s, "WidgetOTLogin", "username", username, "password", password)["token"].GetString();

        /// <summary>
        /// Derives every optional field from the username and permission: bob with permission 2
        /// gets name N bob, unit U bob and phone 092, which the listing test checks field by field.
        /// </summary>
        static void AddUser(TestServer s, string admin, string username, int permission) =>
            Ok(s, "AddWidgetOTUser", "token", admin, "name", "N " + username, "username", username, "password", "pw", "permission", permission,
               "unit", "U " + username, "email", username + "@x", "phone", "09" + permission);

        /// <summary>
        /// Dates are relative to today, so each contract's past, current or soon-ending status
        /// holds whenever the tests run; Day(-400) is the date 400 days ago in yyyy-MM-dd form.
        /// </summary>
        static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

        /// <summary>
        /// Every contract starts 400 days ago, so only endsInDays decides which lists it shows up
        /// in.
        /// </summary>
        static void AddContract(TestServer s, string token, string contract, int endsInDays) =>
            Ok(s, "AddWidgetOTContract", "token", token, "contract", contract, "city", "City", "town", "Town", "sect", "Sect",
               "startDate", Day(-400), "endDate", Day(endsInDays), "geo", "POINT(1 2)");

        /// <summary>
        /// Unpacks the result array of a listing answer into its row structs, keeping the server's
        /// order.
        /// </summary>
        static VarStruct[] Rows(VarStruct answer)
        {
            VarArray arr = answer["result"].GetArray();
            return Enumerable.Range(0, arr.GetSize()).Select(i => arr[i].GetStruct()).ToArray();
        }

        static VarStruct[] List(TestServer s, string cmd, string token) => Rows(Ok(s, cmd, "token", token));

        /// <summary>The operation log, newest first, as "username operation".</summary>
        static string[] Log(TestServer s, string admin) =>
            List(s, "GetWidgetOTAllOperationLog", admin).Select(r => r["username"].GetString() + " " + r["operation"].GetString()).ToArray();

        [Fact]
        public void LoginGivesTokenAndPermissionAndLoginLogoutAreLoggedNewestFirst()
        {
            using TestServer s = Start();
            string admin = Login(s);
            AddUser(s, admin, "bob", 2);
            VarStruct bob = Ok(s, "WidgetOTLogin", "username", "bob", "password", "pw");
            Assert.Equal(2, bob["permission"].GetInt32());
            Assert.NotEqual(admin, bob["token"].GetString());
            Ok(s, "WidgetOTLogout", "token", bob["token"].GetString());

            // Reading the log adds no entry of its own: the four entries are exactly admin's
            // login, the added user, and bob's login and logout.
            Assert.Equal(new[] { "bob 系統登出", "bob 系統登入", "admin 新增使用者: bob", "admin 系統登入" }, Log(s, admin));
            string time = List(s, "GetWidgetOTAllOperationLog", admin)[0]["time"].GetString();
            // Compares against the local clock, so the server's time string must parse with
            // DateTime.Parse and be recorded in local time.
            Assert.InRange(DateTime.Parse(time), DateTime.Now.AddMinutes(-1), DateTime.Now);

            // The token is retired at logout: it is refused, and the next login gives a new one.
            Assert.Equal(Denied, Error(s, "GetWidgetOTAllContract", In("token", bob["token"].GetString())));
            Assert.NotEqual(bob["token"].GetString(), Login(s, "bob", "pw"));
        }

        [Fact]
        public void AddedUserIsListedBesideAdminWithItsFields()
        {
            using TestServer s = Start();
            string admin = Login(s);
            AddUser(s, admin, "bob", 2);

            VarStruct[] users = List(s, "GetWidgetOTAllUser", admin);
            // The default admin is listed first with permission 5, the highest level the
            // permission test uses.
            Assert.Equal(new[] { "admin 5", "bob 2" }, users.Select(u => u["username"].GetString() + " " + u["permission"].GetInt32()));
            // The password field comes back empty, which is why the joined string ends with a bar.
            Assert.Equal("N bob|U bob|bob@x|092|", string.Join("|", new[] { "name", "unit", "email", "phone", "password" }.Select(k => users[1][k].GetString())));
            Assert.Equal("admin 新增使用者: bob", Log(s, admin)[0]);
        }

        [Fact]
        public void UpdatedUserHasNewPermissionContactsAndPasswordOnlyWhenOneIsSent()
        {
            using TestServer s = Start();
            string admin = Login(s);
            AddUser(s, admin, "bob", 1);
            // Name and password are left out: the listing still shows the old name, and the old
            // password still logs in, now with permission 3.
            Ok(s, "UpdateWidgetOTUser", "token", admin, "username", "bob", "permission", 3, "unit", "U2", "email", "e2", "phone", "p2");
            Assert.Equal("admin 編輯使用者: bob", Log(s, admin)[0]);

            VarStruct bob = List(s, "GetWidgetOTAllUser", admin)[1];
            Assert.Equal("N bob|3|U2|e2|p2", string.Join("|", new[] { "name", "permission", "unit", "email", "phone" }.Select(k => bob[k].GetString())));
            Assert.Equal(3, Ok(s, "WidgetOTLogin", "username", "bob", "password", "pw")["permission"].GetInt32());

            // Sending a password replaces it, as the login with pw2 shows.
            Ok(s, "UpdateWidgetOTUser", "token", admin, "username", "bob", "password", "pw2", "permission", 4);
            Assert.Equal(4, Ok(s, "WidgetOTLogin", "username", "bob", "password", "pw2")["permission"].GetInt32());
        }

        [Fact]
        public void DeletedUserIsGoneAndCannotLogIn()
        {
            using TestServer s = Start();
            string admin = Login(s);
            AddUser(s, admin, "bob", 1);
            Ok(s, "DeleteWidgetOTUser", "token", admin, "username", "bob");

            Assert.Equal("admin 刪除使用者: bob", Log(s, admin)[0]);
            Assert.Equal(new[] { "admin" }, List(s, "GetWidgetOTAllUser", admin).Select(u => u["username"].GetString()));
            // A deleted user gets the same message as a wrong password.
            Assert.Equal("帳號或密碼錯誤", Error(s, "WidgetOTLogin", In("username", "bob", "password", "pw")));
        }

        [Fact]
        public void AddedContractIsListedWithItsFields()
        {
            using TestServer s = Start();
            string admin = Login(s);
            AddContract(s, admin, "租約一", 100);

            Assert.Equal("admin 新增契約: 租約一", Log(s, admin)[0]);
            // Ids start at 1 in a fresh database; the update and delete tests rely on this when
            // they address contracts 1 and 2.
            VarStruct c = Assert.Single(List(s, "GetWidgetOTAllContract", admin));
            Assert.Equal("1|租約一|City|Town|Sect|" + Day(-400) + "|" + Day(100) + "|POINT(1 2)",
                         string.Join("|", new[] { "id", "contract", "city", "town", "sect", "startDate", "endDate", "geo" }.Select(k => c[k].GetString())));
        }

        /// <summary>
        /// The three contracts end 10 days ago, in 200 days and in 10 days. The expected lists show
        /// that the current lists hold both unexpired contracts, history holds only the expired
        /// one, and the expiry alert holds only the one ending soonest, so its window ends
        /// somewhere between 10 and 200 days.
        /// </summary>
        [Theory]
        [InlineData("GetWidgetOTAllContract", "current,soon")]
        [InlineData("GetWidgetOTAllData", "current,soon")]
        [InlineData("GetWidgetOTAllHistoryData", "past")]
        [InlineData("GetWidgetOTAllExpireAlert", "soon")]
        public void ContractListsTellPastCurrentAndSoonEndingApart(string cmd, string expected)
        {
            using TestServer s = Start();
            string admin = Login(s);
            AddContract(s, admin, "past", -10);
            AddContract(s, admin, "current", 200);
            AddContract(s, admin, "soon", 10);

            // Rows come back in insertion order here, current before soon.
            Assert.Equal(expected, string.Join(",", List(s, cmd, admin).Select(c => c["contract"].GetString())));
        }

        [Fact]
        public void UpdatedContractHasItsNewFields()
        {
            using TestServer s = Start();
            string admin = Login(s);
            AddContract(s, admin, "C1", 100);
            AddContract(s, admin, "C2", 100);
            // Every contract field is replaced; id picks the row, and the log names the contract
            // by id rather than by its name.
            Ok(s, "UpdateWidgetOTContract", "token", admin, "id", 2, "contract", "C2b", "city", "City2", "town", "Town2", "sect", "Sect2",
               "startDate", Day(-1), "endDate", Day(50), "geo", "POINT(3 4)");

            Assert.Equal("admin 編輯契約: 流水號-2", Log(s, admin)[0]);
            VarStruct[] list = List(s, "GetWidgetOTAllContract", admin);
            Assert.Equal("C1", list[0]["contract"].GetString());
            Assert.Equal("2|C2b|City2|Town2|Sect2|" + Day(-1) + "|" + Day(50) + "|POINT(3 4)",
                         string.Join("|", new[] { "id", "contract", "city", "town", "sect", "startDate", "endDate", "geo" }.Select(k => list[1][k].GetString())));
        }

        [Fact]
        public void DeletedContractIsGone()
        {
            using TestServer s = Start();
            string admin = Login(s);
            AddContract(s, admin, "C1", 100);
            AddContract(s, admin, "C2", 100);
            Ok(s, "DeleteWidgetOTContract", "token", admin, "id", 1);

            Assert.Equal("admin 刪除契約: 流水號-1", Log(s, admin)[0]);
            Assert.Equal(new[] { "C2" }, List(s, "GetWidgetOTAllContract", admin).Select(c => c["contract"].GetString()));
        }

        [Fact]
        public void UpdatedParcelDataIsListedWithTheContract()
        {
            using TestServer s = Start();
            string admin = Login(s);
            AddContract(s, admin, "C1", 100);
            AddContract(s, admin, "C2", 100);
            // Parcel fields are stored per contract id; contract 1, never updated, lists area 0.
            Ok(s, "UpdateWidgetOTData", "token", admin, "id", 2, "landNo", "L-7", "area", 12.5, "taxNo", "T-8", "houseTaxNo", "H-9", "landUnitPrice", 3300.25);

            Assert.Equal("admin 編輯資料: 流水號-2", Log(s, admin)[0]);
            VarStruct[] data = List(s, "GetWidgetOTAllData", admin);
            Assert.Equal(0.0, data[0]["area"].GetDouble());
            Assert.Equal("2|C2|" + Day(-400) + "|" + Day(100) + "|L-7|T-8|H-9",
                         string.Join("|", new[] { "id", "contract", "startDate", "endDate", "landNo", "taxNo", "houseTaxNo" }.Select(k => data[1][k].GetString())));
            Assert.Equal(12.5, data[1]["area"].GetDouble());
            Assert.Equal(3300.25, data[1]["landUnitPrice"].GetDouble());
        }

        [Fact]
        public void ChangedPasswordIsTheOneThatLogsIn()
        {
            using TestServer s = Start();
            string admin = Login(s);
            Ok(s, "UpdateWidgetOTUserPassword", "token", admin, "oldPassword", "admin", "newPassword", "s3cret");

            Assert.Equal("admin 修改密碼", Log(s, admin)[0]);
            // Logging in again while the first token is still live hands back the same token,
            // unlike a login after logout.
            Assert.Equal(admin, Login(s, "admin", "s3cret"));
            Assert.Equal("帳號或密碼錯誤", Error(s, "WidgetOTLogin", In("username", "admin", "password", "admin")));
        }

        [Fact]
        public void EveryCommandButLoginWantsAToken()
        {
            using TestServer s = Start();
            // Takes every supported command whose name contains WidgetOT, leaving out login; the
            // count fixes the command set at 15.
            string[] commands = s.Server.GetSupportCmds().Where(c => c.Contains("WidgetOT") && c != "WidgetOTLogin").ToArray();
            Assert.Equal(15, commands.Length);
            foreach (string cmd in commands)
                Assert.Equal("token empty!", Error(s, cmd, In()));
        }

        [Fact]
        public void TokenBelowTheCommandsPermissionIsRefusedAndAtItIsLetThrough()
        {
            using TestServer s = Start();
            string admin = Login(s);
            // tokens[p] belongs to a user with permission p, for p from 0 to 4, and tokens[5] to
            // admin, so tokens[permission - 1] is one level below what a command needs and
            // tokens[permission] is exactly at it.
            string[] tokens = new string[6];
            for (int p = 0; p < 5; p++)
            {
                AddUser(s, admin, "p" + p, p);
                tokens[p] = Login(s, "p" + p, "pw");
            }
            tokens[5] = admin;

            // Logout is the one token-taking command not in this table, which leaves 14 of the 15.
            var needs = new (string Cmd, int Permission)[] {
                ("AddWidgetOTUser", 5), ("UpdateWidgetOTUser", 5), ("DeleteWidgetOTUser", 5), ("GetWidgetOTAllUser", 5),
                ("AddWidgetOTContract", 1), ("UpdateWidgetOTContract", 1), ("DeleteWidgetOTContract", 1), ("GetWidgetOTAllContract", 1),
                ("UpdateWidgetOTData", 3), ("GetWidgetOTAllData", 3), ("GetWidgetOTAllHistoryData", 1),
                ("UpdateWidgetOTUserPassword", 1), ("GetWidgetOTAllOperationLog", 4), ("GetWidgetOTAllExpireAlert", 3) };
            foreach (var (cmd, permission) in needs)
            {
                Assert.True(Denied == Error(s, cmd, In("token", tokens[permission - 1])), cmd + " below " + permission);
                VarStruct answer = Call(s, cmd, In("token", tokens[permission]));
                // At the required level a command may still fail for lack of fields; the only
                // requirement is that the permission refusal is absent.
                Assert.True(answer["errMessage"].GetString() != Denied, cmd + " at " + permission);
            }
            Assert.Equal(Denied, Error(s, "GetWidgetOTAllContract", In("token", "no-such-token")));
        }

        [Fact]
        public void EachRequiredFieldEmptyIsNamedAndNothingIsDone()
        {
            using TestServer s = Start();
            string admin = Login(s);
            // Each entry lists a command's required fields as name/value pairs that together would
            // pass its checks.
            var commands = new (string Cmd, object[] Required)[] {
                ("WidgetOTLogin", new object[] { "username", "admin", "password", "admin" }),
                ("AddWidgetOTUser", new object[] { "name", "N", "username", "carol", "password", "pw", "permission", 1 }),
                ("UpdateWidgetOTUser", new object[] { "username", "admin", "permission", 1 }),
                ("DeleteWidgetOTUser", new object[] { "username", "admin" }),
                ("AddWidgetOTContract", new object[] { "contract", "C", "city", "c", "town", "t", "sect", "s", "startDate", Day(0), "endDate", Day(9) }),
                ("UpdateWidgetOTContract", new object[] { "id", 1 }),
                ("DeleteWidgetOTContract", new object[] { "id", 1 }),
                ("UpdateWidgetOTData", new object[] { "id", 1 }),
                ("UpdateWidgetOTUserPassword", new object[] { "oldPassword", "admin", "newPassword", "x" }) };
            foreach (var (cmd, required) in commands)
                for (int i = 0; i < required.Length; i += 2)
                {
                    // Leaves out pair i/2, since j / 2 groups each name with its value: for i = 2
                    // in the login entry it drops the password name and value and keeps username.
                    object[] rest = required.Where((_, j) => j / 2 != i / 2).ToArray();
                    // The token is always sent, so the error names the left-out field rather than
                    // the token.
                    Assert.Equal(required[i] + " empty!", Error(s, cmd, In(new object[] { "token", admin }.Concat(rest).ToArray())));
                }
            // Only the first login is logged and only admin exists, so none of the refused calls
            // acted, including the login, update and delete calls aimed at admin.
            Assert.Equal(new[] { "admin 系統登入" }, Log(s, admin));
            Assert.Equal(new[] { "admin 5" }, List(s, "GetWidgetOTAllUser", admin).Select(u => u["username"].GetString() + " " + u["permission"].GetInt32()));
        }

        [Fact]
        public void WrongPasswordIsRefusedAtLoginAndAtPasswordChange()
        {
            using TestServer s = Start();
            Assert.Equal("帳號或密碼錯誤", Error(s, "WidgetOTLogin", In("username", "admin", "password", "wrong")));
            string admin = Login(s);
            // A wrong old password is refused, and the next login with the unchanged password
            // returns the same token.
            Assert.Equal("舊密碼錯誤", Error(s, "UpdateWidgetOTUserPassword", In("token", admin, "oldPassword", "wrong", "newPassword", "x")));
            Assert.Equal(admin, Login(s));
            // The failed login and the refused password change leave no log entry; the two entries
            // are the two successful logins.
            Assert.Equal(new[] { "admin 系統登入", "admin 系統登入" }, Log(s, admin));
        }

        [Fact]
        public void UsernameThatExistsIsRefused()
        {
            using TestServer s = Start();
            string admin = Login(s);
            // The existing username is refused with its own message, and no second admin appears.
            Assert.Equal("帳號已存在", Error(s, "AddWidgetOTUser", In("token", admin, "name", "Other", "username", "admin", "password", "pw", "permission", 1)));
            Assert.Equal(new[] { "admin" }, List(s, "GetWidgetOTAllUser", admin).Select(u => u["username"].GetString()));
        }
    }
}
