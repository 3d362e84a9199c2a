// Base of the stand-ins for the servers the service talks to (hosts, gateways, notify URLs): each takes its
// loopback URL from the data file, listens there and keeps what it received so that a run or a test can read it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public abstract class StandIn
    {
        /// <summary>The URL this stand-in serves, read from the data file; null when the data names none.</summary>
        public abstract string UrlFrom(JObject data);

        public abstract void Start(string url);

        public abstract void Stop();

        /// <summary>One of each stand-in, each started on the URL the data file gives it.</summary>
        public static List<StandIn> StartAll(JObject data)
        {
            var started = new List<StandIn>();
            foreach (var type in typeof(StandIn).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(StandIn)) && !t.IsAbstract))
            {
                var standIn = (StandIn)Activator.CreateInstance(type);
                string url = standIn.UrlFrom(data);
                if (url == null) continue;
                try
                {
                    standIn.Start(url);
                    started.Add(standIn);
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is SocketException)
                {
                    Console.Error.WriteLine(type.Name + " could not listen on " + url + ": " + ex.Message);
                }
            }
            return started;
        }

        private static readonly HashSet<int> givenPorts = new HashSet<int>();

        /// <summary>A free loopback port, for tests that start a stand-in beside their own data; never one given before,
        /// so that two stand-ins of one test can't be handed the same port.</summary>
        public static int FreePort()
        {
            while (true)
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                lock (givenPorts)
                {
                    if (givenPorts.Add(port)) return port;
                }
            }
        }

        /// <summary>The upper-case hex HMAC-SHA256 of the text, keyed with the key as UTF-8: the secure hash the services check.</summary>
        protected static string HmacSha256(string data, string key)
        {
            using (var hmac = new System.Security.Cryptography.HMACSHA256(Encoding.UTF8.GetBytes(key)))
            {
                return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(data))).Replace("-", "");
            }
        }

        /// <summary>The value of the data file's configuration parameter of that name; null when it has none.</summary>
        protected static string Parameter(JObject data, string name)
        {
            return (string)(data["ConfigurationParameter"] as JArray)?.FirstOrDefault(p => (string)p["ParamName"] == name)?["ParamValue"];
        }

        /// <summary>scheme://host:port/ of a URL.</summary>
        protected static string Root(string url)
        {
            var uri = new Uri(url);
            return uri.GetLeftPart(UriPartial.Authority) + "/";
        }
    }

    /// <summary>A stand-in that answers HTTP on its URL's host and port.</summary>
    public abstract class HttpStandIn : StandIn
    {
        public class Call
        {
            public string Method { get; set; }
            public string Path { get; set; }
            public string Query { get; set; }
            public string Body { get; set; }
            public Dictionary<string, string> Headers { get; set; }
        }

        private HttpListener listener;

        public string Url { get; private set; }

        /// <summary>Every request received, in order.</summary>
        public List<Call> Received { get; } = new List<Call>();

        /// <summary>Answers one request: the status code and the body.</summary>
        protected abstract (int Status, string Body) Handle(Call call);

        public override void Start(string url)
        {
            Url = Root(url);
            listener = new HttpListener();
            listener.Prefixes.Add(Url);
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public override void Stop()
        {
            listener?.Close();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            var request = context.Request;
            var call = new Call
            {
                Method = request.HttpMethod,
                Path = request.Url.AbsolutePath,
                Query = request.Url.Query,
                Body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd(),
                Headers = request.Headers.AllKeys.ToDictionary(k => k, k => request.Headers[k], StringComparer.OrdinalIgnoreCase)
            };
            lock (Received) Received.Add(call);
            (int status, string body) answer;
            try { answer = Handle(call); }
            catch (Exception ex) { answer = (500, new JObject { ["error"] = ex.Message }.ToString()); }
            var bytes = Encoding.UTF8.GetBytes(answer.body ?? "");
            try
            {
                context.Response.StatusCode = answer.status;
                context.Response.ContentType = answer.body != null && answer.body.TrimStart().StartsWith("<") ? "text/xml" : "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
            catch (Exception)
            {
                // the listener has answered the request itself (e.g. a body without a length)
            }
        }
    }
}
