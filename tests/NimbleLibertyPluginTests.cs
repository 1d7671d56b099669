/*
 * Tests the plug-in's JSON snapshot of its context and its Work call, which posts that snapshot to
 * a redirect service and opens the address the service answers. The static constructor points
 * NIMBLE_API_URL at a free loopback port and puts the stubs folder first on PATH, so the command
 * that opens an address can write it to the file named by XDG_OPEN_LOG. Each test fills the shared
 * static store table through OneStore and builds a plug-in with Plugin. WorkOpens then serves one
 * request on that port, runs Work, and reads back the logged address.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Liberty.Plugins;
using Newtonsoft.Json.Linq;
using Xunit;

namespace NimbleLibertyPlugin.Tests
{
    public class NimbleLibertyPluginTests
    {
        private const string Dashboard = "https://admin.pharmacy-portal.example/admin/pharmacyDashboard";
        private static readonly int Port;

        // Runs before the plug-in type is first used, which reads NIMBLE_API_URL once.
        static NimbleLibertyPluginTests()
        {
            // Port 0 lets the system choose a free port; the probe is stopped at once so that
            // HttpListener can bind the same port later.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // The service address has a /redirect path, while WorkOpens listens on the root
            // prefix, which also matches that path.
            Environment.SetEnvironmentVariable("NIMBLE_API_URL", $"http://127.0.0.1:{Port}/redirect");
            string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs"));
            Environment.SetEnvironmentVariable("PATH", stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        /// <summary>
        /// Prescriber, Drug and Trigger are left null on purpose; the first test checks that they
        /// come out as JSON nulls.
        /// </summary>
        private static NimbleLibertyPlugin Plugin(int storeNumber)
        {
            return new NimbleLibertyPlugin
            {
                PluginContext = new PluginContext
                {
                    Script = new Script { ScriptNumber = 1001, PatientId = 7, Sigs = "1 tab daily" },
                    Patient = new Patient { Id = 7, FirstName = "Ann", CanText = true },
                    Ribbon = "Fill",
                    StoreNumber = storeNumber
                }
            };
        }

        private static void OneStore()
        {
            // Stores is static and outlives each test, so it is cleared first; afterwards only Id
            // 12 is present and 13 is always absent.
            RxqStoreRepository.Stores.Clear();
            RxqStoreRepository.Stores.Add(new Store { Id = 12, PharmacyName = "Main St", NPI = "123", Email = "a@b.example" });
        }

        /// <summary>
        /// Plays the redirect service for one Work call, answering with the status and body (no service
        /// when status is null), and returns the address that the browser stand-in was given.
        /// </summary>
        private static string WorkOpens(NimbleLibertyPlugin plugin, int? status, string answer, out string posted)
        {
            // GetTempFileName creates the file empty, and the loop below treats an empty file as
            // "nothing opened yet".
            string log = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("XDG_OPEN_LOG", log);
            var listener = new HttpListener();
            // When status is null, nothing listens on the port, so the plug-in's post cannot
            // connect, and posted comes out null from this completed task.
            Task<string> served = Task.FromResult<string>(null);
            if (status != null)
            {
                listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
                listener.Start();
                served = Task.Run(() =>
                {
                    HttpListenerContext context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    context.Response.StatusCode = status.Value;
                    // With KeepAlive off, the connection closes after this single answer.
                    context.Response.KeepAlive = false;
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(answer));
                    context.Response.Close();
                    return body;
                });
            }
            try
            {
                plugin.Work();
                // Result blocks until the listener has read the posted body, which is then handed
                // back to the caller.
                posted = served.Result;
            }
            finally
            {
                // Closing in finally frees the port even when Work or the wait throws, so the next
                // test can bind it again.
                listener.Close();
            }
            // The command may write after Work returns, so the loop polls up to 100 times at 100
            // ms, about ten seconds; if nothing arrives, opened is an empty string and the
            // caller's assertion fails.
            for (int i = 0; i < 100 && File.ReadAllText(log) == ""; i++)
                Thread.Sleep(100);
            string opened = File.ReadAllText(log).Trim();
            File.Delete(log);
            return opened;
        }

        [Fact]
        public void GetContextAsJson_CarriesGivenSectionsAndNullsForAbsentOnes()
        {
            OneStore();

            JObject json = JObject.Parse(Plugin(12).GetContextAsJson());

            Assert.Equal(1001, (int)json["Script"]["ScriptNumber"]);
            Assert.Equal("1 tab daily", (string)json["Script"]["Sigs"]);
            Assert.Equal(JTokenType.Null, json["Script"]["WrittenDate"].Type);
            Assert.Equal("Ann", (string)json["Patient"]["FirstName"]);
            Assert.True((bool)json["Patient"]["CanText"]);
            Assert.Equal(JTokenType.Null, json["Prescriber"].Type);
            Assert.Equal(JTokenType.Null, json["Drug"].Type);
            Assert.Equal("Fill", (string)json["Ribbon"]);
            Assert.Equal(JTokenType.Null, json["Trigger"].Type);
            // The names must come in this exact order, which is the order of the Store properties,
            // and no other properties may appear.
            Assert.Equal(
                new List<string> { "Id", "PharmacyName", "NPI", "DEANumber", "Address", "City", "State", "Zip", "Phone", "Fax", "Email" },
                ((JObject)json["Store"]).Properties().Select(p => p.Name).ToList());
            Assert.Equal("Main St", (string)json["Store"]["PharmacyName"]);
        }

        [Fact]
        public void GetContextAsJson_StoreIsNullWhenNotFoundOrWhenTheTableFails()
        {
            OneStore();
            // Id 13 has no entry, so Read returns null and the snapshot's Store is a JSON null.
            Assert.Equal(JTokenType.Null, JObject.Parse(Plugin(13).GetContextAsJson())["Store"].Type);

            // A broken entry in the host's table makes Read throw before it finds store 13.
            RxqStoreRepository.Stores.Add(null);
            // The lookup lambda reads store.Id on the null entry after passing 12, which throws,
            // so this asserts that GetContextAsJson turns the failure into a null Store.
            Assert.Equal(JTokenType.Null, JObject.Parse(Plugin(13).GetContextAsJson())["Store"].Type);
        }

        [Fact]
        public void Work_PostsTheContextAndOpensTheAnsweredAddress()
        {
            OneStore();
            NimbleLibertyPlugin plugin = Plugin(12);
            // No badge is expected for this context.
            Assert.Equal(0, plugin.GetBadgeCount());

            string opened = WorkOpens(plugin, 200, "{\"url\": \"https://tenant.pharmacy-portal-us.example/p?s=1001\"}", out string posted);

            Assert.Equal("https://tenant.pharmacy-portal-us.example/p?s=1001", opened);
            JObject json = JObject.Parse(posted);
            Assert.Equal(1001, (int)json["Script"]["ScriptNumber"]);
            Assert.Equal(7, (int)json["Patient"]["Id"]);
            Assert.Equal(12, (int)json["Store"]["Id"]);
        }

        /// <summary>
        /// The cases cover no service, a 500 status, an answer without a url field, a plain http
        /// address, and a host that only ends with the allowed name without a dot before it; each
        /// of these falls back to Dashboard. Only the last case, an https address on the allowed
        /// host, is opened as answered.
        /// </summary>
        [Theory]
        [InlineData(null, "", Dashboard)]
        [InlineData(500, "{\"url\": \"https://pharmacy-portal.example/x\"}", Dashboard)]
        [InlineData(200, "{\"link\": \"https://pharmacy-portal.example/x\"}", Dashboard)]
        [InlineData(200, "{\"url\": \"http://pharmacy-portal.example/x\"}", Dashboard)]
        [InlineData(200, "{\"url\": \"https://xpharmacy-portal.example/x\"}", Dashboard)]
        [InlineData(200, "{\"url\": \"https://pharmacy-portal.example/x\"}", "https://pharmacy-portal.example/x")]
        public void Work_OpensTheDashboardUnlessTheServiceAnswersAnAllowedHttpsAddress(int? status, string answer, string expected)
        {
            OneStore();
            Assert.Equal(expected, WorkOpens(Plugin(12), status, answer, out _));
        }
    }
}
