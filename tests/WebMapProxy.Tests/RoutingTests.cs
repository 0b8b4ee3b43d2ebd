/*
 * Tests routing by organization against a SQLite database built from DBLayer/Schema.sql and seeded
 * with three orgs and one group. The proxy is started with that database and Database:Period=1,
 * and tests wait until it has loaded the list. The organization can be given as an org-id cookie
 * (UID or numeric ID), an AG-OrgId header or a schemaId query parameter; unknown or absent ids go
 * to the default host. A second test edits the database and checks that the proxy follows the
 * changes, and that it keeps the last good list when reading fails.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Xunit;

namespace WebMapProxy.Tests
{
    // Org 10 (A): hosts 0 and 1; org 11 (B): host 3; org 12 (C): inherits group 1's host 2; default: host 4.
    public class RoutingTests : IAsyncLifetime
    {
        /// <summary>
        /// The UID of org 10; sending it in the cookie must route the same as the numeric ID "10".
        /// </summary>
        private readonly Guid uidA = Guid.NewGuid();
        private readonly Upstream upstream = new Upstream(5);
        private readonly string logs = Proxy.TempDir();
        private SqliteConnection db;
        private Proxy proxy;
        private HttpClient client;
        private string[] h => upstream.Hosts;

        public Task InitializeAsync()
        {
            // The database lives in its own temp folder so the proxy can open the same file
            // through its connection string.
            var file = Path.Combine(Proxy.TempDir(), "orgs.db");
            db = new SqliteConnection("Data Source=" + file);
            db.Open();
            Exec(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "DBLayer", "Schema.sql")));
            // Group 1 carries host 2; org 12 has no host of its own and group 1 in its last
            // column, so it is expected to be routed to h[2].
            Exec("INSERT INTO OrgGroup (ID, UID, Name, RedirectHost) VALUES (1, @p0, 'G', @p1)", Guid.NewGuid().ToString(), h[2]);
            // Org 10 lists two hosts joined by ';'; the routing test expects cookie and header
            // requests on h[0] and the ServiceJSON request with schemaId on h[1].
            Exec("INSERT INTO Org VALUES (10, @p0, 'A', @p1, 0, NULL)", uidA.ToString(), h[0] + ";" + h[1]);
            Exec("INSERT INTO Org VALUES (11, @p0, 'B', @p1, 0, NULL)", Guid.NewGuid().ToString(), h[3]);
            Exec("INSERT INTO Org VALUES (12, @p0, 'C', NULL, 64, 1)", Guid.NewGuid().ToString());
            proxy = new Proxy("--Servers:Default=" + h[4], "--Database:ConnectionString=Data Source=" + file,
                "--Database:Period=1", "--Logging:Target=" + logs);
            // UseCookies = false lets Get send its own Cookie header, and no cookie from one
            // answer is carried into the next request.
            client = new HttpClient(new SocketsHttpHandler { UseCookies = false }) { BaseAddress = proxy.Url };
            // Until the first refresh every request goes to the default h[4], so setup waits until
            // org 10 reaches h[0] before any test runs.
            return Proxy.Eventually(() => Get("/", "10"), h[0]);
        }

        public async Task DisposeAsync()
        {
            // Stops the proxy before closing the database and the upstream it reads from and
            // forwards to.
            proxy.Dispose();
            db.Dispose();
            await upstream.DisposeAsync();
        }

        private void Exec(string sql, params object[] values)
        {
            using var command = new SqliteCommand(sql, db);
            for (var i = 0; i < values.Length; i++) command.Parameters.AddWithValue("@p" + i, values[i]);
            command.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the upstream's answer body, which is the Host it was asked for, so comparing it
        /// with h[n] tells which host the proxy chose.
        /// </summary>
        private async Task<string> Get(string path, string cookie = null, string header = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (cookie != null) request.Headers.Add("Cookie", "org-id=" + cookie);
            if (header != null) request.Headers.Add("AG-OrgId", header);
            return await (await client.SendAsync(request)).Content.ReadAsStringAsync();
        }

        [Fact]
        public async Task RoutesByOrganisation()
        {
            Assert.Equal(h[0], await Get("/", uidA.ToString()));
            Assert.Equal(h[0], await Get("/", header: "10"));
            Assert.Equal(h[1], await Get("/ServiceJSON/Get?schemaId=10"));
            Assert.Equal(h[3], await Get("/", "11"));
            Assert.Equal(h[3], await Get("/ServiceJSON?schemaId=11"));
            Assert.Equal(h[2], await Get("/", "12"));
            // An id that matches no organization and a request with no id both fall back to
            // Servers:Default.
            Assert.Equal(h[4], await Get("/", "99"));
            Assert.Equal(h[4], await Get("/"));
        }

        [Fact]
        public async Task FollowsTheDatabaseAndKeepsTheLastListOnError()
        {
            // Moves org 10 to h[3], adds org 13 and deletes org 11; seeing org 10 on h[3] shows a
            // refresh has happened before the other two are checked.
            Exec("UPDATE Org SET RedirectHost = @p0 WHERE ID = 10", h[3]);
            Exec("INSERT INTO Org VALUES (13, @p0, 'D', @p1, 0, NULL)", Guid.NewGuid().ToString(), h[1]);
            Exec("DELETE FROM Org WHERE ID = 11");
            await Proxy.Eventually(() => Get("/", "10"), h[3]);
            Assert.Equal(h[1], await Get("/", "13"));
            Assert.Equal(h[4], await Get("/", "11"));

            // Renaming the table makes the refresh query fail; once the failure is logged, org 10
            // must still reach h[3] from the list loaded earlier.
            Exec("ALTER TABLE Org RENAME TO OrgGone");
            await Proxy.Eventually(() => Task.FromResult(Proxy.ReadLogs(logs).Contains("Can't refresh organization list")), true);
            Assert.Equal(h[3], await Get("/", "10"));
        }
    }
}
