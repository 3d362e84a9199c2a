using Common.Constants;
using Framework.Manager;
using Hangfire;

namespace Framework.Core.BackgroundJobs
{
    /// <summary>Helpers of the background jobs.</summary>
    public static class BackgroundJobHelper
    {
        /// <summary>Registers the MoMoPay jobs as recurring jobs, each every as many minutes as its configuration parameter says.</summary>
        public static void RegisterRecurringJobs()
        {
            RecurringJob.AddOrUpdate(nameof(MomoPayTransferAfterDeliveryBgJob), () => MomoPayTransferAfterDeliveryBgJob.SettleTransaction(), Every(ConfParameterConstants.MomoPayTransferAfterDeliveryJobMinutes));
            RecurringJob.AddOrUpdate(nameof(MomoPayAutoSettelmentTxnBgJob), () => MomoPayAutoSettelmentTxnBgJob.SettleMomoPayTransactions(), Every(ConfParameterConstants.MomoPayAutoSettelmentJobMinutes));
        }

        private static string Every(string minutesParameter)
        {
            return "*/" + SysConfigurationManager.GetConfParameterValue(minutesParameter) + " * * * *";
        }
    }
}
