/*
 * Checks and sends the notification for a finished transaction, records the outcome against its
 * reference number, and cooperates with Hangfire retries when anything throws. On failure it reads
 * the job's retry count, marks the transaction as an expired notification on exactly the tenth
 * retry, logs the exception, then rethrows so the job fails.
 */
using Common.Console;
using Common.Constants;
using Common.DbPropertyLayer;
using Common.Message.Constants;
using Common.Message.CubeMessages;
using Common.Message.CubeMessages.Extensions;
using Common.Utilities;
using Framework.Manager;
using Hangfire;
using KellermanSoftware.CompareNetObjects;
using Newtonsoft.Json;
using PBL.DBHelper;
using PBL.DBHelper.Extensions;
using PBL.HostsCommunicatorEngine;
using PBL.Utilities;
using RestSharp;
using System;
using System.Security.Policy;
using System.Transactions;
using Common.Cubeware.Constants;
using Hangfire.Server;

namespace Framework.Core
{
    public partial class ExecuteTransaction<T, R> : CubeOperationBase<T, R> where T : ExecuteTransactionReq, new() where R : ExecuteTransactionRes, new()
    {
        public void Notify(T requestParameter, R responseParameter, long braroNiaRefNo, DateTime? transactionDateTime, int? TxnTypeId, string maskedCardNo, Merchant transactionMerchant, Terminal transactionTerminal,
           string notifyURL, string notifySecretKey, string aggNotifyURL, string aggNotifySecretKey, PerformContext context)
        {
            try
            {
                var notificationStatus = CheckNotification(requestParameter, responseParameter,
                    braroNiaRefNo, transactionDateTime, TxnTypeId, maskedCardNo, transactionMerchant, transactionTerminal,
                    notifyURL, notifySecretKey, aggNotifyURL, aggNotifySecretKey);

                // A status of zero writes nothing, and any other value is stored as the
                // transaction's reported state.
                if ((int)notificationStatus != 0)
                {
                    TransactionDBHelper.UpdateTransactionReportedState(braroNiaRefNo, (int)notificationStatus);
                }
            }
            catch (Exception ex)
            {
                // RetryCount is the job parameter Hangfire's automatic retry keeps, and it is only
                // checked for equality with 10.
                var retryCount = context.GetJobParameter<int>("RetryCount");
                if (retryCount == 10)
                {
                    TransactionDBHelper.UpdateTransactionReportedState(braroNiaRefNo, (int)TxnNotificationStatus.ExpiredNotification);
                }
                LogManager.LogException(ex, 0L, null);
                // Rethrowing fails the job, which lets Hangfire schedule another attempt.
                throw ex;
            }
        }
    }
}
