/*
 * Integration tests drive the client library's API, folders and pages against two local servers.
 * One is a separate server process shared by every test in the "server" collection. The other is
 * an in-process HTTP listener whose answers each test scripts. ServerFixture finds a free loopback
 * port, launches the server process with a three-second token lifetime and writes a config that
 * points both URLs at it. ScriptedServer swaps the configured REST URL only while Use runs,
 * records every non-token call and answers with a status the test chooses. Tests wait on callbacks
 * and events with ten-second timeouts so that a hang fails the test instead of blocking it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using ixverio;
using Newtonsoft.Json.Linq;
using Xunit;

namespace tests
{
    /// <summary>Starts the REST server stand-in on a free local port and points sollaDor.config at it (PushPullNewPage as the shipped file sets it).</summary>
    public class ServerFixture : IDisposable
    {
        /// <summary>
        /// Token lifetime in seconds, passed to the server process; ExpiredTokenIsRenewedUnnoticed
        /// sleeps one second past it so the first access token has surely expired.
        /// </summary>
        public const int TokenLifetime = 3;
        readonly int _port;
        Process _server;

        public ServerFixture()
        {
            // Binding port 0 lets the operating system choose a free port; the probe is stopped at
            // once so the server process can bind that port itself.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Start();
            // Both the REST and preview URLs point at the same process, and the config is stored
            // only after the process has signalled that it is up.
            sollaDorConfig.Store(new sollaDorConfig { RestUrl = "http://127.0.0.1:" + _port + "/", PreviewUrl = "http://127.0.0.1:" + _port + "/", PushPullNewPage = true });
        }

        void Start()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ServerStandIn.exe");
            string args = "--port " + _port + " --token-lifetime " + TokenLifetime;
            // Under Mono the executable is run through the mono host, with its quoted path as the
            // first argument; elsewhere it is launched directly with the arguments.
            bool mono = Type.GetType("Mono.Runtime") != null;
            _server = new Process { StartInfo = new ProcessStartInfo(mono ? "mono" : exe, mono ? "\"" + exe + "\" " + args : args) { UseShellExecute = false, RedirectStandardOutput = true } };
            var listening = new ManualResetEventSlim();
            // Any line of standard output counts as the ready signal, which works only because
            // output is redirected and BeginOutputReadLine starts the asynchronous reads.
            _server.OutputDataReceived += (s, e) => listening.Set();
            _server.Start();
            _server.BeginOutputReadLine();
            // A failed start fails the fixture constructor, and with it every test in the
            // collection.
            Assert.True(listening.Wait(20000), "server stand-in did not start");
        }

        /// <summary>Stops the stand-in and starts it again on the same port.</summary>
        public void Restart()
        {
            // Kill followed by WaitForExit frees the port before Start binds it again, so the
            // stored config URLs stay valid across a restart.
            _server.Kill();
            _server.WaitForExit();
            Start();
        }

        /// <summary>
        /// Kills the server process when the collection's tests are done.
        /// </summary>
        public void Dispose() => _server.Kill();
    }

    /// <summary>A second local server: it renews tokens and answers every other call with Answer's status; the library talks to it while Use runs.</summary>
    public class ScriptedServer
    {
        /// <summary>
        /// Listens on its own free loopback port, separate from the fixture's server.
        /// </summary>
        readonly HttpListener _listener = new HttpListener();
        readonly string _url;
        /// <summary>
        /// Each entry has the form "METHOD path body". Token requests are left out, so counts
        /// reflect API calls only. The listener thread appends to this list, so readers lock it.
        /// </summary>
        public readonly List<string> Calls = new List<string>();
        /// <summary>
        /// The default refuses every non-token call with 401; tests replace it to script other
        /// replies.
        /// </summary>
        public Func<string, int> Answer = call => 401;

        public ScriptedServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _url = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _listener.Prefixes.Add(_url);
            _listener.Start();
            // A single background thread serves one request at a time, so an Answer that blocks
            // also delays every later request; being a background thread, it does not keep the
            // test process alive.
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    var context = _listener.GetContext();
                    string call = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath + " " + new StreamReader(context.Request.InputStream).ReadToEnd();
                    // A request is treated as token renewal when its combined method, path and
                    // body text contains "oauth2/token".
                    bool token = call.Contains("oauth2/token");
                    if (!token) lock (Calls) Calls.Add(call);
                    // Token requests always succeed and carry a new GUID access token, so each
                    // renewal yields a token different from the last.
                    context.Response.StatusCode = token ? 200 : Answer(call);
                    // Every reply carries a throttle wait of zero seconds, so a client that
                    // honours this header retries a 429 at once.
                    context.Response.Headers["X-Throttle-Wait-Seconds"] = "0";
                    var body = System.Text.Encoding.UTF8.GetBytes(token ? "{\"access_token\":\"" + Guid.NewGuid() + "\",\"refresh_token\":\"r\"}" : "{}");
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Counts recorded calls containing the given text. For example, "api/push/" does not match
        /// "POST /api/delta_push/ ..." because "delta_" separates "api/" from "push/".
        /// </summary>
        public int Count(string path) { lock (Calls) return Calls.Count(c => c.Contains(path)); }

        /// <summary>
        /// Changes RestUrl on the current config object in place, and the finally block restores it
        /// even when an assertion inside calls throws, so later tests reach the shared server
        /// again.
        /// </summary>
        public void Use(Action calls)
        {
            string restUrl = sollaDorConfig.Current.RestUrl;
            sollaDorConfig.Current.RestUrl = _url;
            try { calls(); }
            finally { sollaDorConfig.Current.RestUrl = restUrl; }
        }
    }

    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture> { }

    [Collection("server")]
    public class ServerJobTests
    {
        readonly ServerFixture _server;

        public ServerJobTests(ServerFixture server) => _server = server;

        /// <summary>
        /// Each call gives a fresh client with the same client id, secret and version, holding no
        /// login state.
        /// </summary>
        static API New() => new API("tests", "tests-secret", "1.0.0");

        static API Login(string user, bool remember = false)
        {
            var api = New();
            api.Login(user + "@example.com", user + "-pass", remember);
            return api;
        }

        /// <summary>
        /// Hands the push method a callback that completes a task. TrySetResult ignores any second
        /// callback, and the test waits up to ten seconds for the first status.
        /// </summary>
        static iPPStatus Wait(Action<Action<iPPStatus, Page>> push)
        {
            var done = new TaskCompletionSource<iPPStatus>();
            push((status, page) => done.TrySetResult(status));
            Assert.True(done.Task.Wait(10000));
            return done.Task.Result;
        }

        static Content Row(params string[] values)
        {
            // Builds a one-row content with one cell per value; Row("p1", "p2") gives a 1×2 grid.
            var content = new Content(1, values.Length);
            for (int col = 0; col < values.Length; col++)
                content[0, col] = new Cell { Value = values[col] };
            return content;
        }

        [Fact]
        public void PasswordLoginListsFoldersPagesAndUser()
        {
            var api = Login("ada");
            Assert.True(api.LoggedIn);
            Assert.Equal("ada", api.LoggedInUser.ScreenName);
            Assert.Equal(new[] { "Desk", "Markets" }, api.Folders.Select(f => f.Name));
            // A superset check is used because other tests add pages to Markets on the shared
            // server.
            Assert.Superset(new[] { "Rates", "Stocks" }.ToHashSet(), api.GetFolderByName("markets").Pages.Select(p => p.Name).ToHashSet());

            var wrong = New();
            Assert.Equal("Invalid email or password.", Assert.Throws<Exception>(() => wrong.Login("ada@example.com", "nope", false)).Message);
            Assert.False(wrong.LoggedIn);
        }

        [Fact]
        public void TokenLoginUsesGivenTokensAndRejectsBadOnes()
        {
            // Tokens from one session are handed to a second client, which must reach the same
            // user with them.
            var first = Login("bob");
            var api = New();
            api.TokenLogin(first.AccessToken, first.RefreshToken, false);
            Assert.Equal("bob@example.com", api.LoggedInUser.email);

            var bad = New();
            Assert.Throws<Exception>(() => bad.TokenLogin("bad", "bad", false));
            Assert.False(bad.LoggedIn);
        }

        [Fact]
        public void SavedLoginWorksAfterRememberMeUntilLogout()
        {
            // Remembering the login saves it. The restart shows that SavedLogin still succeeds
            // against a freshly started server process, and after Logout a new client's SavedLogin
            // no longer logs in.
            Login("ada", remember: true);
            _server.Restart();
            var api = New();
            api.SavedLogin();
            Assert.True(api.LoggedIn);
            Assert.Equal("ada", api.LoggedInUser.ScreenName);

            bool loggedOut = false;
            api.OnLogout += (s, e) => loggedOut = true;
            api.Logout();
            Assert.True(loggedOut);
            Assert.False(api.LoggedIn);
            Assert.Null(api.LoggedInUser);
            var after = New();
            after.SavedLogin();
            Assert.False(after.LoggedIn);
        }

        [Fact]
        public void PullStaticFillsContentWithFullStyles()
        {
            var page = Login("bob").GetPageByName("Markets", "Rates");
            Assert.True(page.PullStatic().OK);
            Assert.Equal(3, page.Content.Rows);
            Assert.Equal("5.12%", page.Content[1, 1].FormattedValue);
            Assert.Equal("bold", page.Content[0, 1].Styles["font-weight"]);
            Assert.Equal("normal", page.Content[2, 1].Styles["font-weight"]);
            object who;
            page.GetMetaData("whocreated", out who);
            Assert.Equal("ada", who);
        }

        [Fact]
        public void PullStartReceivesAChangePushedByAnotherClient()
        {
            var ada = Login("ada");
            var page = ada.GetPageByName("Markets", "Stocks");
            string stamp = Guid.NewGuid().ToString();
            var seen = new ManualResetEventSlim();
            // The GUID stamp is unique to this run, so earlier content or other updates cannot set
            // the event by accident.
            page.Updates += (s, e) => { if (page.Content.Rows > 0 && page.Content[0, 0].Value == stamp) seen.Set(); };
            page.PullStart();
            try
            {
                Assert.True(Login("bob").GetPageByName("Markets", "Stocks").PushStatic(Row(stamp)).OK);
                Assert.True(seen.Wait(10000));
            }
            finally
            {
                // Logout runs in finally, so it happens even when an assertion fails.
                ada.Logout();
            }
        }

        [Fact]
        public void PushSendsFullContent()
        {
            var page = Login("ada").GetPageByName("Markets", "Stocks");
            Assert.True(Wait(done => page.Push(Row("p1", "p2", "p3"), done)).OK);
            Assert.True(page.PullStatic().OK);
            Assert.True(page.Content.SequenceNumber > 1);
            Assert.Equal(new[] { "p1", "p2", "p3" }, Enumerable.Range(0, 3).Select(c => page.Content[0, c].Value));
        }

        [Fact]
        public void PushDeltaChangesCellsAndReturnsTheWholePage()
        {
            var page = Login("ada").GetPageByName("Markets", "Stocks");
            // The full push leaves a single row. The delta at row 2 grows the page to three rows,
            // and row 0 keeping "d1" shows the reply carried the whole page.
            Assert.True(page.PushStatic(Row("d1", "d2")).OK);
            var deltas = new DeltaContent();
            deltas.AddOrUpdate(new CellRef { Row = 2, Col = 1, Cell = new Cell { Value = "d3" } });
            Assert.True(Wait(done => page.PushDelta(deltas, done)).OK);
            Assert.Equal(3, page.Content.Rows);
            Assert.Equal("d1", page.Content[0, 0].Value);
            Assert.Equal("d3", page.Content[2, 1].Value);
        }

        [Fact]
        public void ARenewedTokenRefusedAgainIsReportedAfterOneRetry()
        {
            // Under the scripted server every API call gets 401 while token renewal succeeds. Each
            // of the four calls renews once, retries once and is refused again, so each path is
            // counted twice, and only one Updates event is raised in all.
            var api = Login("ada");
            var page = api.GetPageByName("Markets", "Stocks");
            int updates = 0;
            page.Updates += (s, e) => updates++;
            var server = new ScriptedServer();
            server.Use(() =>
            {
                // Each call runs on a task with a ten-second wait, so a retry loop that never ends
                // fails the test instead of hanging it.
                var refresh = Task.Run(() => api.RefreshServerInfo());
                Assert.True(refresh.Wait(10000));
                Assert.Equal(ixverio.Properties.Resources.IDS_ERROR_AUTHORIZATION_FAIL, refresh.Result.ToString());
                Assert.True(Task.Run(() => page.PullStatic()).Wait(10000));
                Assert.True(Task.Run(() => page.PushStatic(Row("x"))).Wait(10000));
                var deltas = new DeltaContent();
                deltas.AddOrUpdate(new CellRef { Row = 0, Col = 0, Cell = new Cell { Value = "y" } });
                Assert.Equal(HttpStatusCode.Unauthorized, Wait(done => page.PushDelta(deltas, done)).Code);
            });
            Assert.Equal(new[] { 2, 2, 2, 2 }, new[] { "api/user/", "api/pull/", "api/push/", "api/delta_push/" }.Select(server.Count));
            Assert.Equal(1, updates);
        }

        [Fact]
        public void AThrottledPushIsSentAgainWithTheDeltasQueuedMeanwhile()
        {
            var page = Login("ada").GetPageByName("Markets", "Stocks");
            var server = new ScriptedServer();
            var first = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            server.Answer = call =>
            {
                // Calls is appended before Answer runs, so the first push sees a count of 1,
                // blocks until released and gets 429; the next push sees 2 and gets 200.
                if (server.Count("api/push/") > 1) return 200;
                first.Set();
                release.Wait(10000);
                return 429;
            };
            server.Use(() =>
            {
                var done = new TaskCompletionSource<iPPStatus>();
                page.Push(Row("p1", "p2", "p3"), (status, p) => done.TrySetResult(status));
                // The delta is queued only after the server holds the first push, so it arrives
                // while that push is still in flight.
                Assert.True(first.Wait(10000));
                var deltas = new DeltaContent();
                deltas.AddOrUpdate(new CellRef { Row = 2, Col = 0, Cell = new Cell { Value = "d9" } });
                page.PushDelta(deltas, (status, p) => done.TrySetResult(status));
                release.Set();
                // The first callback to fire completes the task, and it must report success.
                Assert.True(done.Task.Wait(10000));
                Assert.True(done.Task.Result.OK);
            });
            // Splitting into at most three parts keeps a JSON body that contains spaces in one
            // piece; "content" is the grid of cells in the last push.
            var sent = JObject.Parse(server.Calls.Last().Split(new[] { ' ' }, 3)[2])["content"];
            Assert.Equal(new[] { "p1", "p2", "p3", "d9" }, new[] { sent[0][0], sent[0][1], sent[0][2], sent[2][0] }.Select(c => (string)c["value"]));
        }

        [Fact]
        public void CreatePageAddsItOrReportsTheServersRefusal()
        {
            var api = Login("ada");
            var markets = api.GetFolderByName("Markets");
            // A GUID in the name keeps it unique, since pages persist on the shared server across
            // tests.
            string name = "Page " + Guid.NewGuid().ToString("N");
            var page = markets.CreatePage(name);
            Assert.Same(page, markets.GetPage(name));
            Assert.True(page.PullStatic().OK);

            // The upper-cased name is refused as a duplicate, so the server compares page names
            // without regard to case.
            Assert.Equal("A page with this name already exists in this folder.", Assert.Throws<Exception>(() => markets.CreatePage(name.ToUpper())).Message);
            // Ada can log into Desk but is not its admin, so creating a page there is refused with
            // the library's own resource message.
            Assert.Equal(ixverio.Properties.Resources.IDS_ERROR_NOT_FOLDER_ADMIN, Assert.Throws<Exception>(() => api.GetFolderByName("Desk").CreatePage("Other")).Message);
        }

        [Fact]
        public void ExpiredTokenIsRenewedUnnoticed()
        {
            var api = Login("bob");
            string token = api.AccessToken;
            Thread.Sleep((ServerFixture.TokenLifetime + 1) * 1000);
            Assert.True(api.GetPageByName("Markets", "Rates").PullStatic().OK);
            // A changed access token shows the pull renewed the expired token while still
            // reporting success.
            Assert.NotEqual(token, api.AccessToken);
            Assert.True(api.LoggedIn);
        }

        [Fact]
        public void CheckForMessagesFillsMessagesAndHiddenOnesStayAway()
        {
            // Login checks for messages itself; one request at a time, or a late reply brings back the hidden one.
            var api = New();
            // An AutoResetEvent resets after each WaitOne, so the second wait needs a new arrival
            // and cannot reuse the one from login.
            var arrived = new AutoResetEvent(false);
            api.OnNewMessages += (s, e) => arrived.Set();
            api.Login("bob@example.com", "bob-pass", false);
            Assert.True(arrived.WaitOne(10000));
            Assert.Contains(api.Messages, m => m.Id == 1 && m.Title == "Welcome");

            string config = Path.Combine(sollaDorConfig.RWFolderPath, "sollaDor.config");
            File.Move(config, config + ".moved");
            Directory.CreateDirectory(config); // the settings cannot be saved, and stay in use
            try
            {
                api.HideMessage(api.Messages.First(m => m.Id == 1));
            }
            finally
            {
                // The original file is restored in finally, so later tests find a readable config.
                Directory.Delete(config);
                File.Move(config + ".moved", config);
            }
            Assert.DoesNotContain(api.Messages, m => m.Id == 1);
            api.CheckForMessages();
            Assert.True(arrived.WaitOne(10000));
            // Hiding still takes effect when the settings cannot be saved, so only message 2 comes
            // back from the new check.
            Assert.Equal(new[] { 2 }, api.Messages.Select(m => m.Id));
        }

        [Fact]
        public void EncryptedPageIsPushedAndPulledWithTheFolderKey()
        {
            var api = Login("ada");
            // The key is added to the folder's key set before the pull, so the Secret page's
            // content can be decrypted with it.
            api.GetFolderByName("Desk").Keys.Update("desk-key", new EncryptionKey("desk-key", "open sesame"));
            var page = api.GetPageByName("Desk", "Secret");
            Assert.True(page.PullStatic().OK);
            Assert.Equal("Limit", page.Content[0, 0].Value);

            // A push followed by a pull round-trips new encrypted content through the same folder
            // key.
            Assert.True(page.PushStatic(Row("top", "secret")).OK);
            Assert.True(page.PullStatic().OK);
            Assert.Equal("secret", page.Content[0, 1].Value);
        }

        [Fact]
        public void AnUnreadableKeysFileIsKeptAsideAndAFailedSaveIsReported()
        {
            // The keys file for the Markets folder is read from the application's base directory,
            // and here it is filled with text that cannot be parsed.
            string keys = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Markets.keys");
            File.WriteAllText(keys, "not a keys file");
            try
            {
                var markets = Login("ada").GetFolderByName("Markets");
                // The unreadable file leaves the key set empty and is kept under a ".unreadable"
                // name with its text unchanged.
                Assert.Empty(markets.Keys);
                Assert.Equal("not a keys file", File.ReadAllText(keys + ".unreadable"));
                File.Delete(keys);
                // A directory at the keys path makes the save fail, and Add reports that by
                // throwing.
                Directory.CreateDirectory(keys);
                Assert.ThrowsAny<Exception>(() => markets.Keys.Add(new EncryptionKey("k", "p")));
            }
            finally
            {
                // The directory is removed first so File.Delete can then clear a file at the same
                // path; File.Delete does nothing when the file is missing.
                if (Directory.Exists(keys)) Directory.Delete(keys);
                File.Delete(keys);
                File.Delete(keys + ".unreadable");
            }
        }
    }
}
