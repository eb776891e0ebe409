// The tests' one stand-in Torch server (Util keeps the first chat manager it finds), and a
// plugin on it with its own storage folder, started as Torch starts it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Garsadex;
using Garsadex.Example;
using Stubs;
using Torch;
using VRage.Game.Entity;
using Xunit;

namespace GarsadexRewards.Tests
{
    /// <summary>
    /// All tests share this one Server and Site. Each host avoids clashing with earlier tests' data
    /// on the Site by using a key of its own.
    /// </summary>
    public static class Hosts
    {
        public static readonly TorchServer Server = new TorchServer();
        public static readonly string SiteUrl = FreeUrl();
        public static readonly WebSite Site = new WebSite(SiteUrl);

        private static string FreeUrl()
        {
            // Port 0 makes the OS choose a free port. The listener is stopped at once so an
            // HttpListener can bind the port later. Another process could take it in between.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return "http://127.0.0.1:" + port + "/api/";
        }

        /// <summary>Init, a key of its own on the replacement sites, the test's settings, then a new session; Update has not run yet.</summary>
        public static Host Start(Action<PelviNorConfig> configure)
        {
            var host = new Host(Server, Directory.CreateTempSubdirectory().FullName);
            host.Init();
            // A fresh key per host keeps votes and orders left on the shared Site by other tests
            // out of this one.
            host.Config.ApiKey = Guid.NewGuid().ToString("N");
            host.Config.VoteApiUrl = host.Config.EShopUrl = SiteUrl;
            host.Config.EShopKey = host.Config.ApiKey;
            // This runs after the defaults so a test can override the site URLs, and before
            // OpenSession so the session starts with the test's settings.
            configure(host.Config);
            host.OpenSession();
            return host;
        }

        public static List<string> Said(ulong steamId) => Server.Chat.To(steamId).Select(m => m.Message).ToList();

        public static PelviNorConfig.RewardRule Rule(string type, string subtype, float amount, float chance = 1) =>
            new PelviNorConfig.RewardRule { TargetTypeIdString = type, TargetSubtypeId = subtype, Amount = amount, Chance = chance };

        /// <summary>How much of an item (Type/Subtype) the entity's inventory holds.</summary>
        public static int Amount(MyEntity entity, string item) => (int)(decimal)entity.GetInventory().GetItemAmount(Host.Id(item));

        /// <summary>A site on this machine that answers each request with the given text, but each claim (a post) with a server error.</summary>
        public class ClaimRefusingSite
        {
            public readonly string Url = FreeUrl();
            public int Refused;

            public ClaimRefusingSite(string answer)
            {
                var listener = new HttpListener();
                listener.Prefixes.Add(Url);
                listener.Start();
                Task.Run(async () =>
                {
                    // The loop never ends. The listener serves until the test process exits.
                    while (true)
                    {
                        var context = await listener.GetContextAsync();
                        bool post = context.Request.QueryString["action"] == "post";
                        var bytes = Encoding.UTF8.GetBytes(post ? "" : answer);
                        context.Response.StatusCode = post ? 500 : 200;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                        // The count is raised only after the response is closed, so a test that
                        // sees it can rely on the refusal having been sent. Interlocked is used
                        // because the test thread reads it.
                        if (post) Interlocked.Increment(ref Refused);
                    }
                });
            }
        }

        public static void WaitFor(Func<bool> condition)
        {
            // The wait gives up after ten seconds. The final Assert checks again, so a timeout
            // fails the test.
            var end = DateTime.UtcNow.AddSeconds(10);
            while (!condition() && DateTime.UtcNow < end)
                Thread.Sleep(20);
            Assert.True(condition());
        }
    }
}
