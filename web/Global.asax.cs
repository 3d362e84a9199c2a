using System;
using System.Web;
using Hangfire;

namespace Backend.Web
{
    // The start: loads the data, fills the caches, builds the hosts and banks, starts the background jobs.
    public class Global : HttpApplication
    {
        static BackgroundJobServer jobServer;

        protected void Application_Start(object sender, EventArgs e)
        {
            Stubs.Store.Load(Server.MapPath("~/App_Data/data.json"));
            Framework.Manager.CacheManager.Instance.Init();
            _ = Framework.Core.MWServer.Instance;
            TwilioApi.UseConfiguredUrl();

            GlobalConfiguration.Configuration.UseInMemoryStorage();
            jobServer = new BackgroundJobServer();

            // ===== BACKGROUND JOBS: register the recurring jobs and start MoMoPayCallBackManager here =====
            Framework.Core.BackgroundJobs.BackgroundJobHelper.RegisterRecurringJobs();
            Framework.Core.MoMoPayCallBackManager.StartListner();

            // ===== END BACKGROUND JOBS =====
        }

        protected void Application_End(object sender, EventArgs e)
        {
            jobServer?.Dispose();
            jobServer = null;
        }
    }
}
