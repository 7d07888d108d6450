/*
 * Integration tests that run the launcher's HTTP code against a local server. The server serves
 * JSON files from the test output's data folder and records the forms posted to it. One
 * StubFixture is shared by every test in StubServerTests; it starts the server on a free loopback
 * port and makes it the process-wide default web proxy. The tests then call launcher code with its
 * normal URLs and read replies or the recorded reports. Request turns the launcher's
 * callback-based HTTP call into a blocking one, and WaitReport polls for reports that arrive
 * asynchronously.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json;
using Xunit;

namespace MuLauncher.Tests
{
    // starts the stand-in server on a free port of this machine and sends the launcher's http calls to it
    public class StubFixture : IDisposable
    {
        /// <summary>
        /// Replies come from files under the data folder copied next to the test assembly.
        /// </summary>
        public readonly StubServer.Server Server = new StubServer.Server(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data"));

        public StubFixture()
        {
            // Port 0 asks the system for any free port. The port is read back, then the listener
            // is stopped so the server can bind to it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Server.Start(port);
            // Because requests go through the proxy, the host names in the launcher's URLs never
            // have to resolve; the full URL reaches the local server.
            WebRequest.DefaultWebProxy = new WebProxy("127.0.0.1", port);
        }

        public void Dispose()
        {
            Server.Stop();
        }
    }

    public class StubServerTests : IClassFixture<StubFixture>
    {
        private readonly StubFixture stub;
        private readonly ServerController server = ServerController.Instance;
        private readonly SDKController sdk = SDKController.Instance;

        public StubServerTests(StubFixture stub)
        {
            this.stub = stub;
        }

        /// <summary>
        /// Polls up to 100 times at 100 ms intervals, about ten seconds, for a report posted to the
        /// given path whose form passes the filter. Returns null when none arrives, which callers
        /// assert against.
        /// </summary>
        private NameValueCollection WaitReport(string path, Func<NameValueCollection, bool> match)
        {
            for (int i = 0; i < 100; i++)
            {
                // The lock is held while reading because reports are added from server threads.
                lock (stub.Server.Reports)
                {
                    var report = stub.Server.Reports.FirstOrDefault(item => item.Key == path && match(item.Value));
                    // FirstOrDefault on these key-value pairs yields a default pair with a null
                    // Value when nothing matches.
                    if (report.Value != null) return report.Value;
                }
                Thread.Sleep(100);
            }
            return null;
        }

        /// <summary>
        /// Blocks until the launcher's async GET calls back, failing the test after ten seconds.
        /// Returns the status code, with the reply text and any WebException passed out.
        /// </summary>
        private int Request(string url, out string reply, out WebException error)
        {
            int status = -1;
            string text = null;
            WebException webError = null;
            using (ManualResetEvent done = new ManualResetEvent(false))
            {
                Command.HttpAsyncRequest(url, "GET", (obj, respStr, statusCode, webEx) =>
                {
                    text = respStr;
                    status = statusCode;
                    webError = webEx;
                    done.Set();
                });
                // The callback writes the captured locals before Set, so they can be read once
                // WaitOne returns.
                Assert.True(done.WaitOne(10000));
            }
            reply = text;
            error = webError;
            return status;
        }

        [Fact]
        public void FirstInstallGetsThePlaceAccount()
        {
            server.place_id = "8001";
            // For place 8001 the server supplies the account and password checked next.
            Assert.True(sdk.GetPlaceAccount());
            Assert.Equal("place_8001", sdk._account);
            Assert.Equal("abc12345", sdk._password);
            server.place_id = "9999";
            // Place id 9999 is expected to get no account.
            Assert.False(sdk.GetPlaceAccount());
        }

        [Fact]
        public void ReportsReachTheStatisticsServices()
        {
            server.place_id = "8001";
            sdk.SDKReportData("2");
            NameValueCollection device = WaitReport("/api/tj.php", form => form["do"] == "device_data");
            Assert.NotNull(device);
            Assert.Equal("YOUR_GAME_ID", device["game"]);
            Assert.Equal("8001", device["referer"]);
            // A null device id is expected to be sent as an empty field.
            Assert.Equal(Utils.GetUUID() ?? "", device["device_imei"]);

            sdk.ReportData((int)SDKReportType.clickNormalInstall);
            Assert.NotNull(WaitReport("/kingapi", form => form["type"] == ((int)SDKReportType.clickNormalInstall).ToString()));
        }

        [Fact]
        public void StartUpLoadsGameListImagesAndNotices()
        {
            string reply;
            WebException error;
            Assert.Equal(200, Request(server.GetModelURL(), out reply, out error));
            // The model list reply must be decoded before it can be parsed as JSON.
            server._modelList = JsonConvert.DeserializeObject<ModelList>(Utils.decodeServerInfo(reply));
            server._modResVer = server._modelList.resVer;
            // The first game in the list is used for every lookup below.
            string game = server._modelList.modData[0].id;

            Assert.Equal("1.0.1", server.GetGameVersion(game));
            Assert.Equal("http://www.launcher-host.example/game/client.zip", server.GetGameUrl(game));
            Assert.Equal("http://www.launcher-host.example/game/update.zip", server.GetUpdateUrl(game));
            Assert.Equal(2, Command.RequestImage(server.GetImageURL(game)).items.Count);
            Assert.Equal("开服公告", Command.RequestNotice(server.GetNoticeURL(game)).items[0].title);
        }

        [Fact]
        public void MissingPathGivesTheCallbackAnError()
        {
            string reply;
            WebException error;
            Assert.Equal(404, Request("http://www.launcher-host.example/game/none.json", out reply, out error));
            // On a 404 the callback gets both the status code and a WebException.
            Assert.NotNull(error);
        }

        [Fact]
        public void AfterLoginReadsRoleInfoAndNewModelList()
        {
            server._modelList = JsonConvert.DeserializeObject<ModelList>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", "modlist.json")));
            // An older version than the one the server will report, so the update below can be
            // seen.
            server._modResVer = "0.9";
            server._selectGame = "1001";
            // No server is selected before the first role query.
            server._selectServerId = "";

            sdk._uid = "nobody";
            string url = server.GetRoleInfoUrl();
            Command.RequestRoleInfo(url);
            // For user "nobody" no server is selected, but the caller's IP and whitelist flag are
            // still set.
            Assert.Equal("", server._selectServerId);
            Assert.Equal("127.0.0.1", server._selfIp);
            Assert.True(server._isWhiteIp);

            sdk._uid = "place_8001";
            Command.RequestRoleInfo(url);
            // For place_8001 the role info selects server "2".
            Assert.Equal("2", server._selectServerId);

            Command.checkMultiGameModData();
            // Refreshing the model list moves the version from 0.9 to the server's 1.0.1.
            Assert.Equal("1.0.1", server._modResVer);
        }
    }
}
