// A small working replacement of the outside web servers that the plugin asks: the vote
// site's API (votes and their claims) and the web shop (orders and their delivery). It is served over HTTP on this machine and keeps its
// state per server key and steam id.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public class WebSite : IDisposable
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly Dictionary<(string, ulong), int> m_votes = new Dictionary<(string, ulong), int>();
        private readonly Dictionary<(string, ulong), List<string>> m_orders = new Dictionary<(string, ulong), List<string>>();

        /// <summary>Serves the site at each address given (scheme, host and port count; the path does not).</summary>
        public WebSite(params string[] urls)
        {
            foreach (var url in urls.Select(u => new Uri(u).GetLeftPart(UriPartial.Authority) + "/").Distinct())
                m_listener.Prefixes.Add(url);
            m_listener.Start();
            Task.Run(Serve);
        }

        /// <summary>A vote for the server with that key.</summary>
        public void Vote(string key, ulong steamId)
        {
            lock (m_votes) m_votes[(key, steamId)] = 1;
        }

        /// <summary>0: no vote; 1: voted, not claimed; 2: claimed.</summary>
        public int VoteState(string key, ulong steamId)
        {
            lock (m_votes) return m_votes.TryGetValue((key, steamId), out var state) ? state : 0;
        }

        /// <summary>An order on the web shop of the server with that key.</summary>
        public void Order(string key, ulong steamId, string typeId, string subtypeId, decimal amount)
        {
            lock (m_orders)
            {
                if (!m_orders.TryGetValue((key, steamId), out var orders))
                    m_orders[(key, steamId)] = orders = new List<string>();
                orders.Add(typeId + " " + subtypeId + " " + amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            }
        }

        /// <summary>The orders not yet delivered, one line an item: TypeId SubtypeId Amount.</summary>
        public List<string> Unclaimed(string key, ulong steamId)
        {
            lock (m_orders) return m_orders.TryGetValue((key, steamId), out var orders) ? orders.ToList() : new List<string>();
        }

        private async Task Serve()
        {
            while (m_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await m_listener.GetContextAsync(); }
                catch (Exception) { return; }
                var bytes = Encoding.UTF8.GetBytes(Answer(context.Request.QueryString));
                context.Response.ContentType = "text/plain";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private string Answer(NameValueCollection query)
        {
            ulong.TryParse(query["steamid"], out var steamId);
            var who = (query["key"] ?? "", steamId);
            bool post = query["action"] == "post";
            switch (query["object"] + "/" + query["element"])
            {
                case "votes/claim":
                    lock (m_votes)
                    {
                        int state = VoteState(who.Item1, steamId);
                        if (!post) return state.ToString();
                        if (state != 1) return "0";
                        m_votes[who] = 2;
                        return "1";
                    }
                case "orders/unclaimed":
                    return string.Join("\n", Unclaimed(who.Item1, steamId));
                case "orders/claim":
                    if (!post) return "Error: claim is a post";
                    lock (m_orders)
                    {
                        int count = Unclaimed(who.Item1, steamId).Count;
                        m_orders.Remove(who);
                        return count.ToString();
                    }
                default:
                    return "Error: unknown request";
            }
        }

        public void Dispose() => m_listener.Close();
    }
}
