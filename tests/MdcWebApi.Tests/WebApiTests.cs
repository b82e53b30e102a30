/*
 * Integration tests that drive the web service over HTTP through one shared ServerFixture, with
 * expected values matching the rows in the fixture's database. The Collection attribute makes the
 * three classes share that fixture and keeps them from running in parallel. xUnit builds a new
 * class instance for each test, so each constructor starts the server in the mode its tests need
 * before every test: NONE for WebApiTests and PREDATOR for PredatorModeTests. DatabaseVersionTests
 * starts nothing; its test stops the server and starts one itself.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using MdcWebApi.Authorization;
using MdcWebApi.Data;
using MdcWebApi.Models;
using Microsoft.Owin.Security;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MdcWebApi.Tests
{
    [Collection("Server")]
    public class WebApiTests
    {
        private readonly ServerFixture _server;

        public WebApiTests(ServerFixture server)
        {
            _server = server;
            _server.Start(PredatorAuthenticationMode.NONE);
        }

        /// <summary>
        /// Adds a bearer header only when a token is given, then blocks on the async send so the
        /// tests stay synchronous.
        /// </summary>
        private HttpResponseMessage Send(HttpMethod method, string path, string token = null, HttpContent content = null)
        {
            HttpRequestMessage request = new HttpRequestMessage(method, path) { Content = content };
            if (token != null) request.Headers.Add("Authorization", "Bearer " + token);
            return _server.Client.SendAsync(request).Result;
        }

        private JToken Get(string path)
        {
            HttpResponseMessage response = Send(HttpMethod.Get, path);
            // The status is checked before parsing, so a failed route reports its status code
            // rather than a JSON parse error.
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }

        private static string[] Values(JToken items, string name)
        {
            // Keeps the order of the response array, so the assertions that use it also check
            // ordering.
            return items.Select(item => (string)item[name]).ToArray();
        }

        [Fact]
        public void Users()
        {
            Assert.Equal(new[] { "alice", "bob" }, Values(Get("api/users"), "name"));
        }

        [Fact]
        public void MachinesOfAllDevicesOrOne()
        {
            Assert.Equal(new[] { "M01", "M02" }, Values(Get("api/machines"), "number"));
            Assert.Equal(new[] { "Mill" }, Values(Get("api/machines?device=PC-2"), "name"));
        }

        [Fact]
        public void MachineStatuses()
        {
            Assert.Equal(new[] { "Down", "Cycling" }, Values(Get("api/machines/status"), "status"));

            JToken status = Get("api/machines/1/status");
            // A range instead of an exact value, so seconds that pass while the suite runs do not
            // fail the check.
            Assert.InRange((int)status["statusSeconds"], 3590, 3700);
            Assert.Equal("D1", (string)status["machineDowntimeNumber"]);
            Assert.Equal("Break", (string)status["userDowntimeName"]);
            // Joins six fields with spaces so a single assertion compares them all;
            // JValue.ToString gives string values without quotes.
            Assert.Equal("alice J1 P1 OP10 5 1", string.Join(" ", status["userName"], status["jobNumber"], status["partNumber"],
                status["operationNumber"], status["goodParts"], status["scrappedParts"]));

            // An id that matches no machine must answer 404, not an empty body.
            Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "api/machines/99/status").StatusCode);
        }

        [Fact]
        public void JobsOperationsParts()
        {
            Assert.Equal(new[] { "Brackets" }, Values(Get("api/jobs"), "name"));
            Assert.Equal(new[] { "OP10" }, Values(Get("api/operations"), "number"));
            Assert.Equal(new[] { "Steel" }, Values(Get("api/parts"), "type"));
        }

        [Fact]
        public void DowntimeCodesOfATypeWithBothTypes()
        {
            // D3 appears under both type filters, so a code can match either type.
            Assert.Equal(new[] { "D1", "D3" }, Values(Get("api/downtimecodes/" + DowntimeCode.CODE_TYPE_MACHINE), "number"));
            Assert.Equal(new[] { "D2", "D3" }, Values(Get("api/downtimecodes/" + DowntimeCode.CODE_TYPE_USER), "number"));
        }

        [Fact]
        public void ScrapCodesAndCustomCommands()
        {
            Assert.Equal(new[] { "Dent" }, Values(Get("api/scrapcodes"), "name"));
            Assert.Equal(new[] { "C1", "C3" }, Values(Get("api/customcommands"), "number"));
        }

        [Fact]
        public void ProductivityHours()
        {
            // Single fails unless the range yields exactly one row.
            JToken all = Get("api/stats/productivity?start=2026-12-01&end=2026-12-03").Single();
            // Compares the six hour totals in the order of the name array; the names and the
            // expected values must stay aligned.
            Assert.Equal(new[] { 3d, 0.5, 3, 0.25, 0, 3.5 }, new[] { "setupTime", "teardownTime", "cycleTime", "idleTime", "plannedDownTime", "unplannedDownTime" }.Select(name => (double)all[name]));
            Assert.Equal(1d, (double)Get("api/stats/productivity?start=2026-12-01&end=2026-12-03&excludeShiftless=true").Single()["setupTime"]);
            Assert.Equal(2d, (double)Get("api/stats/productivity?start=2026-12-01&end=2026-12-03&machineId=2").Single()["setupTime"]);
            // A range holding no data answers an empty array, not an error.
            Assert.Empty(Get("api/stats/productivity?start=2026-12-03&end=2026-12-04"));
        }

        [Fact]
        public void MachineDowntimeHoursAndCost()
        {
            JToken code = Get("api/stats/machinedowntime?start=2026-12-01&end=2026-12-03").Single();
            Assert.Equal("D1 3.5 210", string.Join(" ", code["downTimeCodeNumber"], code["downTime"], code["downTimeCost"]));
            // Each filter must narrow the 3.5 hours of the unfiltered query.
            Assert.Equal(1.5, (double)Get("api/stats/machinedowntime?start=2026-12-01&end=2026-12-03&excludeShiftless=true").Single()["downTime"]);
            Assert.Equal(2d, (double)Get("api/stats/machinedowntime?start=2026-12-01&end=2026-12-03&machineId=2").Single()["downTime"]);
        }

        [Fact]
        public void StatsDatesMeanTheSameUnderAnotherCulture()
        {
            // Saves the thread culture so the finally block can restore it for later tests on the
            // same thread.
            CultureInfo culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-GB");
            try
            {
                // Calls the database layer directly and expects the same totals the HTTP tests
                // get, so reading the date strings must not depend on the current culture.
                Assert.Equal(3d, MdcDatabase.GetStatsProductivity("2026-12-01", "2026-12-03").Single().setupTime);
                Assert.Equal(3.5, MdcDatabase.GetStatsMachineDowntime("2026-12-01", "2026-12-03").Single().downTime);
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void StartThatIsNoDateIsAServerError()
        {
            // A start value that cannot be read as a date reaches the caller as a 500.
            Assert.Equal(HttpStatusCode.InternalServerError, Send(HttpMethod.Get, "api/stats/productivity?start=someday&end=2026-12-03").StatusCode);
        }

        [Fact]
        public void AddEventAnswersTheNewEntry()
        {
            HttpResponseMessage response = Send(HttpMethod.Post, "api/events", content: new StringContent(
                "{\"machineId\": 1, \"commandId\": 3, \"commandTimeCode\": 2, \"param1\": \"checked\"}", Encoding.UTF8, "application/json"));
            // The status code is not asserted; the test relies on the body being the stored entry
            // with its new id.
            JToken entry = JToken.Parse(response.Content.ReadAsStringAsync().Result);
            Assert.True((int)entry["id"] > 0);
            Assert.Equal(1, (int)entry["machineId"]);
        }

        [Fact]
        public void TokenInNoneModeHoldsTheUserAndEveryPermission()
        {
            HttpResponseMessage response = _server.RequestToken("carol");
            JToken answer = JToken.Parse(response.Content.ReadAsStringAsync().Result);
            Assert.Equal("bearer", (string)answer["token_type"]);

            // Decodes the issued token locally to inspect the identity it carries.
            AuthenticationTicket ticket = new PredatorJwtFormat("<client-secret>").Unprotect((string)answer["access_token"]);
            Assert.Equal("carol", ticket.Identity.Name);
            // In NONE mode the token must hold one permission claim for each entry of the full
            // permission list.
            Assert.Equal(Permissions.GetFullPermissions().Length, ticket.Identity.FindAll(PredatorClaims.PERMISSION).Count());
        }

        /// <summary>
        /// Builds a browser-style preflight: an OPTIONS request naming the origin, the method and
        /// the custom header it intends to send.
        /// </summary>
        private HttpResponseMessage Preflight(string origin)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Options, "api/machines");
            request.Headers.Add("Origin", origin);
            request.Headers.Add("Access-Control-Request-Method", "GET");
            request.Headers.Add("Access-Control-Request-Headers", "x-psi-token");
            return _server.Client.SendAsync(request).Result;
        }

        [Fact]
        public void CorsPreflightAllowsATrustedOriginAndTokenHeader()
        {
            HttpResponseMessage response = Preflight("http://browser.example");

            Assert.Equal("http://browser.example", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
            Assert.Contains("x-psi-token", response.Headers.GetValues("Access-Control-Allow-Headers").Single());

            HttpResponseMessage foreign = Preflight("http://foreign.example");
            // A foreign origin must get neither allow header, so a browser would block the
            // cross-origin call.
            Assert.False(foreign.Headers.Contains("Access-Control-Allow-Origin"));
            Assert.False(foreign.Headers.Contains("Access-Control-Allow-Credentials"));
        }

        [Fact]
        public void StaticFolderIsServed()
        {
            // Writes the page at test time; the root path must then answer it as the default
            // document.
            File.WriteAllText(Path.Combine(_server.StaticFolder, "index.html"), "<h1>MDC Executive</h1>");
            Assert.Equal("<h1>MDC Executive</h1>", _server.Client.GetStringAsync("").Result);
        }
    }

    [Collection("Server")]
    public class PredatorModeTests
    {
        private readonly ServerFixture _server;

        /// <summary>
        /// Every test here runs against a server started in PREDATOR mode.
        /// </summary>
        public PredatorModeTests(ServerFixture server)
        {
            _server = server;
            _server.Start(PredatorAuthenticationMode.PREDATOR);
        }

        private HttpStatusCode GetAs(string path, string user)
        {
            HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, path);
            if (user != null)
            {
                // The token carries no permissions of its own, so any access must come from what
                // the server finds for the user name.
                AuthenticationTicket ticket = new AuthenticationTicket(PredatorClaims.CreateIdentity(user, new int[0]),
                    new AuthenticationProperties { IssuedUtc = DateTimeOffset.UtcNow, ExpiresUtc = DateTimeOffset.UtcNow.AddHours(1) });
                // The token is protected with PredatorJwtFormat, the same format the NONE mode
                // test decodes.
                request.Headers.Add("Authorization", "Bearer " + new PredatorJwtFormat("<client-secret>").Protect(ticket));
            }
            return _server.Client.SendAsync(request).Result.StatusCode;
        }

        [Fact]
        public void BearerUserNeedsTheRoutesPermission()
        {
            // The trailing comments give where each of alice's permissions is expected to come
            // from.
            Assert.Equal(HttpStatusCode.OK, GetAs("api/machines", "alice"));   // through her user group
            Assert.Equal(HttpStatusCode.OK, GetAs("api/users", "alice"));      // given to her directly
            // A missing permission answers 401, not 403.
            Assert.Equal(HttpStatusCode.Unauthorized, GetAs("api/jobs", "alice"));
            Assert.Equal(HttpStatusCode.Unauthorized, GetAs("api/machines", "bob"));
            // A request with no Authorization header is refused as well.
            Assert.Equal(HttpStatusCode.Unauthorized, GetAs("api/machines", null));
        }

        [Fact]
        public void TokenWithoutAWindowsUserIsRefused()
        {
            // In PREDATOR mode a token request that names only a user, with no Windows user behind
            // it, must fail with the OAuth invalid_grant error.
            HttpResponseMessage response = _server.RequestToken("alice");
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal("invalid_grant", (string)JToken.Parse(response.Content.ReadAsStringAsync().Result)["error"]);
        }
    }

    [Collection("Server")]
    public class DatabaseVersionTests
    {
        private readonly ServerFixture _server;

        /// <summary>
        /// Does not start the server, so the test controls startup itself.
        /// </summary>
        public DatabaseVersionTests(ServerFixture server)
        {
            _server = server;
        }

        [Fact]
        public void StartServerRefusesAnotherDatabaseVersion()
        {
            // Stops the shared server first so Startup.StartServer can start a new one from a
            // fresh configuration.
            _server.Stop();
            // Changes the stored version row so it no longer matches the version the service
            // expects.
            ServerFixture.Execute("UPDATE T_SFC_DB_ITEM SET DB_ITEM_VALUE = 3000 WHERE DB_ITEM_CODE = 1");
            try
            {
                Configuration config = ServerFixture.WriteConfiguration(Path.Combine(_server.Folder, "old.config"), 1, PredatorAuthenticationMode.NONE);
                // A version mismatch must stop startup with a DatabaseException rather than start
                // a server.
                DatabaseException refused = Assert.Throws<DatabaseException>(() => Startup.StartServer(config));
                Assert.Equal("MDC Database Version does not match Web Service.", refused.Message);
            }
            finally
            {
                // Puts back the expected version even when the assertions fail; otherwise later
                // tests in the collection could not start the server.
                ServerFixture.Execute("UPDATE T_SFC_DB_ITEM SET DB_ITEM_VALUE = " + MdcDatabase.DBVERSION_SQL_V11 + " WHERE DB_ITEM_CODE = 1");
            }
        }
    }
}
