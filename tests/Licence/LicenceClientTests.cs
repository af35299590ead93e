/*
 * Exercises the licence client against a SQLite store in a fresh temporary file, with either a
 * server that refuses everything or a real HTTP client pointed at a loopback base URI.
 * RefusingServer counts its calls and can be switched to throw as if offline. The Client and Db
 * helpers open the same file, so a test can seed or inspect rows around the client. The tests
 * cover key changes, the store's query layer, reuse of a stored row by a second client, and how
 * failed or refused check-ins change FailedDays and the active key.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Sellevan.Chome.Notifications.Licensing;
using Sellevan.Core.Data;
using Sellevan.Core.Data.Sqlite.Mono;
using Sellevan.Core.Utils;
using Sellevan.Licencing.Common;
using Sellevan.LicencingServer.Client;
using Xunit;

namespace Tests.Licence
{
    /// <summary>A licence server that answers every request with a refusal, or none while offline.</summary>
    internal sealed class RefusingServer : IHttpClient
    {
        /// <summary>
        /// Incremented atomically, so the count stays exact if requests overlap.
        /// </summary>
        public int Calls;
        public bool Offline;

        public Task<HttpResponseMessage> SendAsync(HttpRequestMessage request)
        {
            // Offline requests throw before they are counted, so Calls counts only answered
            // requests.
            if (Offline) throw new HttpRequestException("offline");
            Interlocked.Increment(ref Calls);
            // Every answered request gets 200 with a JSON array holding one failed result whose
            // licence status is expired; the refusal is carried in the body, not in the status
            // code.
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent("[{\"status\":\"failed\",\"status_code\":\"s203\",\"licence_status\":\"expired\",\"message\":\"Licence expired\"}]")
            });
        }

        public void Dispose() { }
    }

    public class LicenceClientTests
    {
        /// <summary>
        /// A loopback base URI, also used by the product wrapper tests.
        /// </summary>
        internal const string NoServer = "http://127.0.0.1:1/licence";

        /// <summary>
        /// A new GUID name on each call gives every test its own database file.
        /// </summary>
        internal static string NewDbFile()
        {
            return Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".db");
        }

        /// <summary>
        /// Domain and SKU are fixed at home.local and SKU-1, matching the row seeded in the first
        /// test.
        /// </summary>
        private static LicencingServerClient Client(string file, IHttpClient http, string key = "", string baseUri = "http://127.0.0.1:1/licence")
        {
            return new LicencingServerClient(http, baseUri, new CrestronConsoleLog(),
                new SqliteLicenceClientDbFactory(new SqliteInstanceCreator(file)), "home.local", "SKU-1", key);
        }

        /// <summary>
        /// Opens a separate store on the same file and is disposed before or after the client does
        /// its work.
        /// </summary>
        private static ILicenceClientDb Db(string file)
        {
            return new SqliteLicenceClientDbFactory(new SqliteInstanceCreator(file)).Create();
        }

        [Fact]
        public void Job_KeyChangeStoredWithHashCleared_RefusedStaysUnset_FailedCheckInCounts()
        {
            var file = NewDbFile();
            using (var db = Db(file))
            {
                // A row from an earlier run, with a hash that this process's keys did not make.
                db.AddAsync(new Sellevan.Licencing.Common.Licence { Sku = "SKU-1", Domain = "home.local", LicenceKey = "OLD-KEY", Hash = "bm01UPWrkIFyyD==" }).Wait();
            }
            // Calls starts at zero, so the count below covers only this key change.
            var server = new RefusingServer();
            var client = Client(file, server, "OLD-KEY");
            var answer = client.UpdateLicenceKey("NEW-KEY-1234567890");
            Assert.False(answer.IsSuccess);
            Assert.False(client.Iset);
            Assert.Equal(3, server.Calls); // deactivate the old key, then activate the new one twice (row, then field)
            // The row keeps the new key even though activation was refused, and its hash is
            // emptied.
            var row = client.LicenceEntity;
            Assert.Equal("NEW-KEY-1234567890", row.LicenceKey);
            Assert.Equal(string.Empty, row.Hash);

            // A second client on the same file, with a real HTTP client and the loopback default
            // base URI, where the check-ins below are expected to fail.
            var offline = Client(file, new SellevanHttpClient(), "NEW-KEY-1234567890");
            // CheckLicence throws InvalidOperationException here rather than returning a failed
            // answer.
            Assert.Throws<InvalidOperationException>(() => offline.CheckLicence().GetAwaiter().GetResult());
            var failed = new ManualResetEventSlim();
            offline.CheckInFailed += (s, e) => failed.Set();
            // CheckNowTest starts a check-in whose result arrives later through events, so the
            // test waits on CheckInFailed with a timeout instead of asserting at once.
            offline.CheckNowTest();
            Assert.True(failed.Wait(TimeSpan.FromSeconds(20)));
            // One failed check-in counts as one day, and no days remain.
            Assert.Equal(1, offline.FailedDays);
            Assert.False(offline.Iset);
            Assert.Equal(0, offline.RemainingDays);

            // Past the grace period the licence is cleared, though the server still cannot be reached.
            for (var day = 1; day < 7; day++)
            {
                // The event is reset before each check-in so that each Wait sees that call's
                // failure; together with the first failure this makes seven.
                failed.Reset();
                offline.CheckNowTest();
                Assert.True(failed.Wait(TimeSpan.FromSeconds(20)));
            }
            // The handler is attached only now, and the eighth check-in is expected to raise
            // LicensingChanged, empty the active key and write an empty key to the stored row.
            var cleared = new ManualResetEventSlim();
            offline.LicensingChanged += (s, e) => cleared.Set();
            offline.CheckNowTest();
            Assert.True(cleared.Wait(TimeSpan.FromSeconds(20)));
            Assert.False(offline.Iset);
            Assert.Equal(string.Empty, offline.ActiveLicenceKey);
            using (var db = Db(file))
            {
                Assert.Equal(string.Empty, db.Query(new QueryOptions()).Single().LicenceKey);
            }
        }

        [Fact]
        public void Query_FiltersInListsCustomWhereOrderAndPaging()
        {
            var file = NewDbFile();
            using (var db = Db(file))
            {
                // Four rows, A to D, are added in that order, and only D has domain other.
                foreach (var sku in new[] { "A", "B", "C", "D" })
                    db.AddAsync(new Sellevan.Licencing.Common.Licence { Sku = sku, Domain = sku == "D" ? "other" : "home", LicenceKey = "k" + sku }).Wait();
                Func<QueryOptions, string> skus = o => string.Join("", db.Query(o).Select(l => l.Sku));
                var desc = new SortField { FieldName = "Sku", IsAscending = false };
                // With no sort, the rows come back in reverse insertion order.
                Assert.Equal("DCBA", skus(new QueryOptions()));
                // A filter on Domain keeps the three home rows, and a descending Sku sort gives
                // CBA.
                Assert.Equal("CBA", skus(new QueryOptions { Filters = { new FilterField { FieldName = "Domain", Value = "home" } }, Sorts = { desc } }));
                // An array value becomes a membership test, so B and D match and Z, which has no
                // row, adds nothing.
                Assert.Equal("DB", skus(new QueryOptions { Filters = { new FilterField { FieldName = "Sku", Value = new object[] { "B", "D", "Z" } } }, Sorts = { desc } }));
                // CustomWhere is raw SQL combined with the filters, so only C meets both
                // conditions.
                Assert.Equal("C", skus(new QueryOptions { Filters = { new FilterField { FieldName = "Domain", Value = "home" } }, CustomWhere = "LicenceKey = 'kC'" }));
                // Skip and Take apply after sorting: from DCBA, skipping one and taking two leaves
                // CB.
                Assert.Equal("CB", skus(new QueryOptions { Sorts = { desc }, Skip = 1, Take = 2 }));
                // A null entry in Sorts is ignored rather than failing.
                Assert.Equal("DCBA", skus(new QueryOptions { Sorts = { desc, null } }));
                // Update and delete are checked by their effect: deleting A leaves BCD in
                // ascending Id order, and B keeps the hash h.
                var b = db.Query(new QueryOptions { CustomWhere = "Sku = 'B'" }).Single();
                b.Hash = "h";
                db.UpdateAsync(b).Wait();
                db.DeleteAsync(db.Query(new QueryOptions { CustomWhere = "Sku = 'A'" }).Single()).Wait();
                Assert.Equal("BCD", skus(new QueryOptions { Sorts = { new SortField { FieldName = "Id", IsAscending = true } } }));
                Assert.Equal("h", db.Query(new QueryOptions { CustomWhere = "Sku = 'B'" }).Single().Hash);
            }
        }

        [Fact]
        public void Row_SurvivesANewClient_AndForeignHashIsRefused()
        {
            var file = NewDbFile();
            var first = Client(file, new RefusingServer(), "PRO-KEY");
            // Constructing a client creates a row at once, with an Id above zero.
            Assert.True(first.LicenceEntity.Id > 0);
            using (var db = Db(file))
            {
                var row = db.Query(new QueryOptions()).Single();
                // The hash is replaced with base64 text that this client's keys did not produce.
                row.Hash = Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(new string('a', 64)));
                db.UpdateAsync(row).Wait();
            }
            var second = Client(file, new RefusingServer(), "PRO-KEY");
            // A second client on the same file reuses the same row, matching its Id and its
            // creation time to the second.
            Assert.Equal(first.LicenceEntity.Id, second.LicenceEntity.Id);
            Assert.Equal(first.LicenceEntity.CreatedAt.ToString("s"), second.LicenceEntity.CreatedAt.ToString("s"));
            // The replaced hash makes HasCachedLicence and CheckHash fail, and the refusing server
            // makes CheckLicence fail as well.
            Assert.False(second.HasCachedLicence("PRO-KEY"));
            Assert.False(second.CheckHash("home.local", second.LicenceEntity.Hash));
            Assert.False(second.CheckLicence().GetAwaiter().GetResult().IsSuccess);
        }

        [Fact]
        public void CheckIn_PerpCountsWithoutLimit_DemoRefusedIsExpired()
        {
            // A real HTTP client and the loopback base URI, so every check-in is expected to fail.
            var perp = Client(NewDbFile(), new SellevanHttpClient(), "PERP-KEY");
            var failures = 0;
            perp.CheckInFailed += (s, e) => Interlocked.Increment(ref failures);
            // Each pass waits until the counter exceeds the loop index, so check-ins run one after
            // another; a timed-out wait is not asserted but would show up in the final count.
            for (var i = 0; i < 9; i++)
            {
                perp.CheckNowTest();
                SpinWait.SpinUntil(() => Volatile.Read(ref failures) > i, TimeSpan.FromSeconds(20));
            }
            // Nine check-ins are counted, past the eighth at which the first test's key was
            // cleared.
            Assert.Equal(9, perp.FailedDays);

            // The refusing server's answer for this key raises DemoExpired, empties the active key
            // and leaves the licence unset.
            var demo = Client(NewDbFile(), new RefusingServer(), "DEMO-KEY");
            var expired = new ManualResetEventSlim();
            demo.DemoExpired += (s, e) => expired.Set();
            demo.CheckNowTest();
            Assert.True(expired.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal(string.Empty, demo.ActiveLicenceKey);
            Assert.False(demo.Iset);
        }
    }
}
