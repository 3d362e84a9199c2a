using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Web;
using System.Web.Hosting;
using Hangfire;
using Hangfire.InMemory;
using Newtonsoft.Json.Linq;
using Xunit;

// The store is one per process: tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>Loads the service's data file and posts requests through the service's own ApiHandler.</summary>
    public static class Api
    {
        /// <summary>
        /// Four levels up from the test binaries' folder; moving the build output to another depth
        /// makes this miss the data file.
        /// </summary>
        static readonly string DataFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../web/App_Data/data.json");

        /// <summary>
        /// Each call parses the file anew, so a test may change its copy before handing it to Start
        /// without touching any other test.
        /// </summary>
        public static JObject Data() => JObject.Parse(File.ReadAllText(DataFile));

        /// <summary>System.Net and System.Transactions read their configuration on first use; under a test's worker request
        /// Mono would look for it in a web.config that isn't there, so they are used once before any request.</summary>
        static Api()
        {
            // Nothing listens on a port FreePort hands out, so this request is expected to fail.
            // Only the configuration it loads matters.
            try { new System.Net.WebClient().DownloadString("http://127.0.0.1:" + Stubs.StandIn.FreePort() + "/"); } catch (System.Net.WebException) { }
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(System.Transactions.TransactionScope).TypeHandle);
        }

        public static void Start(JObject data = null)
        {
            // Everything here is replaced on each Start, including the job storage, so jobs
            // enqueued by an earlier test never run in a later one.
            Stubs.Store.Load(data ?? Data());
            Framework.Manager.CacheManager.Instance.Init();
            Framework.Core.MWServer.Reset();
            JobStorage.Current = new InMemoryStorage();
            Framework.Core.MoMoPayCallBackManager.PendingRequests?.Clear();   // a MoMo test's listener goes on running
        }

        /// <summary>Runs the enqueued background jobs one at a time, in order, as the service's job server does.</summary>
        public static void RunJobs()
        {
            var monitor = JobStorage.Current.GetMonitoringApi();
            // With one worker the jobs run one at a time, in the order enqueued. Disposing the
            // server stops it once the wait ends.
            using (new BackgroundJobServer(new BackgroundJobServerOptions { WorkerCount = 1 }))
            {
                // After 10 seconds the wait gives up even if jobs remain; the checks below still
                // run.
                System.Threading.SpinWait.SpinUntil(() => monitor.GetStatistics() is var s && s.Enqueued == 0 && s.Processing == 0, 10000);   // by job state: a fetched job is still Enqueued
            }
            // Only the first 10 scheduled and the first 10 failed jobs are looked at.
            var failed = monitor.ScheduledJobs(0, 10).Select(j => j.Key).Concat(monitor.FailedJobs(0, 10).Select(j => j.Key))
                .Select(id => monitor.JobDetails(id)).Select(j => j.Job.Method.Name + ": " + j.History.FirstOrDefault(h => h.StateName == "Failed")?.Data["ExceptionMessage"]);
            Assert.Empty(failed);   // a failing job is scheduled for a retry
        }

        /// <summary>The Authorization header of the requests posted, if any.</summary>
        public static string Authorization;

        public static (int Status, JObject Body) Post(string operation, object body, string acceptLanguage = null)
        {
            var output = new StringWriter();
            // A string body is posted as it stands; anything else is serialized to JSON first.
            var worker = new PostRequest("api/" + operation, body is string s ? s : JObject.FromObject(body).ToString(), acceptLanguage, output);
            var context = new HttpContext(worker);
            // The handler reads the current context; the finally clears it, so a throwing handler
            // does not leave it set for the next test.
            HttpContext.Current = context;
            try
            {
                new Backend.Web.ApiHandler().ProcessRequest(context);
                context.Response.Flush();
            }
            finally
            {
                HttpContext.Current = null;
            }
            // The response must be JSON, else JObject.Parse throws.
            return (context.Response.StatusCode, JObject.Parse(output.ToString()));
        }

        class PostRequest : SimpleWorkerRequest
        {
            readonly byte[] body;
            readonly string acceptLanguage;

            public PostRequest(string page, string body, string acceptLanguage, TextWriter output) : base("/", AppDomain.CurrentDomain.BaseDirectory, page, null, output)
            {
                this.body = Encoding.UTF8.GetBytes(body);
                this.acceptLanguage = acceptLanguage;
            }

            public override string GetHttpVerbName() => "POST";
            /// <summary>
            /// The whole body is preloaded, so ReadEntityBody has nothing left to read and returns
            /// 0.
            /// </summary>
            public override byte[] GetPreloadedEntityBody() => body;
            public override bool IsEntireEntityBodyIsPreloaded() => true;
            public override int ReadEntityBody(byte[] buffer, int size) => 0;

            public override string GetKnownRequestHeader(int index)
            {
                switch (index)
                {
                    case HeaderContentLength: return body.Length.ToString();
                    case HeaderContentType: return "application/json";
                    case HeaderAcceptLanguage: return acceptLanguage;
                    // A static field: once set, it goes on every later post, across tests, until
                    // it is set back to null.
                    case HeaderAuthorization: return Authorization;
                    default: return base.GetKnownRequestHeader(index);
                }
            }
        }
    }
}
